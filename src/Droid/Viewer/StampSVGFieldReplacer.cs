/*
 * Rewrites a stamp's SVG so that form field names in its text and tspan elements become the
 * fields' formatted values, then grows the SVG's declared size to fit. GetConvertedStream reads
 * the whole stream, records the first width and height attributes through ParseSizes, runs
 * ParseAndReplaceTSpans over the markup, lets ReplaceSizes write the new size back, and returns
 * the result as a UTF-8 memory stream. ParseAndReplaceTSpans recurses into nested elements and
 * hands each element's content to BuildTextAndChildren, which uses GetFieldLines to split values
 * into lines. Extra lines become copies of the element, shifted down by AddTSpanToParent. The
 * height and width fields are running totals that these methods add to, so an instance handles one
 * conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DocuWare.Platform.ServerClient;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.Viewer
{
    public class StampSVGFieldReplacer
    {
        /// <summary>
        /// Supplies the form fields whose names are searched for in the stamp text and whose values
        /// replace them.
        /// </summary>
        StampWrapper stampWrapper;
        /// <summary>
        /// Read to the end and disposed by GetConvertedStream, since disposing the StreamReader
        /// also disposes the stream it wraps.
        /// </summary>
        Stream svgStream;
        /// <summary>
        /// Size found by ParseSizes; ReplaceSizes uses it to recognise which width and height
        /// attributes and viewBox numbers to overwrite.
        /// </summary>
        double oldHeight = 0;
        /// <summary>
        /// Starts at the parsed height and grows by one line height for each extra line added, so
        /// it never decreases.
        /// </summary>
        double height = 0;
        double oldWidth = 0;
        /// <summary>
        /// Starts at the parsed width, or at 0 when the SVG has no image, and is raised to the
        /// widest estimated text line by RecalcMaxWidthWithText.
        /// </summary>
        double width = 0;
        /// <summary>
        /// A value of -1 turns word wrapping off in GetFieldLines; any other value is the widest
        /// allowed line in the units of GetWidthFromText.
        /// </summary>
        double maxWidth = -1;
        
        /// <summary>
        /// Carries a result out of the recursive ParseAndReplaceTSpans call: true when the content
        /// just parsed held nested text or tspan elements.
        /// </summary>
        bool hasTSpans = false;
        bool hasBitmap = false;
        public StampSVGFieldReplacer(Stream svgStream, StampWrapper stampWrapper)
        {
            this.svgStream = svgStream;
            this.stampWrapper = stampWrapper;
        }

        /// <summary>
        /// Must be set before GetConvertedStream to affect wrapping.
        /// </summary>
        public double MaxWidth { get => maxWidth; set => maxWidth = value; }
        /// <summary>
        /// Meaningful only after GetConvertedStream has run.
        /// </summary>
        public bool HasBitmap { get => hasBitmap; }

        public async System.Threading.Tasks.Task<Stream> GetConvertedStream()
        {
            using (var reader = new StreamReader(svgStream))
            {
                var svgFile = await reader.ReadToEndAsync();
                ParseSizes(svgFile);
                hasBitmap = HasBmpImageInside(svgFile);
                // Without an image, the stamp's width comes only from its text, so the parsed
                // width is dropped and rebuilt from text measurements; with an image, text can
                // only widen it.
                if (!hasBitmap)
                {
                    width = 0;
                }
                // Text replacement has to come before ReplaceSizes, because it is what raises
                // height and width.
                svgFile = ParseAndReplaceTSpans(svgFile);
                svgFile = ReplaceSizes(svgFile);
                byte[] byteArray = Encoding.UTF8.GetBytes(svgFile);
                return new MemoryStream(byteArray);
            }

        }

        /// <summary>
        /// Any &lt;image tag with at least one attribute counts.
        /// </summary>
        protected bool HasBmpImageInside(string svgStr)
        {
            var regexObj = new Regex(@"<image\s+[^>]+", RegexOptions.IgnoreCase);
            var tspans = regexObj.IsMatch(svgStr);
            return tspans;
        }

        /// <summary>
        /// Matches are collected from the markup as passed in, so each element is later found by
        /// its original text. The lazy match up to a closing tag of the same name lets a text
        /// element swallow its inner tspans, which the recursive call then handles with this
        /// element's boldness and font size as defaults. Bold, once set, is inherited, while an
        /// inner font size overrides. Without any font size, 220 is used.
        /// </summary>
        protected string ParseAndReplaceTSpans(string svgStr, bool inheritIsBold = false, double inheritFontSize = 220)
        {
            var regexObj = new Regex(@"<(tspan|text)\s+[^>]+>(.*?)</\1>", 
                RegexOptions.IgnoreCase);
            var tspans = regexObj.Matches(svgStr);
            foreach (Match item in tspans)
            {
                var text = item.Groups[2].Value;
                if (text != null && !"".Equals(text))
                {
                    var isBold = inheritIsBold || GetIsBold(item);
                    var fontSize = GetFontSizeFromTSpan(item, inheritFontSize);
                    // Reset so that, after the recursive call, hasTSpans tells whether this
                    // content held child elements; if it did, those children already measured
                    // their own text and this element is not measured again.
                    hasTSpans = false;
                    var parsedText = ParseAndReplaceTSpans(text, isBold, fontSize);
                    var parentIsAdded = hasTSpans;
                    text = parsedText;
                    var addChildren = new List<string>();
                    text = BuildTextAndChildren(text, addChildren, isBold, fontSize);
                    int count = addChildren.Count;
                    // Children are inserted walking the list forwards, each directly after the
                    // original element, with count falling to 1; the lines end up in reading order
                    // and each new line is offset by a further fontSize * 1.34 in y.
                    for (int i = 0; i < addChildren.Count; ++i)
                    {
                        // Must run before the content is replaced below, because AddTSpanToParent
                        // locates the element by its original text in svgStr.
                        svgStr = AddTSpanToParent(item, fontSize, isBold, addChildren[i], svgStr, count);
                        count--;
                    }
                    // At font size 220, each extra line adds 220 * 0.068 = 14.96 to the height.
                    height += GetLineHeight(fontSize) * addChildren.Count;
                    
                    // Placeholders are compared in HTML-encoded form, as they appear in the SVG
                    // text, so <#date> is searched for as &lt;#date&gt;; the date and time are
                    // short forms in the current culture.
                    text = text.Replace(EncodeHTML("<#date>"), EncodeHTML(DateTime.Now.ToString("d", 
                        System.Globalization.CultureInfo.CurrentCulture)));
                    text = text.Replace(EncodeHTML("<#time>"), EncodeHTML(DateTime.Now.ToString("t",
                        System.Globalization.CultureInfo.CurrentCulture)));

                    if (!parentIsAdded)
                    {
                        RecalcMaxWidthWithText(text, isBold, fontSize);
                    }
                    // Replaces every occurrence of the original content anywhere in svgStr, not
                    // only inside this element.
                    svgStr = svgStr.Replace(item.Groups[2].Value, text);
                }
            }
            hasTSpans = tspans.Count > 0;
            return svgStr;
        }

        /// <summary>
        /// Returns text with each field name found in it replaced by the first line of that field's
        /// value plus a space, and appends the remaining lines to addChildren, last line first, the
        /// order the insertion loop in ParseAndReplaceTSpans expects. Names are searched
        /// HTML-encoded because the text comes straight from the SVG markup.
        /// </summary>
        protected string BuildTextAndChildren(string text, 
            List<string> addChildren, bool isBold, double fontSize)
        {
            foreach (var item in stampWrapper.FormFields)
            {
                var field = item.GetFormFieldValue();

                // Turns the typed value into display text: keywords one per line, integers without
                // decimals, decimals with the numeric field's precision, dates in short form and
                // date-times in general form, all in the current culture. Other types keep the
                // Value already on the field.
                if (field.TypedValue != null && field.TypedValue.Item != null)
                {
                    switch (field.TypedValue.ItemElementName)
                    {
                        case ItemChoiceType.StringValue:
                            field.Value = (string)field.TypedValue.Item;
                            break;
                        case ItemChoiceType.KeywordValue:
                            var ftype = (DocuWare.Platform.ServerClient.DocumentIndexFieldKeywords)(field.TypedValue.Item);
                            if (ftype.Keyword != null)
                            {
                                field.Value = String.Join("\n", ftype.Keyword);
                            }
                            break;
                        case ItemChoiceType.IntValue:
                            // string.Format("F{0:D}", 0) yields the format string F0.
                            field.Value = ((long)field.TypedValue.Item).ToString(
                                string.Format("F{0:D}",0),
                                System.Globalization.CultureInfo.CurrentCulture);
                            break;
                        case ItemChoiceType.DecimalValue:
                            field.Value = ((decimal)field.TypedValue.Item).ToString(
                                string.Format("F{0:D}", item.NumericField.Precision),
                                System.Globalization.CultureInfo.CurrentCulture);
                            break;
                        case ItemChoiceType.DateValue:
                            field.Value = ((DateTime)field.TypedValue.Item)
                                .ToString("d", 
                                System.Globalization.CultureInfo.CurrentCulture);
                            break;
                        case ItemChoiceType.DateTimeValue:
                            field.Value = ((DateTime)field.TypedValue.Item)
                                .ToString("G", 
                                System.Globalization.CultureInfo.CurrentCulture);
                            break;
                        default:
                            break;
                    }
                    
                }
                
                // A field with an empty name is skipped.
                if(!"".Equals(field.Name) && 
                    text.IndexOf(EncodeHTML(field.Name), StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    List<string> lines = GetFieldLines(field.Value, isBold, fontSize);
                    field.Value = String.Join("\n", lines.ToArray());
                    if (lines.Count > 1)
                    {
                        text = text.Replace(
                            EncodeHTML(field.Name), EncodeHTML(lines[0]) +  " ");
                        // For a value that wraps to three lines, line one goes into the text and
                        // lines three and then two are added to addChildren.
                        for (int i = lines.Count - 1; i >= 1 ; --i)
                        {
                            addChildren.Add(lines[i]);
                        }
                    } else if (lines.Count > 0)
                    {
                        text = text.Replace(EncodeHTML(field.Name), 
                            EncodeHTML(lines.First()) +  " ");
                    } else
                    {
                        // An empty list, such as GetFieldLines returns for a value made only of
                        // newlines, removes the name from the text.
                        text = text.Replace(EncodeHTML(field.Name), "");

                    }
                }
            }
            return text;
        }

        /// <summary>
        /// Splits a value into display lines: null gives one empty line, newline-separated parts
        /// are wrapped one by one with empty parts dropped, and a single line wider than maxWidth
        /// is word-wrapped greedily on spaces.
        /// </summary>
        protected List<string> GetFieldLines(string fieldValue, bool isBold, double fontSize)
        {
            try
            {
                if (fieldValue == null)
                    return new List<string>() { "" };
                if (fieldValue.IndexOf("\n", StringComparison.Ordinal) != -1)
                {
                    var split = fieldValue.Split('\n')
                        .Where(x => !"".Equals(x)).ToList();
                    var wrappedTexts = new List<Tuple<int, List<string>>>();
                    foreach (var item in split)
                    {
                        var wrappedText = GetFieldLines(item, isBold, fontSize);
                        if (wrappedText.Count > 1)
                        {
                            var index = split.IndexOf(item);
                            wrappedTexts.Add(new Tuple<int, List<string>>(index, wrappedText));
                        }
                    }
                    // Splicing from the highest index down keeps the recorded indexes of earlier
                    // parts valid while later parts expand into several lines.
                    wrappedTexts.Reverse();
                    foreach (var item in wrappedTexts)
                    {
                        split.RemoveAt(item.Item1);
                        split.InsertRange(item.Item1, item.Item2);
                    }

                    return split;
                }
                else if (!maxWidth.Equals(-1) && GetWidthFromText(fieldValue, isBold, fontSize) > maxWidth)
                {
                    // At font size 220, not bold, with maxWidth 100, each character is 6.6 wide,
                    // so "hello world again" (112.2) gives "hello world" (72.6) and then "again ",
                    // because adding "again" would reach 112.2.
                    var split = fieldValue.Split(' ');
                    var retLines = new List<string>();
                    string accum = "";
                    foreach (var item in split)
                    {
                        if (GetWidthFromText(accum + item, isBold, fontSize) > maxWidth)
                        {
                            // The finished line is stored trimmed, and the word that did not fit
                            // starts the next line.
                            retLines.Add(accum.Trim());
                            accum = item + " ";
                            
                        }
                        else
                        {
                            accum += item + " ";
                        }
                    }
                    if(!accum.Trim().Equals(""))
                        retLines.Add(accum);
                    return retLines;

                }
                else
                {
                    return new List<string>() { fieldValue };
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
         
        }

        /// <summary>
        /// Added to height for each extra line; 220 * 0.068 = 14.96.
        /// </summary>
        protected double GetLineHeight(double fontSize)
        {
            return fontSize * 0.068;
        }

        /// <summary>
        /// Only ever raises width, so after all elements it holds the widest estimate seen.
        /// </summary>
        protected void RecalcMaxWidthWithText(string text,
            bool isBold, double fontSize)
        {
            var tspanWidth = GetWidthFromText(text, isBold, fontSize);
            if (width < tspanWidth)
            {
                width = tspanWidth;
            }
        }
        /// <summary>
        /// Estimates width from character count alone: each character is 0.6 * fontSize * 0.05
        /// wide, 10% more when bold. At size 220, a 10-character line is 66 wide, or 72.6 when
        /// bold.
        /// </summary>
        protected double GetWidthFromText(
            string text, bool isBold, double fontSize)
        {
             int chars = text.Length;
             var ret = chars * 0.6 * fontSize * 0.05;
             if (!isBold)
             {
                 return ret;
             }
             else
             {
                 return ret * 1.1;
             }
        }

        /// <summary>
        /// Reads the first font-size given in whole pixels and ended by a semicolon anywhere in the
        /// matched element, inner elements included; otherwise the inherited size is used.
        /// </summary>
        protected double GetFontSizeFromTSpan(Match tspan, double inheritFontSize)
        {
            var tspanValue = tspan.Value;
            var regexObj2 = new Regex(@"font\-size:\s*([0-9]+)px;",
                RegexOptions.IgnoreCase);
            var matchFontFamily = regexObj2.Match(tspanValue);
            if (!matchFontFamily.Success)
            {
                return inheritFontSize;
            }
            return Convert.ToDouble(matchFontFamily.Groups[1].Value, new System.Globalization.CultureInfo("en-US"));
        }

        /// <summary>
        /// Bold only when the first font-weight found in the element, inner elements included, is
        /// bold; a numeric weight does not match.
        /// </summary>
        protected bool GetIsBold(Match tspan)
        {
            var tspanValue = tspan.Value;
            var regexObj2 = new Regex(@"font\-weight:\s*(bold|normal)\s*",
                RegexOptions.IgnoreCase);
            var matchFontBold = regexObj2.Match(tspanValue);
            return matchFontBold.Success
                && matchFontBold.Groups[1].Value.ToLower().Equals("bold");
        }

        /// <summary>
        /// Builds one extra line as a copy of the matched element, moved down by count steps of
        /// fontSize * 1.34 with its content replaced by the encoded text. It measures that line and
        /// inserts it right after every occurrence of the original element in str.
        /// </summary>
        protected string AddTSpanToParent(Match tspan, double fontSize, bool isBold, 
            string text, string str, int count)
        {
            var tspanValue = ReplaceYWithDY(tspan.Value, fontSize * 1.34, count);
            var newTspanValue = tspanValue.Replace(tspan.Groups[2].Value, EncodeHTML(text));
            RecalcMaxWidthWithText(text, isBold, fontSize); 
            return str.Replace(tspan.Value, tspan.Value + newTspanValue);
        }

        /// <summary>
        /// An absolute y moves by dyValue * count, so y="100" at font size 220 with count 2 becomes
        /// 100 + 2 * 294.8 = 689.6. A relative dy is set to one step, dyValue, whatever the count.
        /// Only whole numbers match, and the leading whitespace keeps y from matching inside dy.
        /// </summary>
        protected string ReplaceYWithDY(string str, double dyValue, int count)
        {
            var regexObjTSpanY = new Regex(@"\s+y=""([0-9]+)""", RegexOptions.IgnoreCase);
            var matchTSpanY = regexObjTSpanY.Match(str);
            if (matchTSpanY.Success)
            {
                var newY = Convert.ToDouble(matchTSpanY.Groups[1].Value, new System.Globalization.CultureInfo("en-US")) + dyValue*count;
                return str.Replace(matchTSpanY.Value, " y=\"" + newY.ToString(new System.Globalization.CultureInfo("en-US")) + "\"");
            }
            
            var regexObjTSpanDY = new Regex(@"\s+dy=""([0-9]+)""", RegexOptions.IgnoreCase);
            var matchTSpanDY = regexObjTSpanDY.Match(str);
            if (matchTSpanDY.Success)
            {
                return str.Replace(matchTSpanDY.Value, " dy=\"" + dyValue.ToString(new System.Globalization.CultureInfo("en-US")) + "\"");
            }
            return str;
        }

        

        /// <summary>
        /// Takes the first numeric height and width attributes anywhere in the markup as the stamp
        /// size; both must exist, because an empty match cannot be converted to a number.
        /// </summary>
        protected void ParseSizes(string str)
        {
            var cultureInfo = new System.Globalization.CultureInfo("en-US");
            var regexObj = new Regex(@"height=""([0-9\.]+)""", RegexOptions.IgnoreCase);
            var match = regexObj.Match(str);
            height = oldHeight = Convert.ToDouble(match.Value.Replace("height=", "").Replace("\"", ""), cultureInfo);

            var regexObjWidth = new Regex(@"width=""([0-9\.]+)""", RegexOptions.IgnoreCase);
            var matchWidth = regexObjWidth.Match(str);
            width = oldWidth = Convert.ToDouble(matchWidth.Value.Replace("width=", "").Replace("\"", ""), cultureInfo);
        }

        /// <summary>
        /// Rounds the new size to two decimals and writes it back wherever the old size is
        /// recognised.
        /// </summary>
        protected string ReplaceSizes(string str)
        {
            var cultureInfo = new System.Globalization.CultureInfo("en-US");

            height = Math.Round(height * 100) / 100;
            width = Math.Round(width * 100) / 100;
            var regexObjViewBox = new Regex(@"viewBox=""([0-9\.\s]+)""", RegexOptions.IgnoreCase);
            var matchViewBox = regexObjViewBox.Match(str);
            // The viewBox numbers are replaced as text, so they only change when written exactly
            // as the old size formats in en-US, for example 120 rather than 120.0.
            if (matchViewBox.Success)
            {
                str = str.Replace(matchViewBox.Value, 
                    matchViewBox.Value.
                    Replace(oldHeight.ToString(cultureInfo), height.ToString(cultureInfo))
                    .Replace(oldWidth.ToString(cultureInfo), width.ToString(cultureInfo)));
            }
            
            var regexObjWidth = new Regex(@"width=""([0-9\.]+)""", RegexOptions.IgnoreCase);
            var matchesWidth = regexObjWidth.Matches(str);
            // A width attribute whose rounded value equals the rounded old width gets the new
            // width. Otherwise, one equal to (oldWidth - 1) * 20 gets (width - 1) * 20: an old
            // width of 50 matches 980, and a new width of 60 writes 1180. Any other width is left
            // alone.
            foreach (Match matchWidth in matchesWidth)
            {
                var widthNumber = Math.Round(Convert.ToDouble(matchWidth.Groups[1].Value, cultureInfo));
                var widthNumberOldPx = Math.Round(oldWidth);
                if (widthNumberOldPx.Equals(widthNumber)) {
                    str = str.Replace(matchWidth.Value, "width=\"" + width.ToString(cultureInfo) + "\"");
                } else // try twips
                {
                    widthNumberOldPx = Math.Round((oldWidth - 1) * 20);
                    if (widthNumberOldPx.Equals(widthNumber))
                    {
                        str = str.Replace(matchWidth.Value, 
                                "width=\"" + ((width - 1) * 20).ToString(cultureInfo) + "\"");
                    }
                }
            }
            var regexObjHeight = new Regex(@"height=""([0-9\.]+)""", RegexOptions.IgnoreCase);
            var matchesHeight = regexObjHeight.Matches(str);
            // Applies the same two checks to height.
            foreach (Match matchHeight in matchesHeight)
            {
                var heightNumber = Math.Round(Convert.ToDouble(matchHeight.Groups[1].Value, cultureInfo));
                var heightNumberOldPx = Math.Round(oldHeight);
                if (heightNumberOldPx.Equals(heightNumber))
                {
                    str = str.Replace(matchHeight.Value, "height=\"" + height.ToString(cultureInfo) + "\"");
                }
                else // try twips
                {
                    heightNumberOldPx = Math.Round((oldHeight - 1) * 20);
                    if (heightNumberOldPx.Equals(heightNumber))
                    {
                        str = str.Replace(matchHeight.Value, 
                            "height=\"" + ((height - 1) * 20).ToString(cultureInfo) + "\"");
                    }
                }
            }
            return str;
        }
        /// <summary>
        /// HTML-encodes so that field names, values and placeholders match the escaped text in the
        /// SVG, turning &lt; into &amp;lt;; null becomes an empty string.
        /// </summary>
        protected string EncodeHTML(string str)
        {
            if(str == null) return "";
            return WebUtility.HtmlEncode(str);
        }
    }
}
