/*
 * Persisted Realm record holding a dialog memo field's text and its prefilled text.
 */
using Realms;

namespace Mobile4.PlatformWrappers
{
    public class DialogMemoFieldWrapper : RealmObject
    {
        [Preserve]
        [WovenProperty]
        public string Memo { get; set; }
        [Preserve]
        [WovenProperty]
        public string PrefilledValue { get; set; }
    }
}
