/*
 * Holds one workflow column value as a Realm object: an integer Type beside separate text, number
 * and date slots.
 */
using Realms;
using System;

namespace Mobile4.PlatformWrappers
{
    /// <summary>
    /// Keeps every member from being removed by the linker.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class WorkflowColumnValueWrapper: RealmObject
    {
        public string Id { get; set; }

        public int Type { get; set; }

        public string String { get; set; }

        /// <summary>
        /// Nullable, so a value with no number is stored as null.
        /// </summary>
        public double? Numeric { get; set; }

        public DateTimeOffset? DateTime { get; set; }
    }
}
