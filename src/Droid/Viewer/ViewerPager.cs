/*
 * Extends ViewPager so swiping can be turned off through CanSwipe. When swiping is off, touch
 * events are neither intercepted nor handled, and pages change only through code such as
 * SetCurrentItem. Exceptions thrown by the base touch handling are swallowed and reported as not
 * handled.
 */
using Android.Content;
using Android.Util;
using Android.Views;
using AndroidX.ViewPager.Widget;

namespace Mobile4.Droid.Viewer
{
    public class ViewerPager : ViewPager
    {
        private bool canSwipe;

        public ViewerPager(Context context) : base(context)
        {
            Initialize();
        }

        public ViewerPager(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Initialize();
        }

        private void Initialize() 
        {
            canSwipe = true;
        }

        public bool CanSwipe
        {
            get { return canSwipe; }
            set { canSwipe = value; }
        }

        public override bool OnInterceptTouchEvent(MotionEvent ev)
        {
            try
            {
                // When swiping is disabled the event passes on to child views.
                return canSwipe ? base.OnInterceptTouchEvent(ev) : false;
            }
            catch
            {
                return false;
            }
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            try
            {
                return canSwipe ? base.OnTouchEvent(e) : false;
            }
            catch
            {
                return false;
            }
        }
    }
}
