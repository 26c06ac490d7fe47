// Stands in for the XamarinItemTouchHelper library: a swipe/drag callback that hands moves and
// dismissals to an adapter implementing IItemTouchHelperAdapter.
using AndroidX.RecyclerView.Widget;

namespace XamarinItemTouchHelper
{
    public interface IItemTouchHelperAdapter
    {
        bool OnItemMove(int fromPosition, int toPosition);
        void OnItemDismiss(int position);
    }

    public class SimpleItemTouchHelperCallback : ItemTouchHelper.Callback
    {
        private readonly IItemTouchHelperAdapter adapter;
        private bool longPressDragEnabled = true;

        public SimpleItemTouchHelperCallback(IItemTouchHelperAdapter adapter)
        {
            this.adapter = adapter;
        }

        public void SetLongPressDragEnabled(bool enabled)
        {
            longPressDragEnabled = enabled;
        }

        public override bool IsLongPressDragEnabled => longPressDragEnabled;

        public override int GetMovementFlags(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder)
        {
            int dragFlags = ItemTouchHelper.Up | ItemTouchHelper.Down;
            int swipeFlags = ItemTouchHelper.Start | ItemTouchHelper.End;
            return MakeMovementFlags(dragFlags, swipeFlags);
        }

        public override bool OnMove(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target)
        {
            if (viewHolder.ItemViewType != target.ItemViewType)
            {
                return false;
            }
            return adapter.OnItemMove(viewHolder.AdapterPosition, target.AdapterPosition);
        }

        public override void OnSwiped(RecyclerView.ViewHolder viewHolder, int direction)
        {
            adapter.OnItemDismiss(viewHolder.AdapterPosition);
        }
    }
}
