// Stands in for Android.Graphics.Color: a 32-bit ARGB colour.
using System;
using System.Globalization;

namespace Android.Graphics
{
    public struct Color : IEquatable<Color>
    {
        private readonly int argb;

        public Color(int argb)
        {
            this.argb = argb;
        }

        public Color(int r, int g, int b, int a = 255)
        {
            argb = (a & 255) << 24 | (r & 255) << 16 | (g & 255) << 8 | (b & 255);
        }

        public byte A => (byte)(argb >> 24);
        public byte R => (byte)(argb >> 16);
        public byte G => (byte)(argb >> 8);
        public byte B => (byte)argb;

        public int ToArgb() => argb;

        public static Color Black => new Color(unchecked((int)0xFF000000));
        public static Color DarkGray => new Color(unchecked((int)0xFF444444));
        public static Color Red => new Color(unchecked((int)0xFFFF0000));
        public static Color Transparent => new Color(0);
        public static Color White => new Color(unchecked((int)0xFFFFFFFF));

        /// <summary>Parses "#RRGGBB" or "#AARRGGBB" (and the colour names Android knows).</summary>
        public static Color ParseColor(string colorString)
        {
            if (colorString != null && colorString.StartsWith("#"))
            {
                var hex = colorString.Substring(1);
                if ((hex.Length == 6 || hex.Length == 8) && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value))
                {
                    if (hex.Length == 6)
                    {
                        value |= 0xFF000000;
                    }
                    return new Color(unchecked((int)value));
                }
            }
            // Only these names are known here, whereas Android's parseColor also accepts others
            // such as cyan, magenta, yellow, lightgray, aqua, lime, navy and teal.
            switch (colorString?.ToLowerInvariant())
            {
                case "black": return Black;
                case "white": return White;
                case "red": return Red;
                case "green": return new Color(unchecked((int)0xFF00FF00));
                case "blue": return new Color(unchecked((int)0xFF0000FF));
                case "gray":
                case "grey": return new Color(unchecked((int)0xFF888888));
                case "darkgray":
                case "darkgrey": return DarkGray;
                case "transparent": return Transparent;
            }
            throw new Java.Lang.IllegalArgumentException("Unknown color");
        }

        public static implicit operator int(Color color) => color.argb;

        public bool Equals(Color other) => argb == other.argb;

        public override bool Equals(object obj) => obj is Color c && Equals(c);

        public override int GetHashCode() => argb;

        public static bool operator ==(Color a, Color b) => a.argb == b.argb;

        public static bool operator !=(Color a, Color b) => a.argb != b.argb;

        public override string ToString() => "#" + argb.ToString("X8");
    }
}
