/*
 * Shows a list of document trays as RecyclerView rows and reports row taps to subscribers of
 * ItemClick. The owner passes a list to Update, which stores it and triggers a full rebind. Each
 * row is then styled as enabled or disabled from the login and connection state, the Upload extra
 * on the current activity's intent, and the tray's cached documents. The holder reports taps back
 * through OnClick.
 */
using System;
using System.Collections.Generic;
using Android.Graphics;
using Android.Net;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using Mobile4.Connect;
using Mobile4.Droid.Accounts;
using Mobile4.Droid.ResultList;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.DocumentTrays
{
    public class DocumentTraysAdapter : RecyclerView.Adapter
    {
        public event EventHandler<int> ItemClick;
        /// <summary>
        /// Set only through Update, and held by reference rather than copied. While it is null,
        /// ItemCount reports 0.
        /// </summary>
        protected List<BasketListItem> items;

        public DocumentTraysAdapter()
        {
            
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            Android.Views.View view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.GenericListItem, parent, false);
            // The holder calls OnClick with the tapped position, and OnClick raises ItemClick with
            // this adapter as the sender.
            var holder = new DocumentTrayViewHolder(view, OnClick);
            return holder;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var viewHolder = holder as DocumentTrayViewHolder;
            viewHolder.FileCabinet.Text = (string)items[position].PrimaryText;
            viewHolder.Icon.SetImageResource(items[position].Icon);
            // A row is disabled only while connecting or logged out, and only if the activity was
            // opened with an Upload extra or the tray's cached documents are null or empty. The
            // early return stops the enabled styling below from overwriting the disabled look.
            if (BaseActivity.isConnecting || !Connector.Instance.IsLoggedIn)
            {
                if (BaseActivity.CurrentActivity.Intent.HasExtra("Upload") || items[position].FileCabinet.CachedDocuments == null || items[position].FileCabinet.CachedDocuments.Items.Count == 0)
                {
                    viewHolder.Layout.Clickable = false;
                    viewHolder.Layout.SetBackgroundResource(Resource.Color.pdBackgroundGreyIsDisabledUnderlay);
                    viewHolder.FileCabinet.SetTextColor(new Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.orange)));
                    viewHolder.FileCabinet.Alpha = (float)1;
                    viewHolder.Icon.SetImageResource(Resource.Drawable.basketblanc24dp);
                    return;
                }
            }
            // Recycled holders can still carry the disabled look from an earlier row, so each
            // enabled bind resets the text color, alpha, clickability, background and icon.
            viewHolder.FileCabinet.SetTextColor(Color.Black);
            viewHolder.FileCabinet.Alpha = (float)0.87;
            viewHolder.Layout.Clickable = true;
            viewHolder.Layout.SetBackgroundResource(Resource.Drawable.ripple_1E000000_enabled);
            viewHolder.Icon.SetImageResource(items[position].Icon);
        }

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

        public object GetListItem(int position)
        {
            // Returns null for an out-of-range position, so callers must check the cast result.
            if (position >= 0 && position < items.Count)
            {
                return items[position];
            }
            return null;
        }

        private void OnClick(int position)
        {
            if (ItemClick != null)
            {
                ItemClick(this, position);
            }
        }

        public void Update(List<BasketListItem> items)
        {
            this.items = items;
            NotifyDataSetChanged();
        }
    }
}
