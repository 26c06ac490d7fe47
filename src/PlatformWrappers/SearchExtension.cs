using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Mobile4.PlatformWrappers
{
    public static class SearchExtension
    {
        private const string Operator_OR = " OR ";
        private const string Operator_AND = " AND ";
        private const string Operator_NOT = "NOT ";

        /// <summary>
        /// Encodes the given string, so that it can be used as query string in searches.
        /// The string returned will be in quotes, or a search operator and otherwise unchanged.
        /// </summary>
        /// <param name="text">The string that will be encoded.</param>
        /// <returns>The string in quotes or a search operator.</returns>
        public static string EncodeForSearch(this string text)
        {
            if (text == null) { return null; }
            // OR is tested before AND and NOT, so OR splits the text first and each part is
            // encoded on its own. For example, a OR NOT b becomes "a" OR NOT "b".
            if (text.Contains(Operator_OR))
            {
                return EncodeWithOperator(text, Operator_OR);
            }
            else if (text.Contains(Operator_AND))
            {
                return EncodeWithOperator(text, Operator_AND);
            }
            else if (text.Contains(Operator_NOT))
            {
                return EncodeWithOperator(text, Operator_NOT);
            }
            else if (SearchOperators.Contains(text))
            {
                // Only exact, case-sensitive matches of a built-in function pass through unquoted.
                return text;
            }
            // Backslashes are doubled before quotes are escaped. Otherwise the backslash added to
            // each quote would be doubled as well.
            var unescaped = text.Replace("\\", @"\\");

            // Text that is already quoted is unwrapped, then wrapped again once. This keeps "abc"
            // from becoming "\"abc\"".
            if (text.Length > 1 && text.StartsWith("\"") && text.EndsWith("\""))
            {
                unescaped = unescaped.Substring(1, unescaped.Length - 2);
            }

            return "\"" + unescaped.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Encodes the parts of the string, which were separated by a logical operator, to a query string for searches.
        /// </summary>
        /// <param name="text">The string, which will be encoded.</param>
        /// <param name="logicalOperator">The operator which linked the parts of the string.</param>
        /// <returns>The encoded string.</returns>
        private static string EncodeWithOperator(string text, string logicalOperator)
        {
            var sb = new StringBuilder();
            // The operators contain no regex metacharacters, so the pattern matches them
            // literally.
            var split = Regex.Split(text, logicalOperator);
            foreach (var t in split)
            {
                // Empty parts, such as the one before a leading NOT, are skipped and get no
                // operator.
                if (!string.IsNullOrEmpty(t))
                {
                    // NOT prefixes every part, while OR and AND go only between parts.
                    if (sb.Length > 0 || logicalOperator.Equals(Operator_NOT))
                    {
                        sb.Append(logicalOperator);
                    }

                    if (t.Contains(Operator_AND))
                    {
                        sb.Append(EncodeWithOperator(t, Operator_AND));
                    }
                    else if (t.Contains(Operator_NOT))
                    {
                        sb.Append(EncodeWithOperator(t, Operator_NOT));
                    }
                    else if (SearchOperators.Contains(t) || SearchOperators.Contains(t.Trim()))
                    {
                        sb.Append(t);
                    }
                    else
                    {
                        var unescaped = t.Replace("\\", @"\\");

                        if (t.Length > 1 && t.StartsWith("\"") && t.EndsWith("\""))
                        {
                            unescaped = unescaped.Substring(1, unescaped.Length - 2);
                        }
                        sb.Append("\"" + unescaped.Replace("\"", "\\\"") + "\"");
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// An array with all search operators.
        /// </summary>
        public static readonly string[] SearchOperators = { "EMPTY()", "NOTEMPTY()", "CURRENTUSERSHORTNAME()", "CURRENTUSERLONGNAME()", "CURRENTUSEREMAIL()" };
    }
}
