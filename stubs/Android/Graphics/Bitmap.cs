// Stands in for Android.Graphics.Bitmap and BitmapFactory: a bitmap with real ARGB pixels, decoded
// from PNG/JPEG bytes (StbImageSharp) and written as PNG/JPEG (StbImageWriteSharp).
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace Android.Graphics
{
    public sealed class Bitmap : Java.Lang.Object
    {
        private readonly int[] pixels;

        private Bitmap(int width, int height, int[] pixels)
        {
            if (width <= 0 || height <= 0)
            {
                throw new Java.Lang.IllegalArgumentException("width and height must be > 0");
            }
            Width = width;
            Height = height;
            this.pixels = pixels ?? new int[width * height];
        }

        public int Width { get; }

        public int Height { get; }

        public bool IsRecycled { get; private set; }

        public sealed class Config : Java.Lang.Object
        {
            private Config()
            {
            }

            public static Config Argb8888 { get; } = new Config();
        }

        public sealed class CompressFormat : Java.Lang.Object
        {
            private readonly string name;

            private CompressFormat(string name)
            {
                this.name = name;
            }

            public static CompressFormat Png { get; } = new CompressFormat("PNG");
            public static CompressFormat Jpeg { get; } = new CompressFormat("JPEG");

            public override string ToString() => name;
        }

        public int GetPixel(int x, int y)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height)
            {
                throw new Java.Lang.IllegalArgumentException("x and y must be inside the bitmap");
            }
            return pixels[y * Width + x];
        }

        /// <summary>
        /// Coordinates outside the bitmap are silently ignored here, whereas Android's setPixel
        /// throws IllegalArgumentException, and also throws IllegalStateException on an immutable
        /// bitmap.
        /// </summary>
        public void SetPixel(int x, int y, int color)
        {
            if (x >= 0 && y >= 0 && x < Width && y < Height)
            {
                pixels[y * Width + x] = color;
            }
        }

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            return new Bitmap(width, height, null);
        }

        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height)
        {
            if (x < 0 || y < 0 || width <= 0 || height <= 0 || x + width > source.Width || y + height > source.Height)
            {
                throw new Java.Lang.IllegalArgumentException("the rectangle must lie inside the source bitmap");
            }
            var result = new int[width * height];
            for (int row = 0; row < height; row++)
            {
                Array.Copy(source.pixels, (y + row) * source.Width + x, result, row * width, width);
            }
            return new Bitmap(width, height, result);
        }

        /// <summary>
        /// The filter argument is ignored and scaling is always nearest-neighbour, whereas Android
        /// smooths the result with bilinear filtering when filter is true.
        /// </summary>
        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            var result = new int[dstWidth * dstHeight];
            for (int row = 0; row < dstHeight; row++)
            {
                int sy = (int)((long)row * src.Height / dstHeight);
                for (int col = 0; col < dstWidth; col++)
                {
                    int sx = (int)((long)col * src.Width / dstWidth);
                    result[row * dstWidth + col] = src.pixels[sy * src.Width + sx];
                }
            }
            return new Bitmap(dstWidth, dstHeight, result);
        }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            var rgba = new byte[pixels.Length * 4];
            for (int i = 0; i < pixels.Length; i++)
            {
                int p = pixels[i];
                rgba[i * 4] = (byte)(p >> 16);
                rgba[i * 4 + 1] = (byte)(p >> 8);
                rgba[i * 4 + 2] = (byte)p;
                rgba[i * 4 + 3] = (byte)(p >> 24);
            }
            var writer = new ImageWriter();
            if (format == CompressFormat.Jpeg)
            {
                writer.WriteJpg(rgba, Width, Height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream, quality);
            }
            else
            {
                writer.WritePng(rgba, Width, Height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            }
            return true;
        }

        /// <summary>
        /// Only the flag is set, so the pixels stay readable and writable here, whereas Android
        /// frees them and then throws IllegalStateException from GetPixel, SetPixel and Compress.
        /// </summary>
        public void Recycle()
        {
            IsRecycled = true;
        }

        /// <summary>Decodes PNG/JPEG bytes; null when they are not an image.</summary>
        internal static Bitmap Decode(byte[] data, int offset, int length, int sampleSize)
        {
            byte[] bytes = data;
            if (offset != 0 || length != data.Length)
            {
                bytes = new byte[length];
                Array.Copy(data, offset, bytes, 0, length);
            }
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(bytes, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return null;
            }
            var argb = new int[image.Width * image.Height];
            for (int i = 0; i < argb.Length; i++)
            {
                argb[i] = image.Data[i * 4 + 3] << 24 | image.Data[i * 4] << 16 | image.Data[i * 4 + 1] << 8 | image.Data[i * 4 + 2];
            }
            var bitmap = new Bitmap(image.Width, image.Height, argb);
            // Any sample size above 1 divides the size exactly (3 turns 300 px into 100 px),
            // whereas Android rounds the sample size down to a power of two (3 acts as 2, giving
            // 150 px).
            if (sampleSize > 1)
            {
                bitmap = CreateScaledBitmap(bitmap, Math.Max(1, image.Width / sampleSize), Math.Max(1, image.Height / sampleSize), false);
            }
            return bitmap;
        }

        internal static bool ReadSize(byte[] data, int offset, int length, out int width, out int height)
        {
            width = height = 0;
            try
            {
                var info = ImageInfo.FromStream(new MemoryStream(data, offset, length));
                if (info == null)
                {
                    return false;
                }
                width = info.Value.Width;
                height = info.Value.Height;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class BitmapFactory : Java.Lang.Object
    {
        public class Options : Java.Lang.Object
        {
            public bool InJustDecodeBounds;
            public int InSampleSize;
            public int OutHeight;
            public int OutWidth;
        }

        /// <summary>
        /// Decodes the app's PNG/JPEG of a drawable or mipmap resource id (embedded as Resources/&lt;kind&gt;/&lt;name&gt;.png);
        /// for a resource that is no such image (XML drawables, missing files) a plain 96 x 96 bitmap.
        /// </summary>
        public static Bitmap DecodeResource(Android.Content.Res.Resources res, int id)
        {
            foreach (var kind in new[] { "drawable", "mipmap" })
            {
                string name = Android.Content.Res.AppResources.NameOf(kind, id);
                if (name == null)
                {
                    continue;
                }
                foreach (var ext in new[] { ".png", ".jpg" })
                {
                    using (var stream = Android.Content.Res.AppResources.OpenAsset("Resources/" + kind + "/" + name + ext))
                    {
                        if (stream != null)
                        {
                            var bitmap = DecodeStream(stream);
                            if (bitmap != null)
                            {
                                return bitmap;
                            }
                        }
                    }
                }
            }
            // Android's decodeResource returns null when the resource can't be decoded as an
            // image; this stub returns a blank 96 x 96 bitmap instead.
            return Bitmap.CreateBitmap(96, 96, Bitmap.Config.Argb8888);
        }

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            return Bitmap.Decode(data, offset, length, 1);
        }

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts)
        {
            if (opts != null && opts.InJustDecodeBounds)
            {
                if (Bitmap.ReadSize(data, offset, length, out int w, out int h))
                {
                    opts.OutWidth = w;
                    opts.OutHeight = h;
                }
                else
                {
                    opts.OutWidth = opts.OutHeight = -1;
                }
                return null;
            }
            var bitmap = Bitmap.Decode(data, offset, length, opts?.InSampleSize ?? 1);
            if (opts != null && bitmap != null)
            {
                opts.OutWidth = bitmap.Width;
                opts.OutHeight = bitmap.Height;
            }
            return bitmap;
        }

        public static Bitmap DecodeStream(Stream stream)
        {
            var memory = new MemoryStream();
            stream.CopyTo(memory);
            var bytes = memory.ToArray();
            return Bitmap.Decode(bytes, 0, bytes.Length, 1);
        }

        public static Bitmap DecodeFile(string pathName)
        {
            if (!System.IO.File.Exists(pathName))
            {
                return null;
            }
            var bytes = System.IO.File.ReadAllBytes(pathName);
            return Bitmap.Decode(bytes, 0, bytes.Length, 1);
        }
    }
}
