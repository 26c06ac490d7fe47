/*
 * Describes one workflow column as a Realm object: its id, label, two integer type codes and an
 * optional length or precision.
 */
using Realms;

namespace Mobile4.PlatformWrappers
{
    [Preserve(AllMembers = true)]
    public class WorkflowColumnDefinitionWrapper: RealmObject
    {
        public string Id { get; set; }

        public string Label { get; set; }

        public int ColumnType { get; set; }

        public int ColumnValueType { get; set; }

        /// <summary>
        /// Null when no length or precision is stored.
        /// </summary>
        public int? LengthPrecision { get; set; }
    }
}
