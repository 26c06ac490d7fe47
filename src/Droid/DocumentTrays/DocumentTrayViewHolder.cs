/*
 * Holds one tray row's label, layout and icon views and passes taps on the row layout to a
 * callback as the row's position.
 */
using System;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace Mobile4.Droid.DocumentTrays
{
    public class DocumentTrayViewHolder : RecyclerView.ViewHolder
    {
        public TextView FileCabinet { get; private set; }
        public View Layout { get; private set; }

        public ImageView Icon { get; private set; }

        public DocumentTrayViewHolder(View itemView, Action<int> listener) : base(itemView)
        {
            FileCabinet = itemView.FindViewById<TextView>(Resource.Id.documentTrayFileCabinet);
            Layout = ItemView.FindViewById<View>(Resource.Id.documentTrayRowLayout);
            Icon = itemView.FindViewById<ImageView>(Resource.Id.documentTrayIcon);

            // AdapterPosition is read at tap time, so a recycled holder reports its current row;
            // it can be -1 while the adapter is updating.
            Layout.Click += (sender, e) => listener(AdapterPosition);
        }
    }
}
