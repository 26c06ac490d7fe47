// Stands in for the rest of Android.Graphics: Canvas (draws into a bitmap when it has one), Paint,
// Rect, Point, Matrix, PorterDuff modes and colour filters, SurfaceTexture, Typeface, image formats.
using System;

namespace Android.Graphics
{
    public class Canvas : Java.Lang.Object
    {
        public Canvas()
        {
        }

        public Canvas(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        /// <summary>The bitmap drawn into, or null for a canvas that only takes the calls.</summary>
        public Bitmap Bitmap { get; }

        /// <summary>
        /// Pixels are copied with no blending and the paint is ignored: any pixel with nonzero
        /// alpha overwrites the target and fully transparent ones are skipped, whereas Android
        /// alpha-composites each pixel through the paint.
        /// </summary>
        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint)
        {
            if (Bitmap == null || bitmap == null)
            {
                return;
            }
            for (int y = 0; y < bitmap.Height; y++)
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    int p = bitmap.GetPixel(x, y);
                    if ((p >> 24) != 0)
                    {
                        Bitmap.SetPixel((int)left + x, (int)top + y, p);
                    }
                }
            }
        }

        /// <summary>
        /// Always one pixel wide with no anti-aliasing: StrokeWidth and the paint style are
        /// ignored, unlike Android.
        /// </summary>
        public void DrawLine(float startX, float startY, float stopX, float stopY, Paint paint)
        {
            if (Bitmap == null)
            {
                return;
            }
            int steps = (int)Math.Max(Math.Abs(stopX - startX), Math.Abs(stopY - startY)) + 1;
            for (int i = 0; i <= steps; i++)
            {
                float x = startX + (stopX - startX) * i / steps;
                float y = startY + (stopY - startY) * i / steps;
                Bitmap.SetPixel((int)x, (int)y, paint?.Color ?? Color.Black);
            }
        }
    }

    public class Paint : Java.Lang.Object
    {
        public Color Color { get; set; } = Color.Black;

        public float StrokeWidth { get; set; }

        public float TextSize { get; set; } = 42f;

        public Style PaintStyle { get; private set; } = Style.Fill;

        public void SetStyle(Style style)
        {
            PaintStyle = style;
        }

        /// <summary>An estimate: the stand-in has no fonts, each character is about half the text size wide.</summary>
        public float MeasureText(string text, int start, int end)
        {
            return (end - start) * TextSize * 0.5f;
        }

        public sealed class Style : Java.Lang.Object
        {
            private Style()
            {
            }

            public static Style Fill { get; } = new Style();
            public static Style Stroke { get; } = new Style();
        }
    }

    public class Rect : Java.Lang.Object
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public Rect()
        {
        }

        public Rect(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Width() => Right - Left;

        public int Height() => Bottom - Top;

        public void Set(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }

    public class Point : Java.Lang.Object
    {
        public int X;
        public int Y;

        public Point()
        {
        }

        public Point(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>A 3 x 3 transform; the stand-in's images are shown untransformed (identity).</summary>
    public class Matrix : Java.Lang.Object
    {
        private readonly float[] values = { 1, 0, 0, 0, 1, 0, 0, 0, 1 };

        public void GetValues(float[] values)
        {
            Array.Copy(this.values, values, 9);
        }

        public void SetValues(float[] values)
        {
            Array.Copy(values, this.values, 9);
        }
    }

    public class PorterDuff : Java.Lang.Object
    {
        public sealed class Mode : Java.Lang.Object
        {
            private readonly string name;

            private Mode(string name)
            {
                this.name = name;
            }

            public static Mode Multiply { get; } = new Mode("MULTIPLY");
            public static Mode SrcIn { get; } = new Mode("SRC_IN");

            public override string ToString() => name;
        }
    }

    public class ColorFilter : Java.Lang.Object
    {
    }

    public class PorterDuffColorFilter : ColorFilter
    {
        public PorterDuffColorFilter(Color color, PorterDuff.Mode mode)
        {
            Color = color;
            Mode = mode;
        }

        public Color Color { get; }

        public PorterDuff.Mode Mode { get; }
    }

    public class SurfaceTexture : Java.Lang.Object
    {
        public SurfaceTexture(int texName)
        {
        }

        public int DefaultBufferWidth { get; private set; }

        public int DefaultBufferHeight { get; private set; }

        public void SetDefaultBufferSize(int width, int height)
        {
            DefaultBufferWidth = width;
            DefaultBufferHeight = height;
        }
    }

    public enum TypefaceStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldItalic = 3,
    }

    public class Typeface : Java.Lang.Object
    {
        private Typeface(TypefaceStyle style)
        {
            Style = style;
        }

        public TypefaceStyle Style { get; }

        public static Typeface Default { get; } = new Typeface(TypefaceStyle.Normal);

        public static Typeface DefaultFromStyle(TypefaceStyle style) => style == TypefaceStyle.Normal ? Default : new Typeface(style);
    }

    public enum ImageFormatType
    {
        Unknown = 0,
        Jpeg = 256,
        Yuv420888 = 35,
    }
}
