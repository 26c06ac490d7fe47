/*
 * Decides which account list rows react to swipes and how a swipe is drawn. A holder that is an
 * AbsItemViewHolder with IsSwipeable set gets the base class's movement flags; every other holder
 * gets zero. While swiping, only the front card slides, and the background view on the side it
 * uncovers is shown. Other action states go to the base drawing. Long-press drag is turned off
 * once, in the constructor.
 */
using Android.Content;
using Android.Views;
using AndroidX.RecyclerView.Widget;
using XamarinItemTouchHelper;

namespace Mobile4.Droid.Accounts
{
    public class AccountItemTouchHelperCallback : SimpleItemTouchHelperCallback
    {
        public AccountItemTouchHelperCallback(IItemTouchHelperAdapter adapter) : base(adapter)
        {
            SetLongPressDragEnabled(false);
        }

        public override int GetMovementFlags(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder)
        {
            if (viewHolder is AbsItemViewHolder && (viewHolder as AbsItemViewHolder).IsSwipeable)
            {
                return base.GetMovementFlags(recyclerView, viewHolder);
            }
            // Zero flags allow no drag or swipe direction, so the row ignores the gesture.
            return 0;
        }

        public override void OnChildDraw(Android.Graphics.Canvas c, RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, float dX, float dY, int actionState, bool isCurrentlyActive)
        {
            if (viewHolder is AbsItemViewHolder && (viewHolder as AbsItemViewHolder).IsSwipeable)
            {
                if (actionState == ItemTouchHelper.ActionStateSwipe)
                {
                    // Only the card is translated, so background_left and background_right stay in
                    // place underneath and show through as it moves.
                    View viewFront = viewHolder.ItemView.FindViewById<View>(Resource.Id.background_card);
                    viewFront.TranslationX = dX;

                    View viewLeft = viewHolder.ItemView.FindViewById<View>(Resource.Id.background_left);
                    View viewRight = viewHolder.ItemView.FindViewById<View>(Resource.Id.background_right);

                    // For example, dX = -120 (moving left) shows background_left and hides
                    // background_right. dX = 0 counts as the right-hand case.
                    if (dX < 0)
                    {
                        viewLeft.Visibility = ViewStates.Visible;
                        viewRight.Visibility = ViewStates.Invisible;
                    }
                    else
                    {
                        viewLeft.Visibility = ViewStates.Invisible;
                        viewRight.Visibility = ViewStates.Visible;
                    }
                }
                else
                {
                    base.OnChildDraw(c, recyclerView, viewHolder, dX, dY, actionState, isCurrentlyActive);
                }
            }
        }
    }
}
