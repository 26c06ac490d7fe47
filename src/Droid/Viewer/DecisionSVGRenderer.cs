/*
 * Builds an SVG stamp image for a workflow decision from the stamp settings. RenderSVG fills a
 * fixed template: the default lines (user, date and time, activity, decision name) and the
 * decision's form fields become tspan elements, each placed one line below the last. topY and
 * maxWidth are running state that GetTSpan updates, so the fields must be rendered before the box
 * size and style placeholders are filled. Sizes are worked in units of twenty times the configured
 * font size and scaled down by 0.05 in the SVG.
 */
using System;
using System.Globalization;
using System.Net;
using Mobile4.Connect;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.Viewer
{
    public class DecisionSVGRenderer
    {
        private DecisionStampSettingsWrapper settings;
        private DecisionWrapper decision;
        /// <summary>
        /// Baseline for the next tspan; after rendering, it holds the total text height.
        /// </summary>
        private double topY;
        /// <summary>
        /// Widest estimated line seen so far.
        /// </summary>
        private double maxWidth;

        protected const string TEMPLATE = "<?xml version=\"1.0\" encoding=\"utf-8\"?><svg viewBox=\"0 0 {VIEWBOX_WIDTH} {VIEWBOX_HEIGHT}\" width=\"{SVG_WIDTH}\" height=\"{SVG_HEIGHT}\" version=\"1.1\" dwsvg=\"http://svg.example/public/dwsvg\" xmlns=\"http://www.w3.org/2000/svg\"><defs><style type=\"text/css\">text{text-antialiasing:true;text-rendering:geometricPrecision} image{image-rendering:optimizeQuality}</style></defs><g transform=\"scale(0.05)\"><g layer=\"0\" data-dwsvg-type=\"WorkflowStamp\" data-dwsvg-layer=\"1\"><text x=\"62\" y=\"0\">{BASE_DATA}</text><text id=\"_ModText\" x=\"65\" space=\"preserve\" y=\"{EXTRA_Y}\" style=\"font-family:{FONT_FAMILY}; font-size:{FONT_SIZE}; fill:{COLOR}; white-space:pre;\">{EXTRA_DATA}</text><rect x=\"0\" y=\"0\" stroke=\"{COLOR}\" fill=\"none\" opacity=\"0.5\" stroke-width=\"20\" width=\"{RECT_WIDTH}\" height=\"{RECT_HEIGHT}\"></rect></g></g></svg>";
        /// <summary>
        /// Style placeholders stay open here and are filled by RenderSVG; info spans first have
        /// theirs renamed to the INFO_ set.
        /// </summary>
        protected const string TSPAN_TEMPLATE = "<tspan x=\"62\" y=\"{Y}\" style=\"font-family:{FONT_FAMILY}; font-size:{FONT_SIZE}; font-weight: {FONT_WEIGHT}; font-style: {FONT_STYLE}; text-decoration: {TEXT_DECORATION}; fill:{COLOR}; white-space:pre;\">{TEXT}</tspan>";

        public DecisionSVGRenderer(DecisionStampSettingsWrapper settings, DecisionWrapper decision)
        {
            this.settings = settings;
            this.decision = decision;
        }

        public string RenderSVG()
        {
            // The first line sits one info-font line height below the top, because an SVG text y
            // gives the baseline.
            topY = GetLineHeight(GetTextFontSizeInPx(true));
            maxWidth = 0;

            var render = TEMPLATE;
            render = render.Replace("{BASE_DATA}", GetDefaultFields());
            // EXTRA_Y is taken after the default lines have advanced topY, so form fields start
            // below them. Numbers use en-US so that decimals are written with a dot.
            render = render.Replace("{EXTRA_Y}", topY.ToString(new CultureInfo("en-US")));
            render = render.Replace("{EXTRA_DATA}", GetExtraFields());
            // Example with both font sizes 10: 200 per font and 270 per line. Starting at 270 with
            // two default lines and one field line, topY ends at 1080, so the rect height is 880,
            // the view box height 54 and the SVG height 57.78. A longest line of 8 normal
            // characters is estimated at 960 wide, giving rect 940 and view box 48.
            var rectHeight = topY;
            var rectWidth = maxWidth;
            render = render.Replace("{RECT_WIDTH}", Math.Round(rectWidth - 20).ToString(new CultureInfo("en-US")));
            render = render.Replace("{RECT_HEIGHT}", (rectHeight - 200).ToString(new CultureInfo("en-US")));
            render = render.Replace("{VIEWBOX_WIDTH}", Math.Round(rectWidth * 0.05).ToString(new CultureInfo("en-US")));
            render = render.Replace("{VIEWBOX_HEIGHT}", Math.Round(rectHeight * 0.05).ToString(new CultureInfo("en-US")));
            // The SVG size is the view box plus 7 percent.
            render = render.Replace("{SVG_WIDTH}", (Math.Round(rectWidth * 0.05) + Math.Round(rectWidth * 0.05) * 0.07).ToString(new CultureInfo("en-US")));
            render = render.Replace("{SVG_HEIGHT}", (Math.Round(rectHeight * 0.05) + Math.Round(rectHeight * 0.05) * 0.07).ToString(new CultureInfo("en-US")));
            render = render.Replace("{FONT_FAMILY}", GetFontFamily(false));
            render = render.Replace("{FONT_SIZE}", GetFontSize(false));
            render = render.Replace("{FONT_STYLE}", GetFontStyle(false));
            render = render.Replace("{FONT_WEIGHT}", GetFontWeight(false));
            render = render.Replace("{TEXT_DECORATION}", GetTextDecoration(false));
            render = render.Replace("{INFO_FONT_FAMILY}", GetFontFamily(true));
            render = render.Replace("{INFO_FONT_SIZE}", GetFontSize(true));
            render = render.Replace("{INFO_FONT_STYLE}", GetFontStyle(true));
            render = render.Replace("{INFO_FONT_WEIGHT}", GetFontWeight(true));
            render = render.Replace("{INFO_TEXT_DECORATION}", GetTextDecoration(true));
            // The decision colour fills every COLOR placeholder: the frame, the extra text element
            // and each tspan.
            render = render.Replace("{COLOR}", decision.Color);

            return render;
        }

        /// <summary>
        /// Lines come in this order: user name, date and/or time, activity name, decision name,
        /// each only when enabled. In the custom formats, / and : are replaced by the current
        /// culture's date and time separators.
        /// </summary>
        protected string GetDefaultFields()
        {
            var builder = "";
            if (settings.UseUserName)
                builder += GetTSpan(Connector.Instance.CurrentAccount.Username);
            if (settings.UseStampDate)
            {
                if (settings.UseStampTime)
                    builder += GetTSpan(DateTime.Now.ToString("dd/MM/yyyy") + ", " + DateTime.Now.ToString("HH:mm"));
                else
                    builder += GetTSpan(DateTime.Now.ToString("dd/MM/yyyy"));
            }
            else if (settings.UseStampTime)
            {
                builder += GetTSpan(DateTime.Now.ToString("HH:mm"));
            }

            if (!String.IsNullOrEmpty(settings.ActivityName))
                builder += GetTSpan(settings.ActivityName);
            if (settings.UseDecisionName)
                builder += GetTSpan(decision.DisplayName);

            return builder;
        }

        protected string GetExtraFields()
        {
            var builder = "";
            if (decision.FormFields.Count > 0)
            {
                foreach (var field in decision.FormFields)
                {
                    if (field.IsHiddenInStamp)
                        continue;

                    // Numeric fields are formatted with their precision, all others with 0.
                    var value = field.GetTypedValue().StringValue(field.NumericField?.Precision ?? 0);
                    if (!String.IsNullOrEmpty(value))
                    {
                        var text = field.Label + ": " + value;
                        // A value spanning lines is split into one tspan per non-empty line, with
                        // the label kept only on the first: label Note with value a, a blank line,
                        // then b gives Note: a and b.
                        if (text.IndexOf("\n") != -1)
                        {
                            var lines = text.Split('\n');

                            foreach (var line in lines)
                            {
                                if (!"".Equals(line))
                                    builder += GetTSpan(line);
                            }
                        }
                        else
                        {
                            builder += GetTSpan(text);
                        }
                    }
                }
            }

            return builder;
        }

        /// <summary>
        /// Each call places its text at the current topY and then advances topY by one line height,
        /// so call order is drawing order. Width is estimated as 0.6 of the font size per
        /// character, plus 10 percent when bold: 8 characters at 200 give 960.
        /// </summary>
        protected string GetTSpan(string text, bool info = false)
        {
            var tspan = TSPAN_TEMPLATE;
            tspan = tspan.Replace("{Y}", topY.ToString(new CultureInfo("en-US")));
            tspan = tspan.Replace("{TEXT}", EncodeHTML(text));
            topY += GetLineHeight(GetTextFontSizeInPx(info));
            if (info)
                tspan = tspan.Replace("{FONT_", "{INFO_FONT_").Replace("{TEXT_", "{INFO_TEXT_");

            var lineWidth = text.Length * 0.6 * GetTextFontSizeInPx(info);
            if (IsBold(info))
                lineWidth *= 1.1;
            if (lineWidth > maxWidth)
                maxWidth = lineWidth;

            return tspan;
        }

        /// <summary>
        /// Escapes markup characters so field values stay text inside the SVG; null becomes an
        /// empty string.
        /// </summary>
        protected string EncodeHTML(string str)
        {
            if (str == null)
                return "";
            return WebUtility.HtmlEncode(str);
        }

        protected string GetFontWeight(bool info = false)
        {
            if ((info && settings.InfoFontFamilyBold) || (!info && settings.StampFontBold))
                return "Bold";
            return String.Empty;
        }

        /// <summary>
        /// Strike-through wins when both it and underline are set.
        /// </summary>
        protected string GetTextDecoration(bool info = false)
        {
            if ((info && settings.InfoFontFamilyStrikeThrough) || (!info && settings.StampFontStrikeThrough))
                return "StrikeThrough";
            else if ((info && settings.InfoFontFamilyUnderlined) || (!info && settings.StampFontUnderlined))
                return "Underlined";
            return String.Empty;
        }

        protected string GetFontStyle(bool info = false)
        {
            if ((info && settings.InfoFontFamilyItalic) || (!info && settings.StampFontItalic))
                return "Italic";
            return String.Empty;
        }

        protected string GetFontFamily(bool info = false)
        {
            if (!info)
                return settings.StampFontFontName;
            else
                return settings.InfoFontFamilyFontName;
        }

        protected string GetFontSize(bool info = false)
        {
            return GetTextFontSizeInPx(info) + "px";
        }

        protected bool IsBold(bool info = false)
        {
            return "bold".Equals(GetFontWeight(info).ToLower());
        }

        /// <summary>
        /// Configured size times 20, which the template's 0.05 scale brings back to the configured
        /// size.
        /// </summary>
        protected double GetTextFontSizeInPx(bool info = false)
        {
            if (!info)
                return settings.StampFontFontSize * 20;
            else
                return settings.InfoFontFamilyFontSize * 20;
        }

        /// <summary>
        /// Line height is 1.35 times the font size: 200 gives 270.
        /// </summary>
        protected double GetLineHeight(double height)
        {
            return height + height * 0.35;
        }
    }
}
