/*
 * Holds the views of an account row and binds an account item to them. The constructor hooks the
 * arrow to the expand listener and the card to the click listener; each is attached only when the
 * listener is non-null. Bind resets any swipe offset, fills the texts, sets arrow and separator
 * from the expanded state, and marks the row swipeable.
 */
using System;
using Android.Content.Res;
using Android.Graphics;
using Android.Text;
using Android.Views;
using Android.Widget;
using Mobile4.AccountsList;
using Mobile4.Droid.Generic;

namespace Mobile4.Droid.Accounts
{
    public class AccountViewHolder : AbsItemViewHolder
    {
        public ImageView Arrow { get; private set; }

        public TextView Username { get; private set; }

        public TextView Host { get; private set; }

        public View Layout { get; private set; }

        public View Separator { get; private set; }

        public AccountViewHolder(View itemView, Action<AccountViewHolder, int> expandListener, Action<AbsItemViewHolder, int> clickListener) : base(itemView)
        {
            Username = itemView.FindViewById<TextView>(Resource.Id.username);
            Host = itemView.FindViewById<TextView>(Resource.Id.host);
            Arrow = itemView.FindViewById<ImageView>(Resource.Id.expand_collapse_arrow);
            Layout = ItemView.FindViewById<View>(Resource.Id.background_card);
            Separator = ItemView.FindViewById<View>(Resource.Id.separator);

            if (expandListener != null)
            {
                Arrow.Click += delegate
                {
                    // AdapterPosition is read at click time, so a recycled holder reports the row
                    // it currently shows.
                    expandListener.Invoke(this, AdapterPosition);
                };
            }

            if (clickListener != null)
            {
                Layout.Click += delegate
                {
                    clickListener.Invoke(this, AdapterPosition);
                };
            }

        }

        public void Bind(ParentWrapper parentWrapper)
        {
            // The swipe callback moves the card by TranslationX. Holders are reused, so the offset
            // from an earlier swipe is cleared here.
            Layout.TranslationX = 0;
            AccountListItem item = parentWrapper.ParentListItem as AccountListItem;

            // For an invalid item nothing is set, so texts, arrow and IsSwipeable keep the values
            // from the holder's previous binding.
            if (item.IsValid)
            {
                Username.Text = item.Account.Username;
                // Cloud and in-house hosts show only the organization name; other hosts append the
                // host in parentheses.
                if (URLTools.DocuWareServerType(item.Account.Host) == DocuWareServerTypeEnum.Cloud ||
                    URLTools.DocuWareServerType(item.Account.Host) == DocuWareServerTypeEnum.InHouse)
                {
                    Host.Text = item.Account.Organization.Name;
                }
                else
                {
                    Host.Text = item.Account.Organization.Name + " (" + item.Account.Host + ")";
                }

                if (parentWrapper.IsExpanded)
                {
                    // A zero duration snaps the arrow with no animation. When the row is expanded,
                    // the arrow is rotated 180 degrees and the separator is removed from layout.
                    Arrow.Animate().Rotation(180).SetDuration(0);
                    Separator.Visibility = ViewStates.Gone;
                }
                else
                {
                    Arrow.Animate().Rotation(0).SetDuration(0);
                    Separator.Visibility = ViewStates.Visible;
                }

                // Lets the touch callback return movement flags for this row.
                IsSwipeable = true;
            }
        }
    }
}
