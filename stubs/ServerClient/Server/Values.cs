// Part of the in-process replacement of the document server: index values (typing, conversion from
// the data file and from the client's fields), conditions of a search and sort order.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DocuWare.Platform.ServerClient;
using Newtonsoft.Json.Linq;

namespace DocumentServer
{
    internal static class Values
    {
        public static FieldDef FieldType(CabinetData cabinet, string name)
        {
            return cabinet.Fields.FirstOrDefault(f => f.DBName == name) ?? new FieldDef { DBName = name, Label = name, Type = "Text" };
        }

        public static bool IsInt(FieldDef def)
        {
            return def.Type == "Numeric" && def.Precision == 0;
        }

        public static DWFieldType DWType(FieldDef def)
        {
            switch (def.Type)
            {
                case "Numeric": return DWFieldType.Numeric;
                case "Decimal": return DWFieldType.Decimal;
                case "Memo": return DWFieldType.Memo;
                case "Date": return DWFieldType.Date;
                case "DateTime": return DWFieldType.DateTime;
                case "Keyword": return DWFieldType.Keyword;
                default: return DWFieldType.Text;
            }
        }

        public static ItemChoiceType ItemType(FieldDef def)
        {
            switch (def.Type)
            {
                case "Numeric": return def.Precision == 0 ? ItemChoiceType.Int : ItemChoiceType.Decimal;
                case "Decimal": return ItemChoiceType.Decimal;
                case "Memo": return ItemChoiceType.Memo;
                case "Date": return ItemChoiceType.Date;
                case "DateTime": return ItemChoiceType.DateTime;
                case "Keyword": return ItemChoiceType.Keywords;
                default: return ItemChoiceType.String;
            }
        }

        /// <summary>A value of the data file as the typed value of the field (string, long, decimal, DateTime (UTC), List&lt;string&gt;).</summary>
        public static object FromJson(JToken token, FieldDef def)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            if (token.Type == JTokenType.Array)
            {
                return token.Select(t => t.ToString()).ToList();
            }
            if (token.Type == JTokenType.Date)
            {
                return Normalize(((DateTime)token), def);
            }
            return Convert(token.ToString(), def);
        }

        /// <summary>A value sent by the client (any item type) as the typed value of the field; null when empty.</summary>
        public static object FromItem(object item, FieldDef def)
        {
            switch (item)
            {
                case null:
                    return null;
                case DocumentIndexFieldKeywords keywords:
                    return keywords.Keyword == null || keywords.Keyword.Count == 0 ? null : new List<string>(keywords.Keyword);
                case DateTime dateTime:
                    return Normalize(dateTime, def);
                case DateTimeOffset offset:
                    return Normalize(offset.UtcDateTime, def);
                case string text:
                    return Convert(text, def);
                default:
                    if (def.Type == "Numeric" || def.Type == "Decimal")
                    {
                        decimal number = System.Convert.ToDecimal(item, CultureInfo.InvariantCulture);
                        return IsInt(def) ? (object)(long)number : number;
                    }
                    return Convert(System.Convert.ToString(item, CultureInfo.InvariantCulture), def);
            }
        }

        private static object Convert(string text, FieldDef def)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            switch (def.Type)
            {
                case "Numeric":
                case "Decimal":
                    decimal number = ParseDecimal(text) ?? 0m;
                    return IsInt(def) ? (object)(long)number : number;
                case "Date":
                case "DateTime":
                    if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsed))
                    {
                        return Normalize(parsed, def);
                    }
                    DateTime? date = ParseDate(text);
                    return date.HasValue ? Normalize(date.Value, def) : null;
                case "Keyword":
                    return new List<string> { text };
                default:
                    return text;
            }
        }

        /// <summary>Date-times are kept in UTC; a date is kept as local midnight of the day meant (the app reads dates with ToLocalTime()).</summary>
        private static DateTime Normalize(DateTime value, FieldDef def)
        {
            if (def.Type == "Date")
            {
                DateTime day = value.Kind == DateTimeKind.Utc ? value.ToLocalTime().Date : value.Date;
                return DateTime.SpecifyKind(day, DateTimeKind.Local);
            }
            return value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }

        public static decimal? ParseDecimal(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal value) || decimal.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                return value;
            }
            return null;
        }

        public static DateTime? ParseDate(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset value))
            {
                return value.UtcDateTime;
            }
            return null;
        }

        public static string Display(object value)
        {
            switch (value)
            {
                case null: return "";
                case List<string> keywords: return string.Join(", ", keywords);
                case DateTime dateTime: return dateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                case decimal number: return number.ToString(CultureInfo.InvariantCulture);
                default: return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Sets the defaults of a document loaded from the data file or added by a call.</summary>
        public static void InitDocument(CabinetData cabinet, DocData doc)
        {
            // A document without a store time gets a fixed date moved forward by its Id in days,
            // so the value is the same on every run; the real server records the time the document
            // was actually stored.
            if (!doc.Values.ContainsKey("DWSTOREDATETIME"))
            {
                doc.Values["DWSTOREDATETIME"] = new DateTime(2024, 1, 2, 9, 0, 0, DateTimeKind.Utc).AddDays(doc.Id);
            }
            if (!doc.Values.ContainsKey("DWMODDATETIME"))
            {
                doc.Values["DWMODDATETIME"] = doc.Values["DWSTOREDATETIME"];
            }
            if (!doc.Values.ContainsKey("DWEXTENSION"))
            {
                doc.Values["DWEXTENSION"] = ".pdf";
            }
            for (int i = 0; i < doc.Sections.Count; i++)
            {
                if (string.IsNullOrEmpty(doc.Sections[i].Id))
                {
                    doc.Sections[i].Id = doc.Id + "-" + i;
                }
            }
            if (doc.Sections.Count == 0 && !doc.IsDBRecord)
            {
                doc.Sections.Add(new SectionData { Id = doc.Id + "-0", Pages = 1 });
            }
        }

        // ---- conditions ----

        /// <summary>Whether the document satisfies one condition of a dialog expression.</summary>
        public static bool Matches(CabinetData cabinet, DocData doc, DialogExpressionCondition condition, UserData user)
        {
            List<string> values = condition.Value ?? new List<string>();
            if (condition.DBName == "DocuWareFulltext")
            {
                string needle = Unquote(values.FirstOrDefault() ?? "").Replace("*", "");
                if (needle.Length == 0)
                {
                    return true;
                }
                string haystack = doc.Title + " " + string.Join(" ", doc.Values.Values.Select(Display)) + " " + string.Join(" ", doc.Sections.Select(s => s.Text));
                return haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            FieldDef def = FieldType(cabinet, condition.DBName);
            doc.Values.TryGetValue(condition.DBName, out object value);
            switch (def.Type)
            {
                case "Numeric":
                case "Decimal":
                {
                    if (values.Count == 1)
                    {
                        return MatchesText(value, values[0], user, def);
                    }
                    decimal? from = ParseDecimal(values.ElementAtOrDefault(0));
                    decimal? to = ParseDecimal(values.ElementAtOrDefault(1));
                    if (value == null)
                    {
                        return false;
                    }
                    decimal number = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                    return (!from.HasValue || number >= from.Value) && (!to.HasValue || number <= to.Value);
                }
                case "Date":
                case "DateTime":
                {
                    if (values.Count == 1 && ParseDate(values[0]) == null)
                    {
                        return MatchesText(value, values[0], user, def);
                    }
                    DateTime? from = ParseDate(values.ElementAtOrDefault(0));
                    DateTime? to = ParseDate(values.ElementAtOrDefault(1));
                    if (values.Count == 1)
                    {
                        to = from;
                    }
                    if (value == null)
                    {
                        return false;
                    }
                    DateTime date = (DateTime)value;
                    if (def.Type == "Date")
                    {
                        // Dates compare by the day the client meant (its local day).
                        DateTime day = date.Date;
                        return (!from.HasValue || day >= from.Value.ToLocalTime().Date) && (!to.HasValue || day <= to.Value.ToLocalTime().Date);
                    }
                    return (!from.HasValue || date >= from.Value) && (!to.HasValue || date <= to.Value);
                }
                default:
                    return values.Count == 0 || values.All(v => MatchesText(value, v, user, def));
            }
        }

        /// <summary>A text condition: quoted terms with * wildcards joined by OR / AND / NOT, or EMPTY(), NOTEMPTY(), CURRENTUSER...().</summary>
        private static bool MatchesText(object value, string expression, UserData user, FieldDef def)
        {
            if (string.IsNullOrEmpty(expression))
            {
                return true;
            }
            List<string> texts = value is List<string> keywords ? keywords : value == null ? new List<string>() : new List<string> { Display(value) };
            List<string> tokens = Tokenize(expression);
            bool result = false;
            bool group = true;
            bool negate = false;
            foreach (string token in tokens)
            {
                if (token == "OR")
                {
                    result |= group;
                    group = true;
                    continue;
                }
                if (token == "AND")
                {
                    continue;
                }
                if (token == "NOT")
                {
                    negate = !negate;
                    continue;
                }
                bool termMatches = MatchesTerm(texts, token, user, def);
                if (negate)
                {
                    termMatches = !termMatches;
                }
                negate = false;
                group &= termMatches;
            }
            return result | group;
        }

        private static bool MatchesTerm(List<string> texts, string token, UserData user, FieldDef def)
        {
            string upper = token.ToUpperInvariant();
            switch (upper)
            {
                case "EMPTY()":
                    return texts.Count == 0 || texts.All(string.IsNullOrEmpty);
                case "NOTEMPTY()":
                    return texts.Any(t => !string.IsNullOrEmpty(t));
                case "CURRENTUSERSHORTNAME()":
                    return texts.Any(t => string.Equals(t, user?.Name, StringComparison.OrdinalIgnoreCase));
                case "CURRENTUSERLONGNAME()":
                    return texts.Any(t => string.Equals(t, user?.LongName, StringComparison.OrdinalIgnoreCase));
                case "CURRENTUSEREMAIL()":
                    return texts.Any(t => string.Equals(t, user?.Email, StringComparison.OrdinalIgnoreCase));
            }
            string pattern = Unquote(token);
            if (def.Type == "Numeric" || def.Type == "Decimal")
            {
                decimal? wanted = ParseDecimal(pattern);
                if (wanted.HasValue && !pattern.Contains('*'))
                {
                    return texts.Any(t => ParseDecimal(t) == wanted);
                }
            }
            Regex regex = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return texts.Any(t => regex.IsMatch(t ?? ""));
        }

        /// <summary>Splits an expression into quoted terms (kept with their quotes), words and operators.</summary>
        private static List<string> Tokenize(string expression)
        {
            List<string> tokens = new List<string>();
            int i = 0;
            while (i < expression.Length)
            {
                char c = expression[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                StringBuilder sb = new StringBuilder();
                if (c == '"')
                {
                    sb.Append('"');
                    i++;
                    while (i < expression.Length && expression[i] != '"')
                    {
                        if (expression[i] == '\\' && i + 1 < expression.Length)
                        {
                            i++;
                        }
                        sb.Append(expression[i]);
                        i++;
                    }
                    sb.Append('"');
                    i++;
                    tokens.Add(sb.ToString());
                    continue;
                }
                while (i < expression.Length && !char.IsWhiteSpace(expression[i]))
                {
                    sb.Append(expression[i]);
                    i++;
                }
                tokens.Add(sb.ToString());
            }
            // A bare text without quotes or operators (memo, full text) is one term.
            if (!expression.Contains('"') && !tokens.Any(t => t == "OR" || t == "AND" || t == "NOT" || t.EndsWith("()", StringComparison.Ordinal)))
            {
                return new List<string> { expression.Trim() };
            }
            return tokens;
        }

        private static string Unquote(string token)
        {
            if (token.Length >= 2 && token[0] == '"' && token[token.Length - 1] == '"')
            {
                return token.Substring(1, token.Length - 2);
            }
            return token;
        }

        // ---- sort order ----

        public static int Compare(object a, object b)
        {
            if (a == null || b == null)
            {
                return a == null ? (b == null ? 0 : -1) : 1;
            }
            if (a is DateTime da && b is DateTime db)
            {
                return da.CompareTo(db);
            }
            if ((a is long || a is decimal) && (b is long || b is decimal))
            {
                return System.Convert.ToDecimal(a).CompareTo(System.Convert.ToDecimal(b));
            }
            return string.Compare(Display(a), Display(b), StringComparison.OrdinalIgnoreCase);
        }

        public static List<DocData> Sort(IEnumerable<DocData> docs, List<SortedField> order)
        {
            List<DocData> list = docs.ToList();
            List<SortedField> keys = (order ?? new List<SortedField>()).Where(s => s != null && !string.IsNullOrEmpty(s.Field)).ToList();
            list.Sort((x, y) =>
            {
                foreach (SortedField key in keys)
                {
                    x.Values.TryGetValue(key.Field, out object a);
                    y.Values.TryGetValue(key.Field, out object b);
                    int c = Compare(a, b);
                    if (c != 0)
                    {
                        return key.Direction == SortDirection.Desc ? -c : c;
                    }
                }
                return x.Id.CompareTo(y.Id);
            });
            return list;
        }
    }
}
