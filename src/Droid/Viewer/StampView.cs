/*
 * Lets the user drag a stamp image within its parent view. Movement is kept inside the parent's
 * bounds, less a 4dp strip at the bottom. On release, the top-left position and the usable parent
 * size go to IStampReceiver.SetStampPagePosition. A null bitmap recycles the previous one, as in
 * PageView.
 */
using Android.Content;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

using Mobile4.Droid.Util;

namespace Mobile4.Droid.Viewer
{
	public class StampView : ImageView
	{
		private float dX;
		private float dY;
		private float maxX;
		private float maxY;
		/// <summary>
		/// Static, so it is computed once from BaseActivity.CurrentActivity when the type is first
		/// used; an activity must exist by then.
		/// </summary>
		private static int separatorHeight = (int)Util.Util.PxFromDp (BaseActivity.CurrentActivity, 4);
		private IStampReceiver stampReceiver;

		public StampView(Context context) : base (context)
		{
			Initialize();
		}

		public StampView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			Initialize();
		}

		public StampView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
			Initialize();
		}

		private void Initialize() {

		}

		public IStampReceiver StampReceiver{
			get { return stampReceiver; }
			set { stampReceiver = value; }
		}

		#region overrides
		public override bool OnTouchEvent(MotionEvent ev) {
			var action = ev.ActionMasked;
			switch (action) {
			case MotionEventActions.Down:
				// Stops ancestors from intercepting the following moves, so the drag is not taken
				// as a list scroll.
				Parent.RequestDisallowInterceptTouchEvent (true);

					dX = this.GetX() - ev.RawX;
					dY = this.GetY() - ev.RawY;
					// Limits are captured at touch-down from the parent's current size.
					maxX = (Parent as View).Width - this.Width;
					maxY = (Parent as View).Height - this.Height - separatorHeight;
				break;
			case MotionEventActions.Move:
				var newX = ev.RawX + dX;
				var newY = ev.RawY + dY;
				if (newX < 0)
					this.SetX (0);
				else if (newX > maxX)
					this.SetX (maxX);
				else
					this.SetX (newX);
				if (newY < 0)
					this.SetY (0);
				else if (newY > maxY)
                    this.SetY(maxY);
				else
					this.SetY (newY);
				break;
			case MotionEventActions.Up:
				// Allows ancestors to intercept again before the final position is reported.
				Parent.RequestDisallowInterceptTouchEvent (false);
				if (StampReceiver != null) {
						int width = (Parent as View).Width;
						int height = (Parent as View).Height - separatorHeight;
						// The position is relative to the parent, with the bottom separator
						// excluded from the height.
						StampReceiver.SetStampPagePosition ((int)this.GetX(), (int)this.GetY(), width, height);
				}
				break;
			default :
				return false;
			}
			return true;
		}

		public override void SetImageBitmap(Android.Graphics.Bitmap bm) {
			if (bm == null && Drawable != null && Drawable is BitmapDrawable) {
				var oldBitmap = ((BitmapDrawable)Drawable).Bitmap;
				if (oldBitmap != null)
					oldBitmap.Recycle ();
			}

			base.SetImageBitmap (bm);
		}
		#endregion
	}
}
