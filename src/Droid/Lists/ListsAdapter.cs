/*
 * Binds a list of DialogListItem entries to list_dialogs rows, showing each dialog's primary and
 * secondary text and its ListsCount as a counter. The owner fills the adapter through Update and
 * listens to ItemClick. Each view holder reports taps through OnClick, and the owner maps the
 * position back to an item with GetListItem. Row styling reads shared connection state from
 * BaseActivity and Connector, so a row changes only when it is rebound.
 */
using System;
using System.Collections.Generic;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using Mobile4.Connect;
using Mobile4.Droid.Accounts;
using Mobile4.Droid.Localization;

namespace Mobile4.Droid.Lists
{
    public class ListsAdapter : RecyclerView.Adapter
    {
        #region Protected Fields

        /// <summary>
        /// Set only by Update, which keeps the caller's list instance; null until then, which
        /// ItemCount treats as empty.
        /// </summary>
        protected List<DialogListItem> items;

        #endregion

        #region Public Events

        public event EventHandler<int> ItemClick;

        #endregion

        #region Constructors

        public ListsAdapter()
        {
        }

        #endregion

        #region Public Methods

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.list_dialogs, parent, false);
            ListsDialogViewHolder viewHolder = new ListsDialogViewHolder(itemView, OnClick);
            return viewHolder;
        }

        /// <summary>
        /// Holders are recycled, so each bind sets every styling property: both branches set
        /// clickability, background, text colors and icon. The counter is made visible first so the
        /// negative-count case below can hide it again.
        /// </summary>
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            ListsDialogViewHolder viewHolder = holder as ListsDialogViewHolder;
            viewHolder.Dialog.Text = items[position].PrimaryText;
            viewHolder.FileCabinet.Text = items[position].SecondaryText;
            viewHolder.Counter.Text = items[position].Dialog.ListsCount.ToString();
            viewHolder.CounterLayout.Visibility = ViewStates.Visible;

            bool isDisabled = false;
            // A row is disabled only while offline or connecting, and only if the dialog has no
            // lists or no cached documents. For example, ListsCount 0 while logged out gives a
            // grey, unclickable row whose counter still reads 0.
            if (BaseActivity.isConnecting || !Connector.Instance.IsLoggedIn)
            {
                if (items[position].Dialog.ListsCount == 0 || items[position].Dialog.CachedDocuments == null) //if the dialog has not any document or doesnt have documents now we need to disable the click
                {
                    // There are no lists in the dialog, make the list item disabled
                    isDisabled = true;
                    viewHolder.Layout.Clickable = false;
                    viewHolder.Layout.SetBackgroundResource(Resource.Drawable.abc_list_selector_disabled_holo_light);
                    viewHolder.Dialog.SetTextColor(new Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.primary_dark_material_light)));
                    viewHolder.Dialog.Alpha = 1f;
                    viewHolder.FileCabinet.SetTextColor(new Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.primary_dark_material_light)));
                    viewHolder.FileCabinet.Alpha = 1f;
                    viewHolder.Icon.SetImageResource(Resource.Drawable.icon_view_disabled);
                }
            }

            if (!isDisabled)
            {
                viewHolder.Dialog.SetTextColor(Color.Black);
                viewHolder.Dialog.Alpha = 0.87f;
                viewHolder.FileCabinet.SetTextColor(Color.Black);
                viewHolder.FileCabinet.Alpha = 0.54f;
                viewHolder.Layout.Clickable = true;
                viewHolder.Layout.SetBackgroundResource(Resource.Drawable.list_item_selector);
                viewHolder.Icon.SetImageResource(items[position].Icon);
            }

            // Runs after either branch, so a negative ListsCount hides the counter and replaces
            // the text colors with the accent color, even on a disabled row. The icon and
            // clickability from the earlier branch stay.
            if (items[position].Dialog.ListsCount < 0)
            {
                viewHolder.CounterLayout.Visibility = ViewStates.Invisible;
                viewHolder.Dialog.SetTextColor(new Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.main_accent)));
                viewHolder.Dialog.Alpha = 1f;
                viewHolder.FileCabinet.SetTextColor(new Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.main_accent)));
                viewHolder.FileCabinet.Alpha = 1f;
            }
        }

        #endregion

        #region Public Properties

        public override int ItemCount
        {
            get
            {
                if (items == null)
                {
                    return 0;
                }
                return items.Count;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// An out-of-range position, such as -1, yields null, which callers filter out with a type
        /// pattern.
        /// </summary>
        public object GetListItem(int position)
        {
            // Check whether the index is out of range
            bool isPositionValid = position >= 0 && position < items.Count;
            if (isPositionValid)
            {
                return items[position];
            }

            // Return null as invalid index
            return null;
        }

        #endregion

        #region Private Methods

        private void OnClick(int position)
        {
            ItemClick?.Invoke(this, position);
        }

        /// <summary>
        /// Keeps the given list itself, not a copy, and NotifyDataSetChanged rebinds every visible
        /// row.
        /// </summary>
        public void Update(List<DialogListItem> items)
        {
            this.items = items;
            NotifyDataSetChanged();
        }

        #endregion
    }
}
