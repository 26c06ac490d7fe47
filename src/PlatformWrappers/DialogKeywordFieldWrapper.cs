/*
 * Persisted Realm record describing a dialog keyword field: its selected and prefilled keyword
 * lists, plus length, mask, mask error text, sample text and select-list settings.
 */
using Realms;
using System.Collections.Generic;

namespace Mobile4.PlatformWrappers
{
    public class DialogKeywordFieldWrapper : RealmObject
    {
        /// <summary>
        /// Both keyword lists are get-only, as Realm requires for to-many relationships, so callers
        /// add and remove KeywordWrapper items inside a write transaction instead of assigning a
        /// new list.
        /// </summary>
        [Preserve]
        [WovenProperty]
        public IList<KeywordWrapper> Keywords { get; }
        [Preserve]
        [WovenProperty]
        public IList<KeywordWrapper> PrefilledValue { get; }
        [Preserve]
        [WovenProperty]
        public int Length { get; set; }
        [Preserve]
        [WovenProperty]
        public string Mask { get; set; }
        [Preserve]
        [WovenProperty]
        public string MaskErrorText { get; set; }
        [Preserve]
        [WovenProperty]
        public string SampleEditText { get; set; }
        [Preserve]
        [WovenProperty]
        public bool AllowFiltering { get; set; }
        [Preserve]
        [WovenProperty]
        public bool SelectListOnly { get; set; }
        [Preserve]
        [WovenProperty]
        public int SelectListType { get; set; }
        [Preserve]
        [WovenProperty]
        public bool AssignedInternalSelectList { get; set; }
    }
}
