// Stands in for Android.Widget.ImageView and ImageButton: the image shown (a bitmap, a drawable or a
// drawable resource id), its scale type and matrix.
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    /// <summary>
    /// Records the image, scale type and resource id last set, and draws nothing. Unlike Android,
    /// SetImageResource loads no resource and makes a bare Drawable that holds only the id.
    /// </summary>
    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public ImageView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        public ImageView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public Drawable Drawable { get; private set; }

        public Matrix ImageMatrix { get; } = new Matrix();

        public ScaleType CurrentScaleType { get; private set; } = ScaleType.FitCenter;

        /// <summary>The drawable resource id last shown through SetImageResource, 0 otherwise.</summary>
        public int ImageResourceId { get; private set; }

        public virtual void SetImageBitmap(Bitmap bm)
        {
            ImageResourceId = 0;
            Drawable = bm == null ? null : new BitmapDrawable(Context?.Resources, bm);
        }

        public virtual void SetImageResource(int resId)
        {
            ImageResourceId = resId;
            Drawable = resId == 0 ? null : new Drawable { ResourceId = resId };
        }

        public virtual void SetImageDrawable(Drawable drawable)
        {
            ImageResourceId = drawable?.ResourceId ?? 0;
            Drawable = drawable;
        }

        public void SetScaleType(ScaleType scaleType)
        {
            CurrentScaleType = scaleType;
        }

        public sealed class ScaleType : Java.Lang.Object
        {
            private readonly string name;

            private ScaleType(string name)
            {
                this.name = name;
            }

            /// <summary>
            /// FitCenter is the only scale type here, while Android also has FitXY, CenterCrop and
            /// others.
            /// </summary>
            public static ScaleType FitCenter { get; } = new ScaleType("FIT_CENTER");

            public override string ToString() => name;
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context)
        {
        }

        public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public ImageButton(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        protected ImageButton(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }
    }
}
