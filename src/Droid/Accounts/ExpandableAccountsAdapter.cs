/*
 * RecyclerView adapter for the expandable account list. Items in the base itemList are
 * ParentWrapper rows for accounts, or basket, dialog and label child items. GetItemViewType maps
 * each item to a type code, the create methods inflate a layout and build the matching holder, and
 * the bind methods pass the data to it. The ExpandCollapse, Click and Swipe delegates connect the
 * rows to the caller. Swipe dismissals go to Swipe with the row position.
 */
using System;
using Android.Views;
using AndroidX.RecyclerView.Widget;
using Mobile4.Droid.Generic;
using XamarinItemTouchHelper;

namespace Mobile4.Droid.Accounts
{
    public class ExpandableAccountsAdapter : ExpandableRecyclerAdapter, IItemTouchHelperAdapter
    {
        static readonly int Type_Account = 0;
        static readonly int Type_Basket = 1;
        static readonly int Type_Dialog = 2;
        static readonly int Type_Label = 3;

        /// <summary>
        /// Holders copy these delegate values when they are created. A delegate assigned later does
        /// not reach existing holders, and a null one leaves that listener unattached.
        /// </summary>
        public Action<AccountViewHolder, int> ExpandCollapse;
        public Action<AbsItemViewHolder, int> Click;
        public Action<int> Swipe;

        public override int GetItemViewType(int position)
        {
            Object item = GetListItem(position);

            if (item != null)
            {
                if (item is ParentWrapper)
                {
                    return Type_Account;
                }
                else if (item is BasketListItem)
                {
                    return Type_Basket;
                }
                else if (item is DialogListItem)
                {
                    return Type_Dialog;
                }
                else if (item is LabelListItem)
                {
                    return Type_Label;
                }
            }

            // Reached for a null item or any type other than the four handled.
            throw new Exception("Null or invalid object added");
        }

        public override RecyclerView.ViewHolder OnCreateParentViewHolder(ViewGroup parentViewGroup)
        {
            View view = LayoutInflater.From(parentViewGroup.Context).Inflate(Resource.Layout.item_account, parentViewGroup, false);
            AccountViewHolder viewHolder = new AccountViewHolder(view, ExpandCollapse, Click);
            return viewHolder;
        }

        public override RecyclerView.ViewHolder OnCreateChildViewHolder(ViewGroup childViewGroup, int viewType)
        {
            if (viewType == Type_Basket)
            {
                View view = LayoutInflater.From(childViewGroup.Context).Inflate(Resource.Layout.item_basket, childViewGroup, false);
                BasketViewHolder viewHolder = new BasketViewHolder(view, Click);
                return viewHolder;
            }
            else if (viewType == Type_Dialog)
            {
                View view = LayoutInflater.From(childViewGroup.Context).Inflate(Resource.Layout.item_dialog, childViewGroup, false);
                DialogViewHolder viewHolder = new DialogViewHolder(view, Click);
                return viewHolder;
            }
            else if (viewType == Type_Label)
            {
                View view = LayoutInflater.From(childViewGroup.Context).Inflate(Resource.Layout.item_label, childViewGroup, false);
                LabelViewHolder viewHolder = new LabelViewHolder(view, Click);
                return viewHolder;
            }

            // Any view type other than basket, dialog or label throws.
            throw new Exception("Null object added");
        }

        public override void OnBindParentViewHolder(RecyclerView.ViewHolder parentViewHolder, int position, ParentWrapper parentWrapper)
        {
            AccountViewHolder accountViewHolder = parentViewHolder as AccountViewHolder;
            accountViewHolder.Bind(parentWrapper);
        }

        public override void OnBindChildViewHolder(RecyclerView.ViewHolder childViewHolder, int position, object childListItem)
        {
            if (childViewHolder is BasketViewHolder)
            {
                BasketViewHolder basketItemViewHolder = childViewHolder as BasketViewHolder;
                BasketListItem dataList = childListItem as BasketListItem;
                // A null or invalid item is not bound, so the holder keeps whatever it showed
                // before.
                if (dataList != null && dataList.IsValid)
                {
                    basketItemViewHolder.Bind(dataList);
                }
            }
            else if (childViewHolder is DialogViewHolder)
            {
                DialogViewHolder dialogItemViewHolder = childViewHolder as DialogViewHolder;
                DialogListItem dataList = childListItem as DialogListItem;
                if (dataList != null && dataList.IsValid)
                {
                    dialogItemViewHolder.Bind(dataList);
                }
            }
            else if (childViewHolder is LabelViewHolder)
            {
                LabelViewHolder labelViewHolder = childViewHolder as LabelViewHolder;
                LabelListItem labelListItem = childListItem as LabelListItem;
                if (labelListItem != null && labelListItem.IsValid)
                {
                    labelViewHolder.Bind(labelListItem);
                }
            }
        }

        public bool OnItemMove(int fromPosition, int toPosition)
        {
            // Reports success without reordering anything; the touch callback in this folder turns
            // off long-press drag.
            return true;
        }

        public void OnItemDismiss(int position)
        {
            // Does nothing when no Swipe handler is set.
            Swipe?.Invoke(position);
        }

        public AccountListItem FirstAccount
        {
            get
            {
                // A null or empty list gives null. Otherwise the first item is read as a
                // ParentWrapper.
                if (itemList != null && itemList.Count > 0)
                {
                    return (itemList[0] as ParentWrapper).ParentListItem as AccountListItem;
                }
                return null;
            }
        }

        /// <summary>
        /// The index counts every item, including expanded children, so it is the row's adapter
        /// position. Matching uses Equals, not IsEqual, and no match gives -1.
        /// </summary>
        public int IndexOfAccount(AccountListItem accountItem)
        {
            if (itemList != null)
            {
                int index = 0;
                foreach (var item in itemList)
                {
                    if (item is ParentWrapper)
                    {
                        var parentWrapper = item as ParentWrapper;
                        if (parentWrapper.ParentListItem.Equals(accountItem))
                        {
                            return index;
                        }
                    }
                    index++;
                }
            }
            return -1;
        }
    }
}
