/*
 * Holds the views of one dialog row and fills them from a DialogListItem. Both the upload check
 * button and the slideable layout report clicks with the holder and its current adapter position.
 * Binding sets the row's behaviour by whether the item is user defined, and its styling by whether
 * it is visible.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using Mobile4.Droid.Generic;

namespace Mobile4.Droid.Accounts
{
    public class DialogViewHolder : AbsItemViewHolder
    {
        public TextView Dialog { get; private set; }
        public TextView FileCabinet { get; private set; }
        public ImageView Icon { get; private set; }
        public CheckableImageView CheckUpload { get; private set; }
        public View Layout { get; private set; }

        public DialogViewHolder(View itemView, Action<AbsItemViewHolder, int> clickListener) : base(itemView)
        {
            Dialog = itemView.FindViewById<TextView>(Resource.Id.da_dialog);
            FileCabinet = itemView.FindViewById<TextView>(Resource.Id.da_file_cabinet);
            Icon = itemView.FindViewById<ImageView>(Resource.Id.da_dialog_icon);
            Layout = ItemView.FindViewById<View>(Resource.Id.layout_top_slideable);
            CheckUpload = itemView.FindViewById<CheckableImageView>(Resource.Id.btn_da_check_upload);

            // Without a listener the row gets no click handlers at all.
            if (clickListener != null)
            {
                // AdapterPosition is read when the click happens, not at construction, so a
                // recycled holder reports the row it shows now.
                CheckUpload.Click += (sender, e) => clickListener(this, AdapterPosition);
                Layout.Click += (sender, e) => clickListener(this, AdapterPosition);
            }
        }

        public void Bind(DialogListItem item)
        {
            Layout.TranslationX = 0; // Reset translation. This can be changed by the swipe gesture.
            // User-defined rows are clickable and swipeable and hide the check button, while other
            // rows show the button, checked when the dialog is visible.
            Layout.Clickable = item.IsUserDefined;
            this.IsSwipeable = item.IsUserDefined;

            CheckUpload.Visibility = item.IsUserDefined ? ViewStates.Gone : ViewStates.Visible;
            CheckUpload.Checked = item.IsVisible;
            Dialog.Text = item.PrimaryText;
            FileCabinet.Text = item.SecondaryText;

            // Rows that are visible or user defined get full-contrast text and the item's colored
            // icon.
            if (item.IsVisible || item.IsUserDefined)
            {
                Dialog.SetTextColor(Color.Black);
                Dialog.Alpha = AbsItemViewHolder.primary_text_alpha;
                FileCabinet.SetTextColor(Color.Black);
                FileCabinet.Alpha = AbsItemViewHolder.secondary_text_alpha;
                Icon.SetImageResource(item.Icon);
            }
            else
            {
                // Hidden rows are dimmed with toggle colors from the current activity. They take
                // uncolored icons chosen by type instead of item.Icon: ic_history for type 1,
                // ic_work_outline for type 6 and the gray mixed icon otherwise.
                Dialog.SetTextColor(new Color(ContextCompat.GetColor((Context)BaseActivity.CurrentActivity, Resource.Color.toggleUnchecked)));
                Dialog.Alpha = AbsItemViewHolder.disabled_text_alpha;
                FileCabinet.SetTextColor(new Color(ContextCompat.GetColor((Context)BaseActivity.CurrentActivity, Resource.Color.toggleThumbUnchecked)));
                FileCabinet.Alpha = AbsItemViewHolder.disabled_text_alpha;
                if (item.Dialog.Type == 1) // History dialog
                {
                    Icon.SetImageResource(Resource.Drawable.ic_history);
                }
                else if (item.Dialog.Type == 6)
                {
                    Icon.SetImageResource(Resource.Drawable.ic_work_outline);
                }
                else
                {
                    Icon.SetImageResource(Resource.Drawable.ic_dialog_mixed_gray_emr_ring);
                }
            }
        }
    }
}
