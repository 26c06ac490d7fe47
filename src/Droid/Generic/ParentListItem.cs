/*
 * Contract for a list item that holds child items and a flag for whether it starts expanded.
 */
using System;
using System.Collections.Generic;

namespace Mobile4.Droid.Generic
{
    public interface ParentListItem
    {
        List<Object> ChildItemList { get; }

        bool IsInitiallyExpanded { get; }
    }
}
