/*
 * Wraps one list row: finds its entry text and two icons once, then reports every tap on the row
 * to the given listener by passing this holder itself.
 */
using System;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace Mobile4.Droid.DialogFields
{
    public class PopListItemViewHolder : RecyclerView.ViewHolder
    {
        public TextView Entry { get; private set; }

        public ImageView Selected { get; private set; }

        public ImageView Intellix { get; private set; }

        public PopListItemViewHolder(View itemView, Action<PopListItemViewHolder> listener) : base(itemView)
        {
            Entry = itemView.FindViewById<TextView>(Resource.Id.SelectListItemViewEntry);
            Selected = itemView.FindViewById<ImageView>(Resource.Id.SelectListItemViewSelected);
            Intellix = itemView.FindViewById<ImageView>(Resource.Id.SelectListItemViewIntellix);

            // Passing the holder rather than a position lets the listener read and toggle the
            // row's current text and icons.
            itemView.Click += (sender, e) =>
            {
                listener(this);
            };
        }
    }
}
