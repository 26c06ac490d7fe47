/*
 * Holds the views of a label row and fills them from a LabelListItem. A text equal to the
 * localized add string marks the add row, and any other text is a section caption. Clicks on the
 * layout go to the listener with the current adapter position.
 */
using System;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Mobile4.Droid.Localization;

namespace Mobile4.Droid.Accounts
{
    public class LabelViewHolder : AbsItemViewHolder
    {
        public ImageView Icon { get; private set; }
        public TextView Message { get; private set; }
        public View SeparatorTop { get; private set; }
        public View SeparatorBottom { get; private set; }
        public View Layout { get; private set; }

        public LabelViewHolder(View itemView, Action<AbsItemViewHolder, int> clickListener) : base(itemView)
        {
            Icon = itemView.FindViewById<ImageView>(Resource.Id.fileCabinetDialogLabelIcon);
            Message = itemView.FindViewById<TextView>(Resource.Id.fileCabinetDialogLabelMessage);
            SeparatorTop = itemView.FindViewById<View>(Resource.Id.dialog_label_separator_top);
            SeparatorBottom = itemView.FindViewById<View>(Resource.Id.dialog_label_separator_bottom);
            Layout = itemView.FindViewById<View>(Resource.Id.layout_top_slideable);

            if (clickListener != null)
            {
                Layout.Click += (sender, e) => clickListener(this, AdapterPosition);
            }
        }

        /// <summary>
        /// Text must not be null, since Equals is called on it.
        /// </summary>
        public void Bind(LabelListItem item)
        {
            Message.Text = item.Text;
            // The add row shows its icon and only a bottom separator, while a caption shows only a
            // top separator.
            Icon.Visibility = item.Text.Equals(StringResources.add) ? ViewStates.Visible : ViewStates.Gone;
            SeparatorTop.Visibility = item.Text.Equals(StringResources.add) ? ViewStates.Gone : ViewStates.Visible;
            SeparatorBottom.Visibility = item.Text.Equals(StringResources.add) ? ViewStates.Visible : ViewStates.Gone;

            // The add row gets primary alpha and a ripple background as a tappable item, while
            // captions get secondary alpha on plain white.
            if (item.Text.Equals(StringResources.add))
            {
                Message.SetTextColor(Color.Black);
                Message.Alpha = AbsItemViewHolder.primary_text_alpha;
                Layout.SetBackgroundResource(Droid.Resource.Drawable.ripple_target_items);
            }
            else
            {
                Message.SetTextColor(Color.Black);
                Message.Alpha = AbsItemViewHolder.secondary_text_alpha;
                Layout.SetBackgroundColor(Color.White);
            }

            // Label rows are never swipeable, whichever kind they are.
            this.IsSwipeable = false;
        }
    }
}
