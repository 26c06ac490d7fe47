// Stands in for Java.Util (Arrays, Collections, IComparator, Locale).
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Java.Util
{
    public interface IComparator
    {
        int Compare(Java.Lang.Object lhs, Java.Lang.Object rhs);
    }

    public static class Arrays
    {
        /// <summary>
        /// Returns a growable copy, where Java's asList is a fixed-size view backed by the array.
        /// </summary>
        public static IList AsList(params Java.Lang.Object[] a) => new List<Java.Lang.Object>(a);
    }

    public static class Collections
    {
        public static Java.Lang.Object Max(ICollection coll, IComparator comp)
        {
            Java.Lang.Object max = null;
            bool first = true;
            foreach (Java.Lang.Object item in coll)
            {
                if (first || comp.Compare(item, max) > 0)
                {
                    max = item;
                    first = false;
                }
            }
            if (first)
            {
                throw new NoSuchElementException();
            }
            return max;
        }
    }

    public class NoSuchElementException : Java.Lang.RuntimeException
    {
    }

    public class Locale : Java.Lang.Object
    {
        private readonly CultureInfo culture;

        private Locale(CultureInfo culture)
        {
            this.culture = culture;
        }

        public static Locale Default => new Locale(CultureInfo.CurrentCulture);

        public string Language => culture.Name == "" ? "en" : culture.TwoLetterISOLanguageName;

        public override string ToString() => culture.Name.Replace('-', '_');
    }
}
