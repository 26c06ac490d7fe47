/*
 * Persisted Realm record for one index field value that holds text, a number, a date/time or
 * keywords; Remove deletes it with its keyword objects, and IsEqual compares by whichever kind is
 * set.
 */
using System;
using System.Collections.Generic;
using Realms;
using System.Linq;

namespace Mobile4.PlatformWrappers
{
    public class DocumentIndexFieldValueWrapper : RealmObject
    {
        [Preserve]
        [WovenProperty]
        public string String { get; set; }
        [Preserve]
        [WovenProperty]
        public double? Numeric { get; set; }
        [Preserve]
        [WovenProperty]
        public DateTimeOffset? DateTime { get; set; }
        [Preserve]
        [WovenProperty]
        public IList<KeywordWrapper> Keywords { get; }

        public void Remove()
        {
            if (Keywords != null && Keywords.Count > 0)
            {
                // A snapshot is needed because Clear empties the live list before the keywords are
                // deleted.
                var list = Keywords.ToList();
                Keywords.Clear();
                foreach (var keyword in list)
                {
                    Realm.Remove(keyword);
                }
            }

            Realm.Remove(this);
        }

        /// <summary>
        /// The first non-null of String, Numeric and DateTime on this instance picks the
        /// comparison, and keywords are compared only when all three are null.
        /// </summary>
        public bool IsEqual(DocumentIndexFieldValueWrapper wrapper)
        {
            if (String != null)
            {
                return wrapper.String != null && String.Equals(wrapper.String);
            }

            if (Numeric != null)
            {
                if (wrapper.Numeric != null)
                {
                    double magnitude = Math.Max(Math.Abs(Numeric.Value), Math.Abs(wrapper.Numeric.Value));
                    // Example: 0.01 and 0.0100000000005 give a scale of 1e12, and 0.5 < 1 makes
                    // them equal; two zeros give a scale of 0 and also compare equal.
                    double scale = Math.Pow(10.0, Math.Floor(Math.Log10(magnitude)) + 14.0);
                    return scale * Math.Abs(Numeric.Value - wrapper.Numeric.Value) < 1.0;
                }

                return false;
            }

            if (DateTime != null)
            {
                if (wrapper.DateTime != null)
                {
                    return DateTimeOffset.Compare(DateTime.Value, wrapper.DateTime.Value) == 0;
                }

                return false;
            }

            if (Keywords.Count == wrapper.Keywords.Count)
            {
                var keywordToCompare = wrapper.Keywords.Select(k => k.Keyword);
                // Only membership is checked, so [a,a,b] and [a,b,b] count as equal because their
                // counts match.
                return !Keywords.Any((k) => { return !keywordToCompare.Contains(k.Keyword); });
            }

            return false;
        }
    }
}
