// Stand-in for the SVG renderer's Android platform and image canvas (NGraphics): the canvas's image
// is an Android bitmap of the graphic's size times the scale.
using System;
using Android.Graphics;

namespace NGraphics
{
    public interface ICanvas
    {
    }

    public interface IImageCanvas : ICanvas
    {
        IImage GetImage();
    }

    public interface IImage
    {
    }

    public class BitmapImage : IImage
    {
        internal BitmapImage(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public Bitmap Bitmap { get; }
    }

    public class AndroidPlatform
    {
        public IImageCanvas CreateImageCanvas(Size size, double scale = 1.0, bool transparency = true)
        {
            int width = Math.Max(1, (int)Math.Ceiling(size.Width * scale));
            int height = Math.Max(1, (int)Math.Ceiling(size.Height * scale));
            return new BitmapCanvas(Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888));
        }

        class BitmapCanvas : IImageCanvas
        {
            readonly Bitmap bitmap;

            public BitmapCanvas(Bitmap bitmap)
            {
                this.bitmap = bitmap;
            }

            public IImage GetImage()
            {
                return new BitmapImage(bitmap);
            }
        }
    }
}
