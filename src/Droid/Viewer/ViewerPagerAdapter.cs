/*
 * Pages through a document's sections, one ZoomableRecyclerView per section, each running a
 * ViewerAdapter for that section. Pages are cached in views, keyed by position. They are created
 * on demand in InstantiateItem, or ahead of time in Update for the current section, and dropped in
 * DestroyItem. GetRecyclerView, GetAdapter and ResetScroll look pages up in that cache and return
 * null or do nothing when a page is absent. Every access to the cache happens under lock(views).
 */
using System.Collections.Generic;
using Android.Views;
using AndroidX.RecyclerView.Widget;
using AndroidX.ViewPager.Widget;
using Java.Interop;
using Java.Lang;
using Mobile4.Droid.ResultList;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.Viewer
{
    internal class ViewerPagerAdapter : PagerAdapter
    {
        private ViewerActivity activity;
        private Mobile4.PlatformWrappers.DocumentWrapper document;
        /// <summary>
        /// Cache of live pages by section position, shared by all members below.
        /// </summary>
        private Dictionary<int, RecyclerView> views;

        public ViewerPagerAdapter(ViewerActivity activity)
        {
            this.activity = activity;
            this.views = new Dictionary<int, RecyclerView>();
        }

        public override int Count
        {
            get
            {
                // No valid document means zero pages.
                return document != null && document.IsValid ? document.Sections.Count : 0;
            }
        }

        public override Java.Lang.Object InstantiateItem(ViewGroup container, int position)
        {
            RecyclerView view = null;

            lock (views)
            {
                // A page pre-built by Update is reused instead of being created twice.
                if (views.ContainsKey(position))
                {
                    view = views[position];
                }
                else
                {
                    view = CreateView(position);
                    views.Add(position, view);
                }
            }

            container.AddView(view);
            return view;
        }

        private RecyclerView CreateView(int position)
        {
            ZoomableRecyclerView recyclerView = 
                (ZoomableRecyclerView)activity.LayoutInflater.Inflate(Resource.Layout.viewer_recycler_view, null);
            var layoutManager = new LinearLayoutManager(activity);
            recyclerView.SetLayoutManager(layoutManager);

            recyclerView.StampReceiver = activity;

            ViewerAdapter adapter =
                new ViewerAdapter(activity, document.IsValid ? document.Sections[position] : null, position);
            recyclerView.SetAdapter(adapter);

            // Stores the page's position on the view so GetItemPosition can read it back.
            recyclerView.Tag = new JWrapper<int> { Data = position };

            return recyclerView;
        }

        public override int GetItemPosition(Java.Lang.Object obj)
        {
            RecyclerView recyclerView = (RecyclerView)obj;
            JWrapper<int> jWrapper = recyclerView.Tag.JavaCast<JWrapper<int>>();

            int position = jWrapper.Data;
            // If the document shrinks from 5 sections to 3, a page tagged 4 gets PositionNone and
            // the pager removes it, while a page tagged 2 keeps position 2.
            if (position >= Count)
                return PositionNone;
            else
                return position;
        }

        // Determines whether a page View is associated with a specific key object
        // as returned by instantiateItem(ViewGroup, int). This method is required
        // for a PagerAdapter to function properly.
        public override bool IsViewFromObject(View view, Java.Lang.Object obj)
        {
            return view == obj;
        }

        // Remove a page for the given position. The adapter is responsible
        // for removing the view from its container, although it only must ensure
        // this is done by the time it returns from finishUpdate(View).
        public override void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object)
        {
            lock (views)
            {
                // Only cached pages are removed; an unknown position does nothing.
                if (views.ContainsKey(position))
                {
                    container.RemoveView(views[position]);
                    views.Remove(position);
                }
            }
        }

        public RecyclerView GetRecyclerView(int position)
        {
            lock (views)
            {
                return views.ContainsKey(position) ? views[position] : null;
            }
        }

        public ViewerAdapter GetAdapter(int position)
        {
            lock (views)
            {
                return views.ContainsKey(position) ? views[position].GetAdapter() as ViewerAdapter : null;
            }
        }

        public void Update(ViewPager pager, DocumentWrapper document, int currentSection)
        {
            this.document = document;

            lock (views)
            {
                // Pre-builds the current section's page so GetRecyclerView and GetAdapter find it
                // before the pager instantiates it; this is skipped when the new document has no
                // pages.
                if (!views.ContainsKey(currentSection) && Count > 0)
                {
                    RecyclerView view = CreateView(currentSection);
                    views.Add(currentSection, view);
                }
            }

            // Makes the pager re-query Count and GetItemPosition for the new document.
            NotifyDataSetChanged();
        }

        public void ResetScroll(int position)
        {
            lock (views)
            {
                if (views.ContainsKey(position))
                {
                    var layoutManager = views[position].GetLayoutManager() as LinearLayoutManager;
                    // Scrolls the cached page back to its first item.
                    layoutManager.ScrollToPosition(0);
                }
            }
        }
    }
}
