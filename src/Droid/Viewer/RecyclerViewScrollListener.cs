/*
 * Forwards every RecyclerView scroll to FastScrollerView.UpdateFromScroll, so the thumb and the
 * page counter follow the list.
 */
using AndroidX.RecyclerView.Widget;

namespace Mobile4.Droid.Viewer
{
    public class RecyclerViewScrollListener : RecyclerView.OnScrollListener
	{
		private FastScrollerView fastScrollerView;

		public RecyclerViewScrollListener(FastScrollerView fastScrollerView) {
			this.fastScrollerView = fastScrollerView;
		}

        public override void OnScrolled(RecyclerView recyclerView, int dx, int dy)
        {
			base.OnScrolled (recyclerView, dx, dy);

			fastScrollerView.UpdateFromScroll ();
		}
	}
}
