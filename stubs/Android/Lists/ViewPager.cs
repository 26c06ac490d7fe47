// Stands in for AndroidX.ViewPager.Widget: ViewPager instantiates, through its PagerAdapter, the current
// page and its neighbours (the adapter adds their views to the pager), destroys pages that leave that
// range, raises PageSelected when the current item changes, and re-asks GetItemPosition on
// NotifyDataSetChanged.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace AndroidX.ViewPager.Widget
{
    public abstract class PagerAdapter : Java.Lang.Object
    {
        public const int PositionNone = -2;
        public const int PositionUnchanged = -1;

        internal readonly List<ViewPager> Owners = new List<ViewPager>();

        public abstract int Count { get; }

        public virtual Java.Lang.Object InstantiateItem(ViewGroup container, int position)
        {
            throw new Java.Lang.UnsupportedOperationException("Required method instantiateItem was not overridden");
        }

        public virtual void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object)
        {
            throw new Java.Lang.UnsupportedOperationException("Required method destroyItem was not overridden");
        }

        public abstract bool IsViewFromObject(View view, Java.Lang.Object @object);

        public virtual int GetItemPosition(Java.Lang.Object @object) => PositionUnchanged;

        public void NotifyDataSetChanged()
        {
            foreach (var owner in Owners.ToArray())
            {
                owner.DataSetChanged();
            }
        }
    }

    public class ViewPager : ViewGroup
    {
        /// <summary>
        /// Fixed at one page on each side in this stub; the library's ViewPager also defaults to
        /// one but lets OffscreenPageLimit be set.
        /// </summary>
        private const int OffscreenPageLimit = 1;

        private PagerAdapter adapter;
        private int currentItem;
        private readonly SortedDictionary<int, Java.Lang.Object> pages = new SortedDictionary<int, Java.Lang.Object>();

        public ViewPager(Context context) : base(context)
        {
        }

        public ViewPager(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        protected ViewPager(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public event EventHandler<PageSelectedEventArgs> PageSelected;

        public PagerAdapter Adapter
        {
            get => adapter;
            set
            {
                if (adapter != null)
                {
                    foreach (var page in pages.ToArray())
                    {
                        adapter.DestroyItem(this, page.Key, page.Value);
                    }
                    pages.Clear();
                    adapter.Owners.Remove(this);
                }
                adapter = value;
                currentItem = 0;
                if (adapter != null)
                {
                    adapter.Owners.Add(this);
                    Populate();
                }
            }
        }

        public int CurrentItem
        {
            get => currentItem;
            set => SetCurrentItem(value, true);
        }

        /// <summary>The view of the current page (the child the adapter says belongs to it), or null.</summary>
        public View CurrentPageView
        {
            get
            {
                if (adapter == null || !pages.TryGetValue(currentItem, out var page))
                {
                    return null;
                }
                for (int i = 0; i < ChildCount; i++)
                {
                    var child = GetChildAt(i);
                    if (adapter.IsViewFromObject(child, page))
                    {
                        return child;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// smoothScroll is ignored here, so the item changes at once with no scroll.
        /// </summary>
        public void SetCurrentItem(int item, bool smoothScroll)
        {
            if (adapter == null || adapter.Count <= 0)
            {
                return;
            }
            item = Math.Max(0, Math.Min(adapter.Count - 1, item));
            bool changed = item != currentItem;
            currentItem = item;
            Populate();
            if (changed)
            {
                PageSelected?.Invoke(this, new PageSelectedEventArgs(item));
            }
        }

        /// <summary>
        /// Only destroys and instantiates items; the library's populate also calls the adapter's
        /// StartUpdate, SetPrimaryItem and FinishUpdate, which this stub never calls.
        /// </summary>
        private void Populate()
        {
            int count = adapter.Count;
            int first = Math.Max(0, currentItem - OffscreenPageLimit);
            int last = Math.Min(count - 1, currentItem + OffscreenPageLimit);
            foreach (var page in pages.ToArray())
            {
                if (page.Key < first || page.Key > last)
                {
                    pages.Remove(page.Key);
                    adapter.DestroyItem(this, page.Key, page.Value);
                }
            }
            for (int i = first; i <= last; i++)
            {
                if (!pages.ContainsKey(i))
                {
                    pages[i] = adapter.InstantiateItem(this, i);
                }
            }
        }

        internal void DataSetChanged()
        {
            int count = adapter.Count;
            foreach (var page in pages.ToArray())
            {
                // Here a page is dropped only for PositionNone or a position past the end, and any
                // other new position is ignored, so the page keeps its old key; the library moves
                // such a page to its new position and lets the current item follow it.
                int newPosition = adapter.GetItemPosition(page.Value);
                if (newPosition == PagerAdapter.PositionNone || page.Key >= count)
                {
                    pages.Remove(page.Key);
                    adapter.DestroyItem(this, page.Key, page.Value);
                }
            }
            if (count == 0)
            {
                currentItem = 0;
                return;
            }
            int old = currentItem;
            currentItem = Math.Min(currentItem, count - 1);
            Populate();
            if (old != currentItem)
            {
                PageSelected?.Invoke(this, new PageSelectedEventArgs(currentItem));
            }
        }

        public class PageSelectedEventArgs : EventArgs
        {
            public PageSelectedEventArgs(int position)
            {
                Position = position;
            }

            public int Position { get; }
        }
    }
}

namespace AndroidX.SwipeRefreshLayout.Widget
{
    /// <summary>Stands in for the pull-to-refresh container: StartRefresh is the user's pull.</summary>
    public class SwipeRefreshLayout : ViewGroup
    {
        public SwipeRefreshLayout(Context context) : base(context)
        {
        }

        public SwipeRefreshLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public event EventHandler Refresh;

        public bool Refreshing { get; set; }

        public int[] ColorSchemeResources { get; private set; }

        public void SetColorSchemeResources(params int[] colorResIds)
        {
            ColorSchemeResources = colorResIds;
        }

        /// <summary>The user pulls the list down: the spinner shows and Refresh is raised (if enabled).</summary>
        public void StartRefresh()
        {
            if (!Enabled || Refreshing)
            {
                return;
            }
            Refreshing = true;
            Refresh?.Invoke(this, EventArgs.Empty);
        }
    }
}
