/*
 * Groups workflow column definitions with their sort order; Realm manages both list properties, so
 * they have no setter.
 */
using Realms;
using System.Collections.Generic;

namespace Mobile4.PlatformWrappers
{
    [Preserve(AllMembers = true)]
    public class WorkflowColumnsDefinitionWrapper: RealmObject
    {
        public IList<SortOrderWrapper> SortOrder { get; }

        public IList<WorkflowColumnDefinitionWrapper> Columns { get; }
    }
}
