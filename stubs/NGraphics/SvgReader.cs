// Stand-in for the SVG renderer's reader (NGraphics): reads only the size of the SVG document, from
// the root's width/height attributes or, where they are missing or relative, its viewBox.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace NGraphics
{
    public class SvgReader
    {
        readonly double pixelsPerInch;

        public SvgReader(TextReader reader, double pixelsPerInch = 160)
        {
            this.pixelsPerInch = pixelsPerInch;
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore };
            XElement root;
            using (var xml = XmlReader.Create(reader, settings))
            {
                root = XDocument.Load(xml).Root;
            }

            double[] viewBox = (((string)root.Attribute("viewBox")) ?? "")
                .Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0)
                .ToArray();

            double width = ReadLength((string)root.Attribute("width"));
            double height = ReadLength((string)root.Attribute("height"));
            if (width <= 0 && viewBox.Length == 4)
                width = viewBox[2];
            if (height <= 0 && viewBox.Length == 4)
                height = viewBox[3];

            Graphic = new Graphic(new Size(Math.Max(width, 0), Math.Max(height, 0)));
        }

        public Graphic Graphic { get; }

        /// <summary>
        /// A length in pixels: plain numbers and px as they are, absolute units through the pixels per
        /// inch; a percentage or anything unreadable gives 0.
        /// </summary>
        double ReadLength(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 0;
            text = text.Trim();
            string unit = new string(text.Reverse().TakeWhile(char.IsLetter).Reverse().ToArray());
            if (!double.TryParse(text.Substring(0, text.Length - unit.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                return 0;
            switch (unit.ToLowerInvariant())
            {
                case "":
                case "px":
                    return value;
                case "in":
                    return value * pixelsPerInch;
                case "cm":
                    return value * pixelsPerInch / 2.54;
                case "mm":
                    return value * pixelsPerInch / 25.4;
                case "pt":
                    return value * pixelsPerInch / 72;
                case "pc":
                    return value * pixelsPerInch / 6;
                default:
                    return 0;
            }
        }
    }
}
