/*
 * Row holder for the store dialog list: it looks up the row's text, icon, Intellix image and
 * layout views once, and reports clicks to the adapter's listener.
 */
using System;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace Mobile4.Droid.StoreDialogs
{
    public class StoreDialogViewHolder : RecyclerView.ViewHolder
    {
        public TextView Dialog { get; private set; }
        public TextView FileCabinet { get; private set; }
        public ImageView Icon { get; private set; }
        public ImageView Intellix { get; private set; }
        public View Layout { get; private set; }

        public StoreDialogViewHolder(View itemView, Action<int> listener) : base(itemView)
        {
            Dialog = itemView.FindViewById<TextView>(Resource.Id.dialogTv);
            FileCabinet = itemView.FindViewById<TextView>(Resource.Id.fileCabTv);
            Icon = itemView.FindViewById<ImageView>(Resource.Id.iconIv);
            Intellix = itemView.FindViewById<ImageView>(Resource.Id.intellixIv);
            Layout = itemView.FindViewById<View>(Resource.Id.layout);
            // AdapterPosition is read at click time, so it reflects the current binding; it can be
            // -1 when the row is not bound, which GetListItem turns into null.
            itemView.Click += (sender, e) => listener(base.AdapterPosition);
        }
    }
}
