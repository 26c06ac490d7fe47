/*
 * Drives the list of sort options. Items are pairs of a field key and a display label, and the
 * constructor appends a reset entry with a null key. Binding shows a direction arrow only on the
 * row whose key equals `SelectedSortField`. A row click raises `ItemClick` with that row's key and
 * a direction read from the arrow's visibility and rotation.
 */
using Android.Animation;
using Android.App;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using DocuWare.Platform.ServerClient;
using Mobile4.Droid.Localization;
using Org.Json;
using System;
using System.Collections.Generic;

namespace Mobile4.Droid.ResultList
{
    /// <summary>
    /// A null `Field` means the reset entry was chosen.
    /// </summary>
    public class SortEventArgs : EventArgs
    {
        public string Field { get; set; }
        public SortDirection Direction { get; set; }
    }

    public class SortListAdapter : RecyclerView.Adapter
    {
        private List<Tuple<string, string>> items;

        public event EventHandler<SortEventArgs> ItemClick;

        public SortListAdapter(List<Tuple<string, string>> items)
        {
            // The list is kept by reference, so the reset entry is also added to the list passed
            // in.
            this.items = items;
            this.items?.Add(Tuple.Create<string, string>(null, StringResources.reset_sorting));
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(Android.Views.ViewGroup parent, int viewType)
        {
            View view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.findmodule_entry_sortby, parent, false);
            SortListItemViewHolder vh = new SortListItemViewHolder(view, OnClick);
            return vh;
        }

        public string SelectedSortField { get; set; }
        public int SelectedSortDirection { get; set; }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            SortListItemViewHolder typedHolder = holder as SortListItemViewHolder;
            typedHolder.Entry.Text = this.items[position].Item2;

            // A null selection never matches, so the reset row never shows an arrow.
            if ((this.SelectedSortField != null) && (this.SelectedSortField == this.items[position].Item1))
            {
                typedHolder.Direction.Visibility = ViewStates.Visible;
                typedHolder.Direction.SetImageResource(Resource.Drawable.findmodule_arrow);
                if (this.SelectedSortDirection == 1)
                {
                    // Direction 1 turns the arrow by -180 degrees; duration 0 applies the rotation
                    // without visible animation.
                    typedHolder.Direction.Animate().Rotation(-180f).SetDuration(0);
                }
                else
                {
                    typedHolder.Direction.Animate().Rotation(0).SetDuration(0);
                }
            }
            else
            {
                typedHolder.Direction.Visibility = ViewStates.Gone;
            }

            // Only the reset row (null key) shows its separator; other rows keep the space but
            // hide it.
            typedHolder.Separator.Visibility = items[position].Item1 == null ? ViewStates.Visible : ViewStates.Invisible;
        }

        public override int ItemCount => this.items.Count;

        void OnClick(SortListItemViewHolder vh, int position)
        {
            // Ascending only when the arrow is visible and unrotated. A rotated arrow or a row
            // without an arrow gives descending.
            var direction = (vh.Direction.Visibility == ViewStates.Visible && vh.Direction.Rotation == 0) ? SortDirection.Asc : SortDirection.Desc;
            // Choosing the reset row sends a null field.
            SortEventArgs args = new SortEventArgs { Field = this.items[position].Item1, Direction = direction };
            ItemClick?.Invoke(this, args);
        }
    }

    public class SortListItemViewHolder : RecyclerView.ViewHolder
    {
        public TextView Entry { get; private set; }
        public ImageView Direction { get; private set; }
        public View Separator { get; private set; }

        public SortListItemViewHolder(View itemView, Action<SortListItemViewHolder, int> listener) : base(itemView)
        {
            // Locate and cache view references:
            this.Entry = itemView.FindViewById<TextView>(Resource.Id.SortEntry);
            // Holds the label, arrow and separator views of one sort row.
            this.Direction = itemView.FindViewById<ImageView>(Resource.Id.SortDirection);
            this.Separator = itemView.FindViewById<View>(Resource.Id.Separator);

            // Detect user clicks on the item view and report which item
            // was clicked (by layout position) to the listener:
            itemView.Click += (sender, e) => listener(this, this.AdapterPosition);
        }
    }
}
