// Stands in for Android.Graphics.Drawables: Drawable (bounds, alpha, colour filter), BitmapDrawable,
// ColorDrawable.
using Android.Graphics;

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        /// <summary>The drawable resource id this was loaded from, 0 if none.</summary>
        public int ResourceId { get; set; }

        public int Alpha { get; set; } = 255;

        public virtual int IntrinsicWidth => -1;

        public virtual int IntrinsicHeight => -1;

        public ColorFilter ColorFilter { get; private set; }

        public void SetColorFilter(Color color, PorterDuff.Mode mode)
        {
            ColorFilter = new PorterDuffColorFilter(color, mode);
        }

        public void SetColorFilter(ColorFilter colorFilter)
        {
            ColorFilter = colorFilter;
        }
    }

    public class BitmapDrawable : Drawable
    {
        public BitmapDrawable(Android.Content.Res.Resources res, Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public Bitmap Bitmap { get; }

        /// <summary>
        /// This is the bitmap's raw width, with no scaling by the density of res as Android
        /// applies.
        /// </summary>
        public override int IntrinsicWidth => Bitmap?.Width ?? -1;

        public override int IntrinsicHeight => Bitmap?.Height ?? -1;
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color)
        {
            Color = color;
        }

        public Color Color { get; }
    }
}
