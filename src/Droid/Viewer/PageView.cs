/*
 * Shows one document page as an ImageView at full screen width, with height equal to width times
 * AspectRatio. A GestureDetector passes confirmed single taps, with the page Position, tap point
 * and view size, to IStampReceiver. Touches are consumed only while the receiver has a
 * StampBitmap. Setting a null bitmap recycles the one previously shown.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;
using Android.Widget;

using Mobile4.Droid.Util;

namespace Mobile4.Droid.Viewer
{ 
	public class PageView : ImageView
	{
		private int position;
		private float aspectRatio;
		private GestureDetector singleTapDetector;
		private IStampReceiver stampReceiver;

		public PageView(Context context) : base(context){
			Initialize ();
		}

		public PageView(Context context, IAttributeSet attrs) : base(context, attrs) {
			Initialize ();
		}

		public PageView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) {
			Initialize ();
		}

		private void Initialize() {
			singleTapDetector = new GestureDetector (Context, new SingleTapListener (this));
		}

		#region properties

		public int Position {
			get { return position; }
			set { position = value; }
		}

		public float AspectRatio {
			get { return aspectRatio; }
			set {
                aspectRatio = value;
            }
		}

		public IStampReceiver StampReceiver {
			get { return stampReceiver; }
			set { stampReceiver = value; }
		}

        #endregion

        #region overrides
        /// <summary>
        /// Width is the screen width, not the measure spec; 1080 with ratio 1.5 gives 1620. If the
        /// ratio is 0 or less, the base measurement stands.
        /// </summary>
        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec) {
            base.OnMeasure(widthMeasureSpec, heightMeasureSpec);

            int viewWidth = (int)Util.Util.GetScreenWidth(Context);
			if (aspectRatio > 0) {
				int viewHeight = (int)(viewWidth * aspectRatio);
				SetMeasuredDimension (viewWidth, viewHeight);
            } else {
                base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
            }
		}

		public override bool OnTouchEvent(MotionEvent e) {
			base.OnTouchEvent (e);
            
			singleTapDetector.OnTouchEvent (e);
			// Assumes StampReceiver is set; events count as handled only while a stamp bitmap is
			// present.
			return stampReceiver.StampBitmap != null;
		}

		public override void SetImageBitmap(Bitmap bm) {
			// Only a null argument recycles the bitmap shown now, so the caller must not reuse it;
			// a non-null replacement leaves the old one alone.
			if (bm == null && Drawable != null && Drawable is BitmapDrawable) {
				var oldBitmap = ((BitmapDrawable)Drawable).Bitmap;
				if (oldBitmap != null)
					oldBitmap.Recycle ();
			}

			base.SetImageBitmap (bm);
		}

		#endregion


		private class SingleTapListener : GestureDetector.SimpleOnGestureListener {
			private PageView pageView;

			public SingleTapListener(PageView pageView) {
				this.pageView = pageView;
			}

			public override bool OnSingleTapConfirmed(MotionEvent e) {
				if (pageView.StampReceiver != null) {
					// Tap coordinates are in this view's pixels, sent with its width and height so
					// the receiver can scale them to the page.
					pageView.StampReceiver.OnPageSingleTap (pageView.Position, (int)e.GetX (), (int)e.GetY (), pageView.Width, pageView.Height);
				}
				return base.OnSingleTapConfirmed (e);
			}
		}
	}
}
