/*
 * Finds the title, secondary text, layout, icon, counter and counter container of one list_dialogs
 * row once per inflated view, so ListsAdapter can restyle them on each bind.
 */
using System;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace Mobile4.Droid.Lists
{
    public class ListsDialogViewHolder : RecyclerView.ViewHolder
    {
        #region Constructors

        public ListsDialogViewHolder(View itemView, Action<int> listener) : base(itemView)
        {
            Dialog = itemView.FindViewById<TextView>(Resource.Id.textview_title);
            FileCabinet = itemView.FindViewById<TextView>(Resource.Id.textview_secondary);
            Layout = ItemView.FindViewById<View>(Resource.Id.layout);
            Icon = itemView.FindViewById<ImageView>(Resource.Id.icon);
            Counter = itemView.FindViewById<TextView>(Resource.Id.number);
            CounterLayout = itemView.FindViewById<View>(Resource.Id.numberLayout);
            // Reports AdapterPosition at tap time rather than at bind time, so a row that moved
            // after a data change reports its current index.
            itemView.Click += (sender, e) => listener(AdapterPosition);
        }

        #endregion

        #region Public Properties

        public TextView Dialog { get; private set; }

        public TextView FileCabinet { get; private set; }

        public View Layout { get; private set; }

        public ImageView Icon { get; private set; }

        public TextView Counter { get; private set; }

        public View CounterLayout { get; private set; }
        #endregion
    }
}
