// Stands in for Java.Text.DecimalFormatSymbols: the current culture's number symbols.
using System.Globalization;

namespace Java.Text
{
    public class DecimalFormatSymbols : Java.Lang.Object
    {
        public char DecimalSeparator => CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];
    }
}
