// Part of the in-process replacement of the document server: the bytes it hands out - small page
// images (PNG, made here; stamps placed on a page show on its images), stamp SVGs, and document
// files (the original, a zip of the sections, or a PDF).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using DocuWare.Platform.ServerClient;

namespace DocumentServer
{
    internal static class Images
    {
        public const int PageWidth = 120;
        public const int PageHeight = 170;
        public const int Dpi = 20;

        /// <summary>A page image: white paper, grey text lines, a coloured band per document and a box per placed stamp.</summary>
        public static byte[] Page(DocData doc, SectionData section, int pageNum, bool thumbnail)
        {
            // A page image here depends only on the document id, the page number and the marks
            // placed on that section. Uploaded bytes are never rendered, so a page in this stub
            // always looks the same, whereas the real document server sends a picture of the
            // stored page itself.
            int width = thumbnail ? PageWidth / 2 : PageWidth;
            int height = thumbnail ? PageHeight / 2 : PageHeight;
            byte[] rgb = new byte[width * height * 3];
            Fill(rgb, width, 0, 0, width, height, 255, 255, 255);
            int hue = (doc.Id * 53 + pageNum * 17) % 200;
            Fill(rgb, width, 0, 0, width, height / 10, (byte)(40 + hue), 90, (byte)(230 - hue));
            for (int line = height / 6; line < height - 4; line += Math.Max(3, height / 20))
            {
                Fill(rgb, width, width / 10, line, width * 8 / 10, 1, 170, 170, 170);
            }
            if (section != null && section.Marks.TryGetValue(pageNum, out List<PageMark> marks))
            {
                foreach (PageMark mark in marks)
                {
                    (byte r, byte g, byte b) = ParseColor(mark.Color);
                    int x = (int)(mark.X / 1440.0 * Dpi * width / PageWidth);
                    int y = (int)(mark.Y / 1440.0 * Dpi * height / PageHeight);
                    Fill(rgb, width, x, y, width / 3, height / 12, r, g, b);
                }
            }
            return Png(width, height, rgb);
        }

        private static void Fill(byte[] rgb, int width, int x0, int y0, int w, int h, byte r, byte g, byte b)
        {
            int height = rgb.Length / 3 / width;
            for (int y = Math.Max(0, y0); y < Math.Min(height, y0 + h); y++)
            {
                for (int x = Math.Max(0, x0); x < Math.Min(width, x0 + w); x++)
                {
                    int i = (y * width + x) * 3;
                    rgb[i] = r;
                    rgb[i + 1] = g;
                    rgb[i + 2] = b;
                }
            }
        }

        private static (byte, byte, byte) ParseColor(string color)
        {
            if (!string.IsNullOrEmpty(color) && color.StartsWith("#", StringComparison.Ordinal) && color.Length == 7
                && int.TryParse(color.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int value))
            {
                return ((byte)(value >> 16), (byte)(value >> 8), (byte)value);
            }
            switch ((color ?? "").ToLowerInvariant())
            {
                case "red": return (220, 0, 0);
                case "green": return (0, 150, 0);
                default: return (0, 0, 220);
            }
        }

        /// <summary>Encodes an RGB image as PNG (8-bit truecolour, one zlib stream).</summary>
        public static byte[] Png(int width, int height, byte[] rgb)
        {
            using (MemoryStream raw = new MemoryStream())
            {
                for (int y = 0; y < height; y++)
                {
                    raw.WriteByte(0);
                    raw.Write(rgb, y * width * 3, width * 3);
                }
                byte[] compressed;
                using (MemoryStream z = new MemoryStream())
                {
                    using (ZLibStream zlib = new ZLibStream(z, CompressionLevel.Optimal, true))
                    {
                        raw.Position = 0;
                        raw.CopyTo(zlib);
                    }
                    compressed = z.ToArray();
                }
                using (MemoryStream png = new MemoryStream())
                {
                    png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                    byte[] header = new byte[13];
                    WriteInt(header, 0, width);
                    WriteInt(header, 4, height);
                    header[8] = 8;
                    header[9] = 2;
                    Chunk(png, "IHDR", header);
                    Chunk(png, "IDAT", compressed);
                    Chunk(png, "IEND", new byte[0]);
                    return png.ToArray();
                }
            }
        }

        private static void WriteInt(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        private static void Chunk(Stream stream, string type, byte[] data)
        {
            byte[] length = new byte[4];
            WriteInt(length, 0, data.Length);
            stream.Write(length, 0, 4);
            byte[] typeBytes = Encoding.ASCII.GetBytes(type);
            stream.Write(typeBytes, 0, 4);
            stream.Write(data, 0, data.Length);
            uint crc = Crc(Crc(0xffffffffu, typeBytes), data) ^ 0xffffffffu;
            byte[] crcBytes = new byte[4];
            WriteInt(crcBytes, 0, (int)crc);
            stream.Write(crcBytes, 0, 4);
        }

        private static uint Crc(uint crc, byte[] data)
        {
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? 0xedb88320u ^ (crc >> 1) : crc >> 1;
                }
            }
            return crc;
        }

        /// <summary>The stamp as SVG; form field names appear as text placeholders, filled in when values are given.</summary>
        public static string StampSvg(StampData stamp, List<FormFieldValue> values)
        {
            StringBuilder svg = new StringBuilder();
            int height = 40 + 18 * stamp.FormFields.Count;
            svg.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"200\" height=\"").Append(height).Append("\" viewBox=\"0 0 200 ").Append(height).Append("\">");
            svg.Append("<rect x=\"1\" y=\"1\" width=\"198\" height=\"").Append(height - 2).Append("\" fill=\"none\" stroke=\"").Append(WebUtility.HtmlEncode(stamp.Color)).Append("\" stroke-width=\"2\"/>");
            svg.Append("<text x=\"10\" y=\"22\" fill=\"").Append(WebUtility.HtmlEncode(stamp.Color)).Append("\">").Append(WebUtility.HtmlEncode(stamp.DisplayName ?? stamp.Name)).Append("</text>");
            int y = 40;
            foreach (StampFieldData field in stamp.FormFields)
            {
                FormFieldValue value = values?.FirstOrDefault(v => v.Name == field.Name);
                string text = value?.Value ?? field.Name;
                svg.Append("<text x=\"10\" y=\"").Append(y).Append("\" fill=\"").Append(WebUtility.HtmlEncode(stamp.Color)).Append("\"><tspan>").Append(WebUtility.HtmlEncode(text)).Append("</tspan></text>");
                y += 18;
            }
            svg.Append("</svg>");
            return svg.ToString();
        }
    }

    internal static class Files
    {
        /// <summary>The original file: the uploaded bytes, else a file made for the extension; a zip when there are several sections.</summary>
        public static byte[] Original(CabinetData cabinet, DocData doc)
        {
            string extension = doc.Values.TryGetValue("DWEXTENSION", out object ext) ? ext as string ?? ".pdf" : ".pdf";
            if (doc.Sections.Count > 1)
            {
                using (MemoryStream zip = new MemoryStream())
                {
                    using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                    {
                        for (int i = 0; i < doc.Sections.Count; i++)
                        {
                            SectionData section = doc.Sections[i];
                            string name = section.ContentName ?? (doc.Title + "_" + (i + 1) + extension);
                            using (Stream entry = archive.CreateEntry(name, CompressionLevel.NoCompression).Open())
                            {
                                byte[] bytes = SectionFile(doc, section, extension);
                                entry.Write(bytes, 0, bytes.Length);
                            }
                        }
                    }
                    return zip.ToArray();
                }
            }
            return SectionFile(doc, doc.Sections.FirstOrDefault(), extension);
        }

        private static byte[] SectionFile(DocData doc, SectionData section, string extension)
        {
            // When a section has no uploaded bytes, this stub makes up a file for the extension.
            // The file is built from the title, the section text and the page count, whereas the
            // real document server hands back the file it stores.
            if (section?.Content != null)
            {
                return section.Content;
            }
            switch (extension.ToLowerInvariant())
            {
                case ".png":
                    return Images.Page(doc, section, 0, false);
                case ".txt":
                    return Encoding.UTF8.GetBytes(section?.Text ?? doc.Title ?? "");
                default:
                    return MakePdf(doc, section == null ? 1 : section.Pages, section?.Text);
            }
        }

        public static byte[] Pdf(CabinetData cabinet, DocData doc, bool keepAnnotations)
        {
            // The PDF holds only the section texts, plus the texts of the placed marks when
            // keepAnnotations is set, written as one line per page. Uploaded bytes are never
            // converted, so their content does not appear in it, unlike the real document server,
            // which converts the document itself.
            int pages = Math.Max(1, doc.Sections.Sum(s => s.Pages));
            string text = string.Join(" ", doc.Sections.Select(s => s.Text).Where(t => !string.IsNullOrEmpty(t)));
            if (keepAnnotations)
            {
                IEnumerable<string> marks = doc.Sections.SelectMany(s => s.Marks.Values.SelectMany(m => m)).Select(m => m.Text);
                text = string.Join(" ", new[] { text }.Concat(marks));
            }
            return MakePdf(doc, pages, text);
        }

        /// <summary>A minimal valid PDF with one line of text per page.</summary>
        private static byte[] MakePdf(DocData doc, int pages, string text)
        {
            string line = ((doc.Title ?? "Document " + doc.Id) + " " + (text ?? "")).Trim().Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            List<string> objects = new List<string>();
            objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
            string kids = string.Join(" ", Enumerable.Range(0, pages).Select(i => (4 + i * 2) + " 0 R"));
            objects.Add("<< /Type /Pages /Kids [" + kids + "] /Count " + pages + " >>");
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
            for (int i = 0; i < pages; i++)
            {
                string content = "BT /F1 12 Tf 72 770 Td (" + line + " - " + (i + 1) + ") Tj ET";
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + i * 2) + " 0 R >>");
                objects.Add("<< /Length " + Encoding.ASCII.GetByteCount(content) + " >>\nstream\n" + content + "\nendstream");
            }
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString()));
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = Encoding.ASCII.GetByteCount(pdf.ToString());
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
            {
                pdf.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            }
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
