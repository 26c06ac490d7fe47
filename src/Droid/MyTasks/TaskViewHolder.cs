/*
 * Finds the title, file-cabinet text, layout, icon, counter and two spacer views of one
 * list_workflow_task row once per inflated view. This lets TasksAdapter show or hide the cabinet
 * line and spacers and restyle the row on each bind.
 */
using System;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Mobile4.Droid.Localization;

namespace Mobile4.Droid.MyTasks
{
    public class TaskViewHolder : RecyclerView.ViewHolder
    {
        #region Constructors

        public TaskViewHolder(View itemView, Action<int> listener) : base(itemView)
        {
            Task = itemView.FindViewById<TextView>(Resource.Id.textView_title);
            FileCabinet = itemView.FindViewById<TextView>(Resource.Id.textView_fileCabinet);
            Layout = ItemView.FindViewById<View>(Resource.Id.layout);
            Icon = itemView.FindViewById<ImageView>(Resource.Id.icon);
            Counter = itemView.FindViewById<TextView>(Resource.Id.numberWorfkflow);
            MarginTop = itemView.FindViewById<View>(Resource.Id.marginTop);
            MarginBottom = itemView.FindViewById<View>(Resource.Id.marginBottom);
            // Sends AdapterPosition as it is at tap time, so the index matches the current data
            // even if rows moved since binding.
            itemView.Click += (sender, e) => listener(AdapterPosition);
        }

        #endregion

        #region Public Properties

        public TextView Task { get; private set; }

        public TextView FileCabinet { get; private set; }

        public View Layout { get; private set; }

        public ImageView Icon { get; private set; }

        public TextView Counter { get; private set; }

        public View MarginTop { get; private set; }

        public View MarginBottom { get; private set; }

        #endregion
    }
}
