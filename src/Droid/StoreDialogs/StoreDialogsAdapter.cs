/*
 * RecyclerView adapter that binds DialogListItem rows into StoreDialogViewHolder views and
 * forwards row taps as ItemClick with the tapped position. Rows the user cannot open, because the
 * user is not logged in and the dialog has no fields, get the primary colours on white. All other
 * rows get black text at reduced alpha on the list selector background.
 */
using System;
using System.Collections.Generic;
using Android.Graphics;
using Android.Views;
using DebugInfoBackend;
using Mobile4.Connect;
using Mobile4.Droid.Accounts;
using Mobile4.Droid.Localization;
using Mobile4.PlatformWrappers;
using AndroidX.RecyclerView.Widget;

namespace Mobile4.Droid.StoreDialogs
{
    public class StoreDialogsAdapter : RecyclerView.Adapter
    {
        public event EventHandler<int> ItemClick;

        /// <summary>
        /// Holds the list passed to Update as is, not a copy; it stays null until the first Update.
        /// </summary>
        protected List<DialogListItem> items;

        public StoreDialogsAdapter() : base()
        {
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.View_StoreDialog, parent, false);
            var viewHolder = new StoreDialogViewHolder(itemView, OnClick);
            return viewHolder;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var dialogHolder = holder as StoreDialogViewHolder;

            dialogHolder.Dialog.Text = items[position].PrimaryText;
            dialogHolder.FileCabinet.Text = items[position].SecondaryText;
            dialogHolder.Icon.SetImageResource(items[position].Icon);
            // Holders are reused, so every view state is set on each bind rather than only when it
            // differs.
            dialogHolder.Intellix.Visibility = ViewStates.Gone;

            if (Connector.Instance.IsLoggedIn || items[position].Dialog.Fields.Count > 0)
            {
                dialogHolder.Dialog.SetTextColor(Color.Black);
                dialogHolder.Dialog.Alpha = 0.87f;
                dialogHolder.FileCabinet.SetTextColor(Color.Black);
                dialogHolder.FileCabinet.Alpha = 0.54f;
                dialogHolder.Layout.SetBackgroundResource(Resource.Drawable.Background_List_Selector);
            }
            else
            {
                dialogHolder.Dialog.SetTextColor(new Color(AndroidX.Core.Content.ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.PrimaryColor)));
                dialogHolder.Dialog.Alpha = 1.0f;
                dialogHolder.FileCabinet.SetTextColor(new Color(AndroidX.Core.Content.ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.PrimaryColorDark)));
                dialogHolder.FileCabinet.Alpha = 1.0f;
                dialogHolder.Layout.SetBackgroundColor(Color.White);
            }

            // The Intellix image shows only for a Store dialog that is its file cabinet's Intellix
            // dialog, matched by Id.
            if (items[position].Dialog.DialogType == ExtendedDialogTypes.Store && items[position].Dialog.FileCabinet != null && items[position].Dialog.FileCabinet.IntellixDialog != null && items[position].Dialog.Id == items[position].Dialog.FileCabinet.IntellixDialog.Id)
            {
                dialogHolder.Intellix.Visibility = ViewStates.Visible;
            }
            else
            {
                dialogHolder.Intellix.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Reports 0 before the first Update.
        /// </summary>
        public override int ItemCount
        {
            get
            {
                if (items == null)
                    return 0;
                else
                    return items.Count;
            }
        }

        /// <summary>
        /// Returns null for positions outside the list, such as -1 from a row that is not bound.
        /// </summary>
        public object GetListItem(int position)
        {
            var valid = position >= 0 && position < items.Count;
            if (valid)
                return items[position];
            return null;
        }

        private void OnClick(int position)
        {
            ItemClick?.Invoke(this, position);
        }

        /// <summary>
        /// Replaces the list and redraws every row; no per-item change notifications are sent.
        /// </summary>
        public void Update(List<DialogListItem> items)
        {
            this.items = items;
            NotifyDataSetChanged();
        }
    }
}
