/*
 * Persisted Realm record holding one keyword string, used in keyword lists.
 */
using Realms;

namespace Mobile4.PlatformWrappers
{
    public class KeywordWrapper : RealmObject
    {
        [Preserve]
        [WovenProperty]
        public string Keyword { get; set; }
    }
}
