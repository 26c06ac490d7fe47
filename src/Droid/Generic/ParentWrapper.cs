/*
 * Wraps a parent list item with the expanded flag that the expandable adapter keeps for each
 * group. The initial-expansion flag and the child list are read straight from the wrapped item.
 */
using System.Collections.Generic;

namespace Mobile4.Droid.Generic
{
    public class ParentWrapper
    {
        private bool isExpanded;
        private ParentListItem parentListItem;

        public ParentWrapper(ParentListItem parentListItem)
        {
            // Wrappers always start collapsed. The adapter sets the flag itself when it lays out
            // initially expanded groups.
            isExpanded = false;
            this.parentListItem = parentListItem;
        }

        public bool IsExpanded
        {
            get
            {
                return isExpanded;
            }

            set
            {
                isExpanded = value;
            }
        }

        public ParentListItem ParentListItem
        {
            get
            {
                return parentListItem;
            }

            set
            {
                parentListItem = value;
            }
        }

        public bool IsInitiallyExpanded
        {
            get { return parentListItem.IsInitiallyExpanded; }
        }

        public List<object> ChildItemList
        {
            get
            {
                // Returns the wrapped item's own list, so the adapter's inserts and removals on it
                // change the parent item as well.
                return parentListItem.ChildItemList;
            }
        }
    }
}
