using System;
using Android.Content;
using Android.Util;
using Android.Views;
using AndroidX.RecyclerView.Widget;

namespace Mobile4.Droid.Viewer
{
    /// <summary>
    /// The viewer's page list of one section. Two fingers zoom it (between 1 and 4 times); the
    /// stamp receiver is the screen that takes taps on its pages.
    /// </summary>
    public class ZoomableRecyclerView : RecyclerView
    {
        private const float MaxScale = 4f;

        private readonly ScaleGestureDetector scaleDetector;
        private float scale = 1f;

        public ZoomableRecyclerView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            scaleDetector = new ScaleGestureDetector(context, new ScaleListener(this));
        }

        public IStampReceiver StampReceiver { get; set; }

        /// <summary>
        /// The size the page at this position has on screen, zoom included; empty while the page
        /// is not laid out.
        /// </summary>
        public Size GetPageSize(int position)
        {
            var page = FindViewHolderForAdapterPosition(position)?.ItemView;
            if (page == null)
            {
                return new Size(0, 0);
            }
            return new Size((int)(page.Width * scale), (int)(page.Height * scale));
        }

        public void ResetScale()
        {
            SetScale(1f, 0, 0);
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            scaleDetector.OnTouchEvent(e);
            return base.OnTouchEvent(e);
        }

        private void SetScale(float newScale, float focusX, float focusY)
        {
            scale = Math.Max(1f, Math.Min(newScale, MaxScale));
            PivotX = focusX;
            PivotY = focusY;
            ScaleX = scale;
            ScaleY = scale;
        }

        private class ScaleListener : ScaleGestureDetector.SimpleOnScaleGestureListener
        {
            private readonly ZoomableRecyclerView owner;

            public ScaleListener(ZoomableRecyclerView owner)
            {
                this.owner = owner;
            }

            public override bool OnScale(ScaleGestureDetector detector)
            {
                owner.SetScale(owner.scale * detector.ScaleFactor, detector.FocusX, detector.FocusY);
                return true;
            }
        }
    }
}
