/*
 * Holds the views of a basket row. Only the upload toggle forwards clicks, passing the current
 * adapter position. Bind clears any swipe offset and sets the toggle from IsVisible. A visible
 * basket's name is black at primary alpha, a hidden one's is grey at disabled alpha. Bind then
 * sets the icon and marks the row not swipeable.
 */
using System;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using AndroidX.Core.Content;
using Android.Text;
using Android.Views;
using Android.Widget;
using Mobile4.Droid.Generic;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.Accounts
{
    public class BasketViewHolder : AbsItemViewHolder
    {
        public TextView Basket { get; private set; }

        public ImageView Icon { get; private set; }

        public CheckableImageView CheckUpload { get; private set; }

        public View Layout { get; private set; }

        public BasketViewHolder(View itemView, Action<AbsItemViewHolder, int> clickListener) : base(itemView)
        {
            Basket = itemView.FindViewById<TextView>(Resource.Id.basket);
            Icon = itemView.FindViewById<ImageView>(Resource.Id.icon);
            Layout = ItemView.FindViewById<View>(Resource.Id.background_card);
            CheckUpload = itemView.FindViewById<CheckableImageView>(Resource.Id.upload);

            if (clickListener != null)
            {
                CheckUpload.Click += delegate
                {
                    clickListener.Invoke(this, AdapterPosition);
                };
            }
        }

        public void Bind(BasketListItem item)
        {
            Layout.TranslationX = 0;

            CheckUpload.Checked = item.IsVisible;
            Basket.Text = item.PrimaryText;

            if (item.IsVisible)
            {
                Basket.SetTextColor(Color.Black);
                Basket.Alpha = primary_text_alpha;
            }
            else
            {
                // The color resource is resolved against BaseActivity.CurrentActivity.
                Basket.SetTextColor(new Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.grey_500)));
                Basket.Alpha = disabled_text_alpha;
            }

            Icon.SetImageResource(item.Icon);

            // Set on each bind because a recycled holder could carry an earlier value; false makes
            // the touch callback return no movement flags.
            IsSwipeable = false;
        }
    }
}
