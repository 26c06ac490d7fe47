/*
 * A FrameLayout that measures its height under the same constraint as its width, so an exact width
 * spec gives a square box.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Widget;

namespace Mobile4.Droid.Generic
{
    public class SquareLayout : FrameLayout
    {
        public SquareLayout(Context context, Android.Util.IAttributeSet attrs)
            : base(context, attrs)
        {
            Initialize();
        }

        public SquareLayout(Context context, Android.Util.IAttributeSet attrs, int defStyle)
            : base(context, attrs, defStyle)
        {
            Initialize();
        }

        void Initialize()
        {

        }

        /// <summary>
        /// Passing the width spec in place of the height spec means the parent's height constraint
        /// is never seen by the base measurement.
        /// </summary>
        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            // define the height of the box to be equal with the width
            base.OnMeasure(widthMeasureSpec, widthMeasureSpec);
        }
    }
}
