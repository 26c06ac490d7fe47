// Stands in for AndroidX.RecyclerView.Widget: RecyclerView asks its adapter for ALL items (ItemCount,
// GetItemViewType, OnCreateViewHolder, OnBindViewHolder) when the adapter is set and on every Notify*,
// and keeps the item views as its children, in adapter order. Holders are reused by view type, as the
// real one recycles them. LinearLayoutManager keeps the first visible position; ItemTouchHelper swipes
// an item when the host asks (Swipe).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace AndroidX.RecyclerView.Widget
{
    public class RecyclerView : ViewGroup
    {
        public const int NoPosition = -1;

        private Adapter adapter;
        private LayoutManager layoutManager;
        private readonly List<ViewHolder> holders = new List<ViewHolder>();
        private readonly List<OnScrollListener> scrollListeners = new List<OnScrollListener>();
        private bool rebuilding;
        private bool rebuildAgain;

        public RecyclerView(Context context) : base(context)
        {
        }

        public RecyclerView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public RecyclerView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        protected RecyclerView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        /// <summary>The item touch helper attached to this list (for the host's swipe).</summary>
        public ItemTouchHelper ItemTouchHelper { get; internal set; }

        /// <summary>The holders of the items now shown, in adapter order.</summary>
        public IReadOnlyList<ViewHolder> ViewHolders => holders;

        public Adapter GetAdapter() => adapter;

        public LayoutManager GetLayoutManager() => layoutManager;

        public void SetLayoutManager(LayoutManager layout)
        {
            layoutManager = layout;
            if (layout != null)
            {
                layout.RecyclerView = this;
            }
        }

        public void SetAdapter(Adapter adapter)
        {
            if (this.adapter != null)
            {
                this.adapter.Owners.Remove(this);
            }
            foreach (var h in holders)
            {
                h.Unbind();
            }
            holders.Clear();
            RemoveAllViews();
            this.adapter = adapter;
            if (adapter != null)
            {
                adapter.Owners.Add(this);
                adapter.OnAttachedToRecyclerView(this);
            }
            Rebuild();
        }

        public void AddOnScrollListener(OnScrollListener listener)
        {
            scrollListeners.Add(listener);
        }

        public void RemoveOnScrollListener(OnScrollListener listener)
        {
            scrollListeners.Remove(listener);
        }

        public void StopScroll()
        {
        }

        public ViewHolder FindViewHolderForAdapterPosition(int position)
        {
            // Every item has a bound holder here, so any position below the count gives one,
            // whereas the real list returns null for items that are off screen.
            return position >= 0 && position < holders.Count ? holders[position] : null;
        }

        internal void NotifyScrolled(int dx, int dy)
        {
            foreach (var l in scrollListeners.ToArray())
            {
                l.OnScrolled(this, dx, dy);
            }
        }

        /// <summary>Asks the adapter for every item again and shows them as this view's children.</summary>
        internal void Rebuild()
        {
            // A notify call made during a rebuild, for example from OnBindViewHolder, is queued
            // and the rebuild reruns, with at most ten rounds in total; the real list throws
            // IllegalStateException when notified while it computes a layout.
            if (rebuilding)
            {
                rebuildAgain = true;
                return;
            }
            rebuilding = true;
            try
            {
                int rounds = 0;
                do
                {
                    rebuildAgain = false;
                    RebuildOnce();
                }
                while (rebuildAgain && ++rounds < 10);
            }
            finally
            {
                rebuilding = false;
            }
        }

        /// <summary>Binds these items again in their holders; a changed count or view type rebuilds the list.</summary>
        internal void Rebind(int positionStart, int itemCount)
        {
            if (rebuilding || adapter == null || holders.Count != adapter.ItemCount)
            {
                Rebuild();
                return;
            }
            for (int i = Math.Max(0, positionStart); i < positionStart + itemCount && i < holders.Count; i++)
            {
                if (adapter.GetItemViewType(i) != holders[i].ItemViewType)
                {
                    Rebuild();
                    return;
                }
                adapter.OnBindViewHolder(holders[i], i);
            }
        }

        private void RebuildOnce()
        {
            var pool = new Dictionary<int, Queue<ViewHolder>>();
            foreach (var h in holders)
            {
                h.Unbind();
                if (!pool.TryGetValue(h.ItemViewType, out var q))
                {
                    pool[h.ItemViewType] = q = new Queue<ViewHolder>();
                }
                q.Enqueue(h);
            }
            holders.Clear();
            RemoveAllViews();
            if (adapter == null)
            {
                return;
            }
            int count = adapter.ItemCount;
            for (int i = 0; i < count; i++)
            {
                int type = adapter.GetItemViewType(i);
                ViewHolder holder;
                if (pool.TryGetValue(type, out var q) && q.Count > 0)
                {
                    holder = q.Dequeue();
                }
                else
                {
                    holder = adapter.OnCreateViewHolder(this, type);
                    holder.ItemViewType = type;
                }
                holder.Bind(this, i);
                holders.Add(holder);
                if (holder.ItemView.Parent is ViewGroup parent)
                {
                    parent.RemoveView(holder.ItemView);
                }
                AddView(holder.ItemView);
                adapter.OnBindViewHolder(holder, i);
            }
        }

        public abstract class Adapter : Java.Lang.Object
        {
            internal readonly List<RecyclerView> Owners = new List<RecyclerView>();

            protected Adapter()
            {
            }

            public abstract int ItemCount { get; }

            public virtual int GetItemViewType(int position) => 0;

            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);

            public abstract void OnBindViewHolder(ViewHolder holder, int position);

            public virtual void OnAttachedToRecyclerView(RecyclerView recyclerView)
            {
            }

            /// <summary>Changed items are bound again in place, the others keep their views (as on a device).</summary>
            private void Changed(int positionStart, int itemCount)
            {
                foreach (var owner in Owners.ToArray())
                {
                    owner.Rebind(positionStart, itemCount);
                }
            }

            private void Changed()
            {
                foreach (var owner in Owners.ToArray())
                {
                    owner.Rebuild();
                }
            }

            public void NotifyDataSetChanged() => Changed();

            public void NotifyItemChanged(int position) => Changed(position, 1);

            /// <summary>
            /// Inserts, removes and moves rebuild and rebind every item, so OnBindViewHolder runs
            /// for all positions, whereas the real list binds only the new items and shifts the
            /// positions of the rest.
            /// </summary>
            public void NotifyItemInserted(int position) => Changed();

            public void NotifyItemRemoved(int position) => Changed();

            public void NotifyItemRangeChanged(int positionStart, int itemCount) => Changed(positionStart, itemCount);

            public void NotifyItemRangeInserted(int positionStart, int itemCount) => Changed();

            public void NotifyItemRangeRemoved(int positionStart, int itemCount) => Changed();

            public void NotifyItemMoved(int fromPosition, int toPosition) => Changed();
        }

        public abstract class ViewHolder : Java.Lang.Object
        {
            private RecyclerView owner;
            private int position = NoPosition;

            protected ViewHolder(View itemView)
            {
                if (itemView == null)
                {
                    throw new Java.Lang.IllegalArgumentException("itemView may not be null");
                }
                ItemView = itemView;
            }

            public View ItemView { get; set; }

            public int ItemViewType { get; internal set; }

            public int AdapterPosition => owner != null ? position : NoPosition;

            public int LayoutPosition => position;

            public int Position => position;

            internal void Bind(RecyclerView recyclerView, int position)
            {
                owner = recyclerView;
                this.position = position;
            }

            internal void Unbind()
            {
                owner = null;
                position = NoPosition;
            }
        }

        public abstract class LayoutManager : Java.Lang.Object
        {
            internal RecyclerView RecyclerView;

            public virtual IParcelable OnSaveInstanceState() => null;

            public virtual void OnRestoreInstanceState(IParcelable state)
            {
            }
        }

        public abstract class OnScrollListener : Java.Lang.Object
        {
            public virtual void OnScrolled(RecyclerView recyclerView, int dx, int dy)
            {
            }

            public virtual void OnScrollStateChanged(RecyclerView recyclerView, int newState)
            {
            }
        }
    }

    public class LinearLayoutManager : RecyclerView.LayoutManager
    {
        private const string FirstPositionKey = "first_position";

        private int firstPosition;

        public LinearLayoutManager(Context context)
        {
        }

        public int FindFirstVisibleItemPosition()
        {
            int count = RecyclerView?.GetAdapter()?.ItemCount ?? 0;
            // The stored position is only clamped to the item count, not measured from views:
            // after ScrollToPosition(7) with 5 items this gives 4, while the real manager reports
            // the first item actually on screen.
            return count == 0 ? RecyclerView.NoPosition : Math.Min(firstPosition, count - 1);
        }

        public void ScrollToPosition(int position)
        {
            ScrollToPositionWithOffset(position, 0);
        }

        public void ScrollToPositionWithOffset(int position, int offset)
        {
            firstPosition = Math.Max(0, position);
            RecyclerView?.NotifyScrolled(0, 0);
        }

        public override IParcelable OnSaveInstanceState()
        {
            // The real manager saves its own SavedState parcelable, not a Bundle.
            var state = new Bundle();
            state.PutInt(FirstPositionKey, firstPosition);
            return state;
        }

        public override void OnRestoreInstanceState(IParcelable state)
        {
            if (state is Bundle bundle)
            {
                firstPosition = bundle.GetInt(FirstPositionKey, 0);
            }
        }
    }

    public class ItemTouchHelper : Java.Lang.Object
    {
        public const int Up = 1;
        public const int Down = 2;
        public const int Left = 4;
        public const int Right = 8;
        public const int Start = 16;
        public const int End = 32;
        public const int ActionStateIdle = 0;
        public const int ActionStateSwipe = 1;
        public const int ActionStateDrag = 2;

        private readonly Callback callback;
        private RecyclerView recyclerView;

        public ItemTouchHelper(Callback callback)
        {
            this.callback = callback;
        }

        public void AttachToRecyclerView(RecyclerView recyclerView)
        {
            if (this.recyclerView != null)
            {
                this.recyclerView.ItemTouchHelper = null;
            }
            this.recyclerView = recyclerView;
            if (recyclerView != null)
            {
                recyclerView.ItemTouchHelper = this;
            }
        }

        /// <summary>
        /// The user swipes the item at this position off the screen (to the left if the callback allows
        /// it, else to the right). Returns false when the callback allows no swipe for the item.
        /// </summary>
        public bool Swipe(int position)
        {
            var holder = recyclerView?.FindViewHolderForAdapterPosition(position);
            if (holder == null || !callback.IsItemViewSwipeEnabled)
            {
                return false;
            }
            int swipeFlags = (callback.GetMovementFlags(recyclerView, holder) >> 8) & 0xFF;
            int direction;
            if ((swipeFlags & (Left | Start)) != 0)
            {
                direction = (swipeFlags & Left) != 0 ? Left : Start;
            }
            else if ((swipeFlags & (Right | End)) != 0)
            {
                direction = (swipeFlags & Right) != 0 ? Right : End;
            }
            else
            {
                return false;
            }
            float width = Math.Max(holder.ItemView.Width, 1);
            float dx = direction == Left || direction == Start ? -width : width;
            var canvas = new Canvas();
            callback.OnChildDraw(canvas, recyclerView, holder, dx, 0, ActionStateSwipe, true);
            callback.OnSwiped(holder, direction);
            return true;
        }

        public abstract class Callback : Java.Lang.Object
        {
            public static int MakeMovementFlags(int dragFlags, int swipeFlags)
            {
                // The swipe bits (8 to 15) match the real layout, but the real one puts swipe|drag
                // in bits 0 to 7 and drag in bits 16 to 23, while this puts drag in bits 0 to 7
                // and swipe|drag in bits 16 to 23. For Up|Down = 3 and Start|End = 48 this gives 3
                // | 12288 | 3342336 = 3354627, and the real one gives 51 | 12288 | 196608 =
                // 208947. Swipe reads only bits 8 to 15, so it sees 48 either way.
                return (swipeFlags << 8) | dragFlags | ((swipeFlags | dragFlags) << 16);
            }

            public abstract int GetMovementFlags(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder);

            public abstract bool OnMove(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target);

            public abstract void OnSwiped(RecyclerView.ViewHolder viewHolder, int direction);

            public virtual bool IsLongPressDragEnabled => true;

            public virtual bool IsItemViewSwipeEnabled => true;

            public virtual void OnChildDraw(Canvas c, RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, float dX, float dY, int actionState, bool isCurrentlyActive)
            {
                viewHolder.ItemView.TranslationX = dX;
                viewHolder.ItemView.TranslationY = dY;
            }
        }
    }
}
