/*
 * Base view holder for the account list rows, with a swipe flag that starts false and that the
 * touch callback checks before it lets a row move.
 */
using Android.Views;
using AndroidX.RecyclerView.Widget;

namespace Mobile4.Droid.Accounts
{
    public abstract class AbsItemViewHolder : RecyclerView.ViewHolder
    {
        public bool IsSwipeable { get; protected set; }

        protected static readonly float primary_text_alpha = 0.87f;
        protected static readonly float secondary_text_alpha = 0.54f;
        protected static readonly float disabled_text_alpha = 1.0f;

        protected AbsItemViewHolder(View itemView) : base(itemView)
        {
            IsSwipeable = false;
        }
    }
}
