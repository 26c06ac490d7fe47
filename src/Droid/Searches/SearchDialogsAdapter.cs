/*
 * Binds a list of dialog items to a RecyclerView, one row per item with primary text, secondary
 * text and an icon. A row is greyed out and made unclickable when the app is connecting or not
 * logged in and the item's dialog has no fields. Otherwise the row gets normal styling. Taps on a
 * row's layout go from the view holder to the adapter's OnClick with the holder's current adapter
 * position, and the adapter raises them as ItemClick. Update must be called before rows appear,
 * because items starts null and ItemCount reports zero until then.
 */
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;

using Mobile4.Connect;
using Mobile4.Droid.Accounts;

using System;
using System.Collections.Generic;

namespace Mobile4.Droid.Searches
{
    public class SearchDialogsAdapter : RecyclerView.Adapter
    {
        /// <summary>
        /// Update stores the caller's list by reference. Later changes to that list are not shown
        /// until NotifyDataSetChanged runs again.
        /// </summary>
        protected List<DialogListItem> items;

        /// <summary>
        /// Carries the adapter position of the tapped row; subscribers turn it into an item with
        /// GetListItem.
        /// </summary>
        public event EventHandler<int> ItemClick;

        public SearchDialogsAdapter() : base()
        {
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.dialog, parent, false);
            // Passing OnClick lets every holder report taps through this adapter's single
            // ItemClick event.
            SearchDialogViewHolder holder = new SearchDialogViewHolder(view, OnClick);
            return holder;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            // The cast relies on every holder coming from OnCreateViewHolder; any other holder
            // type yields null and the next line throws.
            SearchDialogViewHolder vh = holder as SearchDialogViewHolder;
            (vh.Dialog as TextView).Text = items[position].PrimaryText;
            (vh.FileCabinet as TextView).Text = items[position].SecondaryText;

            // Holders are recycled, so both branches set every property (clickable, background,
            // both text colours and alphas, icon). Otherwise styling from a previously bound row
            // would carry over.
            if ((BaseActivity.isConnecting || !Connector.Instance.IsLoggedIn) && items[position].Dialog.DialogFields.Count == 0)
            {
                vh.Layout.Clickable = false;
                vh.Layout.SetBackgroundResource(Resource.Color.divider);
                vh.Dialog.SetTextColor(new Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.ws_grey)));
                vh.Dialog.Alpha = 1.0f;
                vh.FileCabinet.SetTextColor(new Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.ws_grey)));
                vh.FileCabinet.Alpha = 1.0f;
                vh.Icon.SetImageResource(Resource.Drawable.empty_dialog);
            }
            else
            {
                vh.Layout.Clickable = true;
                vh.Layout.SetBackgroundResource(Resource.Drawable.button_background);
                vh.Dialog.SetTextColor(Color.Black);
                // The alphas 0.87 and 0.54 give the two lines of black text different emphasis.
                vh.Dialog.Alpha = 0.87f;
                vh.FileCabinet.SetTextColor(Color.Black);
                vh.FileCabinet.Alpha = 0.54f;
                vh.Icon.SetImageResource(items[position].Icon);
            }
        }

        public override int ItemCount
        {
            // Returning zero while items is null lets the RecyclerView lay out before the first
            // Update.
            get { return items != null ? items.Count : 0; }
        }

        public object GetListItem(int position)
        {
            // Positions outside the list, such as -1 when a holder has no adapter position, return
            // null instead of throwing.
            bool valid = position >= 0 && position < items.Count;
            return valid ? items[position] : null;
        }

        private void OnClick(int position)
        {
            ItemClick?.Invoke(this, position);
        }

        public void Update(List<DialogListItem> items)
        {
            this.items = items;
            // Rebinds all visible rows, because the whole list may have changed.
            NotifyDataSetChanged();
        }
    }

    /// <summary>
    /// Looks up the row's child views once when the row is inflated, so binding does not search the
    /// view tree each time.
    /// </summary>
    public class SearchDialogViewHolder : RecyclerView.ViewHolder
    {
        public TextView Dialog { get; private set; }

        public TextView FileCabinet { get; private set; }

        public View Layout { get; private set; }

        public ImageView Icon { get; private set; }

        public SearchDialogViewHolder(View itemView, Action<int> listener) : base(itemView)
        {
            Dialog = itemView.FindViewById<TextView>(Resource.Id.dialog_text);
            FileCabinet = itemView.FindViewById<TextView>(Resource.Id.file_cabinet_text);
            Layout = ItemView.FindViewById<View>(Resource.Id.layout);
            Icon = itemView.FindViewById<ImageView>(Resource.Id.icon);

            // AdapterPosition is read when the tap happens, not when the holder is built. This way
            // the reported position follows the row after it is rebound to another item.
            Layout.Click += (sender, e) => listener(AdapterPosition);
        }
    }
}
