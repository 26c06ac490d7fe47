/*
 * Base for a RecyclerView adapter with collapsible groups, kept as one flat list. Each parent is
 * wrapped in a ParentWrapper, and when it is expanded its child items sit directly after it.
 * Subclasses create and bind the two kinds of rows, and every position is resolved by checking
 * whether the entry is a ParentWrapper. Expand, collapse, insert and remove each edit the flat
 * list and, where needed, the parent's own child list, and then send the matching range
 * notification. Both lists must stay in step, because collapsing removes exactly as many rows as
 * the child list holds.
 */
using System;
using System.Collections.Generic;
using Android.Views;
using AndroidX.RecyclerView.Widget;

namespace Mobile4.Droid.Generic
{
    public abstract class ExpandableRecyclerAdapter : RecyclerView.Adapter
    {
        /// <summary>
        /// View type 0 means parent and 1 means child. OnCreateChildViewHolder still receives the
        /// view type it was asked for.
        /// </summary>
        private static readonly int Type_Parent = 0;
        private static readonly int Type_Child = 1;

        // Data set is a list of ParentWrappers and their child items.
        // It is necessary to get the types right, ensure we have correct ViewType
        protected List<object> itemList;

        public abstract RecyclerView.ViewHolder OnCreateParentViewHolder(ViewGroup parentViewGroup);

        public abstract RecyclerView.ViewHolder OnCreateChildViewHolder(ViewGroup childViewGroup, int viewType);

        public abstract void OnBindParentViewHolder(RecyclerView.ViewHolder parentViewHolder, int position, ParentWrapper parentWrapper);

        public abstract void OnBindChildViewHolder(RecyclerView.ViewHolder childViewHolder, int position, object childListItem);

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            if (viewType == Type_Parent)
            {
                RecyclerView.ViewHolder parentViewHolder = OnCreateParentViewHolder(parent);
                return parentViewHolder;
            }
            else
            {
                // Any view type other than 0 goes to the child factory.
                return OnCreateChildViewHolder(parent, viewType);
            }
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var listItem = GetListItem(position);
            if (listItem is ParentWrapper)
            {
                ParentWrapper parentWrapper = (ParentWrapper)listItem;
                OnBindParentViewHolder(holder, position, parentWrapper);
            }
            else if (listItem != null)
            {
                OnBindChildViewHolder(holder, position, listItem);
            }
            else
            {
                // Reached only for a null entry or a position outside the list.
                throw new Java.Lang.IllegalStateException("Incorrect ViewHolder found");
            }
        }

        public override int ItemCount
        {
            get
            {
                if (itemList == null)
                {
                    return 0;
                }
                return itemList.Count;
            }
        }

        public object GetListItem(int position)
        {
            // Throws a NullReferenceException if itemList was never set, because Count is read
            // before any null check. It returns null for positions out of range.
            if (position >= 0 && position < itemList.Count)
            {
                return itemList[position];
            }
            return null;
        }

        public override int GetItemViewType(int position)
        {
            var obj = GetListItem(position);
            if (obj is ParentWrapper)
            {
                return Type_Parent;
            }
            else if (obj != null)
            {
                return Type_Child;
            }
            else
            {
                // A null entry or an out-of-range position cannot be given a view type, so either
                // one fails here.
                throw new Java.Lang.IllegalStateException("Null object added");
            }
        }

        public List<ParentListItem> ParentItemList
        {
            set
            {
                // Replaces the whole flat list. A null value leaves it empty. Parents flagged as
                // initially expanded are marked expanded and followed right away by their
                // children.
                itemList = new List<object>();
                if (value != null)
                {
                    foreach (ParentListItem mParent in value)
                    {
                        ParentWrapper mParentWrapper = new ParentWrapper(mParent);
                        itemList.Add(mParentWrapper);
                        if (mParentWrapper.IsInitiallyExpanded)
                        {
                            mParentWrapper.IsExpanded = true;
                            if (mParentWrapper.ChildItemList != null)
                            {
                                foreach (object child in mParentWrapper.ChildItemList)
                                {
                                    itemList.Add(child);
                                }
                            }
                        }
                    }
                }
                NotifyDataSetChanged();
            }
        }

        //Expands a Parent List Item on the requested index.
        public void ExpandParentListItem(int parentIndex)
        {
            // Non-parent positions and parents that are already expanded are ignored. The flag is
            // set even when there are no children to insert.
            object item = GetListItem(parentIndex);

            if (item != null && item is ParentWrapper)
            {
                ParentWrapper parentWrapper = item as ParentWrapper;
                if (!parentWrapper.IsExpanded)
                {
                    parentWrapper.IsExpanded = true;
                    List<object> childItemList = parentWrapper.ChildItemList;
                    if (childItemList != null && childItemList.Count > 0)
                    {
                        lock (itemList)
                        {
                            // The children go right after the parent. For example, parent A at 0
                            // with two children and parent B at 1: expanding A puts the children
                            // at 1 and 2 and moves B to 3.
                            itemList.InsertRange(parentIndex + 1, childItemList);
                            NotifyItemRangeInserted(parentIndex + 1, childItemList.Count);
                        }
                    }
                }
            }
        }

        //Collapses a Parent List Item on the requested index.
        public void CollapseParentListItem(int parentIndex)
        {
            object item = GetListItem(parentIndex);

            if (item != null && item is ParentWrapper)
            {
                ParentWrapper parentWrapper = item as ParentWrapper;
                if (parentWrapper.IsExpanded)
                {
                    parentWrapper.IsExpanded = false;
                    List<object> childItemList = parentWrapper.ChildItemList;
                    if (childItemList != null && childItemList.Count > 0)
                    {
                        lock (itemList)
                        {
                            // Removes as many rows after the parent as its child list holds now,
                            // so the child list must match what was inserted when the parent was
                            // expanded.
                            itemList.RemoveRange(parentIndex + 1, childItemList.Count);
                            NotifyItemRangeRemoved(parentIndex + 1, childItemList.Count);
                        }
                    }
                }
            }
        }

        //Removes the item at a given position
        public void RemovedItemAt(int position)
        {
            // Counts the rows reported as removed: the item itself plus, for an expanded parent,
            // its children.
            int positionStart = 1;
            lock (itemList)
            {
                object item = itemList[position];
                // List.Remove deletes the first entry that compares equal to this object.
                itemList.Remove(item);

                if (item is ParentWrapper)
                {
                    ParentWrapper parentWrapper = item as ParentWrapper;
                    if (parentWrapper.IsExpanded)
                    {
                        positionStart += parentWrapper.ChildItemList.Count;
                        foreach (object obj in parentWrapper.ChildItemList)
                        {
                            itemList.Remove(obj);
                        }
                    }
                }
                else
                {
                    // After the removal, position - 1 is the row just before the removed child.
                    // Scanning back from there finds its parent, and the child is also dropped
                    // from that parent's child list.
                    int parentPosition = GetParentPositionFromChildPosition(position - 1);
                    ParentWrapper parentWrapper = itemList[parentPosition] as ParentWrapper;
                    parentWrapper.ChildItemList.Remove(item);
                }
                NotifyItemRangeRemoved(position, positionStart);
            }
        }

        //Inserts an item at a given position.
        public void InsertItem(int position, object item)
        {
            int itemCount = 1;
            lock (itemList)
            {
                // Positions past the end append instead of throwing.
                if (position > itemList.Count - 1)
                {
                    itemList.Add(item);
                }
                else
                {
                    itemList.Insert(position, item);
                }

                if (item is ParentWrapper)
                {
                    ParentWrapper parentWrapper = item as ParentWrapper;
                    if (parentWrapper.IsExpanded)
                    {
                        List<object> childList = parentWrapper.ChildItemList;
                        if (childList != null && childList.Count > 0)
                        {
                            {
                                // An expanded parent brings its children along right after it, and
                                // the notification covers all of them.
                                itemList.InsertRange(position + 1, childList);
                                itemCount += childList.Count;
                            }
                        }
                    }
                }
                else
                {
                    // A child's index within its parent is its distance from the parent's row
                    // minus one. For example, with the parent at 3 and an insert at 5, the child
                    // goes to index 1 of the child list.
                    int parentPosition = GetParentPositionFromChildPosition(position - 1);
                    ParentWrapper parentWrapper = itemList[parentPosition] as ParentWrapper;
                    int childPosition = position - parentPosition - 1;
                    parentWrapper.ChildItemList.Insert(childPosition, item);
                }
                NotifyItemRangeInserted(position, itemCount);
            }
        }

        private int GetParentPositionFromChildPosition(int position)
        {
            // Scans backwards, including the given position, to the nearest parent. A negative
            // start, for example from a child at position 0, skips the loop and throws.
            for (int i = position; i >= 0; --i)
            {
                if (itemList[i] is ParentWrapper)
                {
                    return i;
                }
            }
            throw new Java.Lang.IllegalStateException("Wrong structure detected");
        }

        public int IndexOfItem(object item)
        {
            if (item == null || itemList == null)
            {
                return -1;
            }
            lock (itemList)
            {
                // IndexOf matches by equality and returns -1 when the item is absent.
                return itemList.IndexOf(item);
            }
        }

        public List<ParentListItem> ExpandedItems
        {
            get
            {
                // The underlying parent items of every expanded wrapper, in list order. An unset
                // list gives an empty result.
                List<ParentListItem> list = new List<ParentListItem>();
                if (itemList != null)
                {
                    foreach (object item in itemList)
                    {
                        if (item is ParentWrapper)
                        {
                            ParentWrapper parentWrapper = item as ParentWrapper;
                            if (parentWrapper.IsExpanded)
                            {
                                list.Add(parentWrapper.ParentListItem);
                            }
                        }
                    }
                }
                return list;
            }
        }
    }
}
