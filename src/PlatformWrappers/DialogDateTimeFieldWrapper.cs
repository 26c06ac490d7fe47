/*
 * Persisted Realm record for a dialog date/time field, holding two pairs of nullable date/time and
 * prefilled values plus the IsCurrentDateTime and UsedAsDocumentName flags; an absent value is
 * stored as null.
 */
using System;
using Realms;

namespace Mobile4.PlatformWrappers
{
    public class DialogDateTimeFieldWrapper : RealmObject
    {
        [Preserve]
        [WovenProperty]
        public DateTimeOffset? DateTime { get; set; }
        [Preserve]
        [WovenProperty]
        public DateTimeOffset? PrefilledValue { get; set; }
        [Preserve]
        [WovenProperty]
        public bool IsCurrentDateTime { get; set; }
        [Preserve]
        [WovenProperty]
        public bool UsedAsDocumentName { get; set; }
        [Preserve]
        [WovenProperty]
        public DateTimeOffset? DateTime2 { get; set; }
        [Preserve]
        [WovenProperty]
        public DateTimeOffset? PrefilledValue2 { get; set; }
    }
}
