/*
 * Provides bottom-sheet behaviour whose peek height depends on whether the sheet shows the menu or
 * a data list, and for a list, on which list the pager adapter shows. Heights arrive in dp and are
 * converted to pixels once, in the constructor, against the current activity. Switch toggles
 * between Menu and Data and reads pagerAdapter.DataToDisplay at that moment, so the adapter's data
 * kind must be set first. The touch and nested-scroll overrides do not call the base class, so its
 * drag handling does not run and only code changes the height.
 */
using AndroidX.CoordinatorLayout.Widget;
using Google.Android.Material.BottomSheet;
using Java.Lang;
using Mobile4.Droid.Util;

namespace Mobile4.Droid.Viewer
{
    internal class ViewerBottomSheetBehavior : BottomSheetBehavior
    {
        private int menuLayoutHeight;
        private int stampsLayoutHeight;
        private int decisionsLayoutHeight;
        private int dialogsLayoutHeight;
        private int shareLayoutHeight;
        /// <summary>
        /// Current mode; Switch flips it and the peek height follows.
        /// </summary>
        private BottomSheetType type;
        private ViewerBottomSheetAdapter pagerAdapter;

        public ViewerBottomSheetBehavior(int dpMenuHeight, int dpStampsHeight, int dpDecisionsHeight, int dpDialogsHeight, int dpShareHeight, BottomSheetType type, ViewerBottomSheetAdapter pagerAdapter)
        {
            this.type = type;
            // The int cast truncates, so a conversion result of 262.5 px becomes a peek height of
            // 262.
            menuLayoutHeight = (int)Util.Util.PxFromDp(BaseActivity.CurrentActivity, dpMenuHeight);
            stampsLayoutHeight = (int)Util.Util.PxFromDp(BaseActivity.CurrentActivity, dpStampsHeight);
            decisionsLayoutHeight = (int)Util.Util.PxFromDp(BaseActivity.CurrentActivity, dpDecisionsHeight);
            dialogsLayoutHeight = (int)Util.Util.PxFromDp(BaseActivity.CurrentActivity, dpDialogsHeight);
            shareLayoutHeight = (int)Util.Util.PxFromDp(BaseActivity.CurrentActivity, dpShareHeight);
            this.pagerAdapter = pagerAdapter;
            // Sets the initial peek height from the starting type and the adapter's current data
            // kind.
            SetPeekHeightFromTypeData();
        }

        public void Switch() 
        {
            type = type == BottomSheetType.Menu ? BottomSheetType.Data : BottomSheetType.Menu;
            SetPeekHeightFromTypeData();
        }

        internal BottomSheetType Type => type;

        private void SetPeekHeightFromTypeData() 
        {
            if (type == BottomSheetType.Menu) 
            {
                PeekHeight = menuLayoutHeight;
            } 
            else 
            {
                // In Data mode the height follows the adapter's current list kind; a kind not
                // listed here leaves PeekHeight unchanged.
                switch (pagerAdapter.DataToDisplay) 
                {
                    case BottomSheetData.Decisions: PeekHeight = decisionsLayoutHeight; break;
                    case BottomSheetData.Stamps: PeekHeight = stampsLayoutHeight; break;
                    case BottomSheetData.StoreDialogs: PeekHeight = dialogsLayoutHeight; break;
                    case BottomSheetData.Share: PeekHeight = shareLayoutHeight; break;
                }
            }
        }

        /// <summary>
        /// Returns false without calling the base class, so the sheet never takes touch events for
        /// dragging.
        /// </summary>
        public override bool OnInterceptTouchEvent(CoordinatorLayout parent, Object child, Android.Views.MotionEvent ev)
        {
            return false;
        }

        public override bool OnTouchEvent(CoordinatorLayout parent, Object child, Android.Views.MotionEvent ev)
        {
            return false;
        }

        /// <summary>
        /// Declines nested scrolling; the empty overrides below keep the base class from acting on
        /// scroll or fling events.
        /// </summary>
        public override bool OnStartNestedScroll(CoordinatorLayout coordinatorLayout, Object child, Android.Views.View directTargetChild, Android.Views.View target, int axes, int type)
        {
            return false;
        }

        public override void OnNestedPreScroll(CoordinatorLayout coordinatorLayout, Object child, Android.Views.View target, int dx, int dy, int[] consumed, int type)
        {

        }

        public override void OnStopNestedScroll(CoordinatorLayout coordinatorLayout, Object child, Android.Views.View target, int type)
        {

        }

        public override bool OnNestedPreFling(CoordinatorLayout coordinatorLayout, Object child, Android.Views.View target, float velocityX, float velocityY)
        {
            return false;
        }
    }
}
