/*
 * Provides a draggable thumb with a page-number label beside a RecyclerView of document pages. For
 * each section it keeps the top offset of every page, computed as screen width times the page's
 * aspect ratio plus a separator. adapterMaxOffset holds the total content height minus the
 * viewport height. As the list scrolls, RecyclerViewScrollListener calls UpdateFromScroll, which
 * moves the thumb in proportion. Dragging the thumb maps its Y back to a page and in-page offset
 * in ScrollRecyclerView. SetRecyclerView must run before any scroll or touch event, because those
 * use recyclerView, layoutManager and sectionId; later page blocks from the adapter add more
 * offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

using AndroidX.RecyclerView.Widget;

using Mobile4.Droid.Util;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.Viewer
{
	public class FastScrollerView : LinearLayout
	{
		/// <summary>
		/// The position is the 0-based page being dragged to; -1 is sent when the finger lifts or
		/// the gesture is cancelled.
		/// </summary>
		public delegate void FastScrollEventHandler(object sender, int position);

		public event FastScrollEventHandler OnFastScrollEvent;


		private string sectionId;

		/// <summary>
		/// Thumb Y minus the finger's raw Y at touch-down, so the thumb keeps the same grab point
		/// while moving.
		/// </summary>
		private float dY;
		private int position;
		private int screenWidth;
		/// <summary>
		/// Per section id, the top pixel offset of each page in the order added; entries survive
		/// later SetRecyclerView calls until Clear, so returning to a section skips rebuilding the
		/// table.
		/// </summary>
		private Dictionary<string, List<float>> sectionOffsets;
		private int adapterMaxOffset;
		/// <summary>
		/// Viewport height currently subtracted from adapterMaxOffset; it is added back before new
		/// pages are appended, so the subtraction applies only once.
		/// </summary>
		private int viewportHeightSubtracted;
		private int scrollerMaxOffset;
		private int scrollerHeight;
		private int separatorHeight;
		private TextView textCounter;

		private RecyclerView recyclerView;
		private LinearLayoutManager layoutManager;
		private RecyclerViewScrollListener scrollListener;
		private Context context;
				
		public FastScrollerView (Context context, IAttributeSet attrs)
			: base (context, attrs)
		{
			this.context = context;
			Initialize();
		}

		public FastScrollerView (Context context, IAttributeSet attrs, int defStyle)
			: base (context, attrs, defStyle)
		{
			this.context = context;
			Initialize();
		}

		private void Initialize() {
			// One background bitmap is cut into three strips: the left 16dp is the indicator, the
			// right 2dp is the edge, and the middle sits behind the counter text. At density 2
			// with a 60px bitmap, that gives 0–32, 32–56 and 56–60.
			int indicatorWidth = (int)Util.Util.PxFromDp(context, 16);
			int separatorWidth = (int)Util.Util.PxFromDp(context, 2);
			
			Bitmap upper = BitmapFactory.DecodeResource(Resources, Resource.Drawable.vscroll_ic_bg2);
			Bitmap indicator = Bitmap.CreateBitmap(upper, 0, 0, indicatorWidth, upper.Height);
			Bitmap separator = Bitmap.CreateBitmap(upper, upper.Width - separatorWidth, 0, separatorWidth, upper.Height);
			Bitmap lower = Bitmap.CreateBitmap(upper, indicatorWidth, 0, upper.Width - separatorWidth - indicatorWidth, upper.Height);

			Orientation = Orientation.Horizontal;

			ImageView upperView = new ImageView (context);
			upperView.SetImageBitmap(indicator);
			upperView.LayoutParameters = new LayoutParams (indicator.Width, indicator.Height);
			AddView (upperView);

			int textPaddingLeft = (int)Util.Util.PxFromDp (context, 2);
			int textPaddingRight = (int)Util.Util.PxFromDp(context, 8);
			this.textCounter = new TextView (context);
			this.textCounter.SetTextColor(Color.Black);
			this.textCounter.Gravity = GravityFlags.CenterVertical;
			this.textCounter.SetPadding(textPaddingLeft, 0, textPaddingRight, 0);
			this.textCounter.Background = new BitmapDrawable (Resources, lower);
			this.textCounter.LayoutParameters = new LayoutParams (LayoutParams.WrapContent, lower.Height);
			AddView (this.textCounter);

			ImageView lowerView = new ImageView (context);
			lowerView.SetImageBitmap(separator);
			lowerView.LayoutParameters = new LayoutParams (separator.Width, separator.Height);
			AddView (lowerView);

			position = 1;
			this.scrollerHeight = upper.Height;
			// Added to every page height in the offset table.
			this.separatorHeight = (int)Util.Util.PxFromDp(context, 4);
			// Used as the page width, as PageView.OnMeasure also sizes each page to screen width
			// times its aspect ratio.
			screenWidth = (int)Util.Util.GetScreenWidth(context);
			scrollListener = new RecyclerViewScrollListener (this);
			sectionOffsets = new Dictionary<string, List<float>> ();
		}

		public void SetRecyclerView(RecyclerView recyclerView, DocumentSectionWrapper section) {
			// Detaches from the previous list so the listener does not follow two RecyclerViews.
			if (this.recyclerView != null) {
				this.recyclerView.RemoveOnScrollListener (scrollListener);
			}

			this.recyclerView = recyclerView;
			this.recyclerView.AddOnScrollListener (scrollListener);
			layoutManager = this.recyclerView.GetLayoutManager () as LinearLayoutManager;

			(this.recyclerView.GetAdapter () as ViewerAdapter).OnPageBlockObtained += OnPageBlockObtained;

			this.scrollerMaxOffset = recyclerView.Height - scrollerHeight;

			// For an invalid section the listener and adapter hook stay attached, but sectionId
			// and the offsets keep their earlier values.
			if (!section.IsValid)
				return;
			adapterMaxOffset = 0;
			viewportHeightSubtracted = 0;
			sectionId = section.Id;
			// The section's offsets are already known, so only the maximum is rebuilt from the
			// last page's top plus its height. Example: last offset 5000, width 1080 and ratio 1.5
			// give 1620+4=1624, and with viewport 1800 the result is 5000+1624−1800=4824.
			if (sectionOffsets.ContainsKey (sectionId)) {
				var sizeList = sectionOffsets [sectionId];
				var lastWrapper = section.Pages [section.Pages.Count - 1];
				var hScaleFactor = lastWrapper.Height / lastWrapper.Width;
				var lastPageHeight = (int)(screenWidth * hScaleFactor) + separatorHeight;
				viewportHeightSubtracted = recyclerView.Height;
				adapterMaxOffset = ((int)sizeList[sizeList.Count - 1]) + lastPageHeight - viewportHeightSubtracted;
			} else {
				// A new section starts an empty table filled from the pages known now; further
				// blocks arrive through OnPageBlockObtained.
				sectionOffsets.Add(sectionId, new List<float>());
				var aspectRatios = section.Pages.Select(pageWrapper => (float)(pageWrapper.Height/pageWrapper.Width)).ToList();
				CalculateAdapterMaxOffset (aspectRatios);
			}

			UpdateFromScroll ();
		}

		public void Clear() {
			this.sectionOffsets.Clear ();
		}

		private void OnPageBlockObtained(List<float> aspectRatios) {
			// Locks the same object as ScrollRecyclerView, so a drag never maps against a
			// half-extended table; any running fling is stopped before the thumb is repositioned.
			lock (recyclerView) {
				recyclerView.StopScroll();
				
				CalculateAdapterMaxOffset (aspectRatios);
				
				UpdateFromScroll ();
			}
		}

		/// <summary>
		/// Adds offsets for the new pages after any existing ones. Because this runs again for
		/// every block, adapterMaxOffset grows with each added height, and the viewport height is
		/// subtracted only once from the total.
		/// </summary>
		private void CalculateAdapterMaxOffset(List<float> aspectRatios) {
			float sizeSoFar = 0;
			List<float> sizeList = sectionOffsets [sectionId];
			// Example with viewport 1800: two pages of 1624 give offsets [0,1624] and max
			// 3248−1800=1448. A later block of one page adds 1800 back (3248), appends offset 3248
			// and leaves 4872−1800=3072.
			adapterMaxOffset += viewportHeightSubtracted;
			if (sizeList.Count > 0)
				sizeSoFar = adapterMaxOffset;

			foreach (var hScaleFactor in aspectRatios) {
				var height = (int)(screenWidth * hScaleFactor);
				height += separatorHeight;
				sizeList.Add (sizeSoFar);

				sizeSoFar += height;
				adapterMaxOffset += height;
			}

			viewportHeightSubtracted = recyclerView.Height;
			adapterMaxOffset -= viewportHeightSubtracted;
		}

		public void UpdateFromScroll() {
			if (recyclerView.ChildCount == 0 || recyclerView.GetChildAt(0) == null)
				return;
			int firstVisibleItemPosition = layoutManager.FindFirstVisibleItemPosition ();
			View firstVisibleItem = recyclerView.GetChildAt (0);
			int firstChildTop = firstVisibleItem.Top;
			int firstChildBottom = firstVisibleItem.Bottom;
			// The counter shows the next page once the first visible child's bottom is above the
			// list's middle. With height 1800 and bottom 700, index 3 shows "5" and not "4".
			if (firstChildBottom < recyclerView.Height / 2)
				textCounter.Text = (firstVisibleItemPosition + 2).ToString ();
			else
				textCounter.Text = (firstVisibleItemPosition + 1).ToString ();
			// Content offset is how far the first child's top is above the list, plus that page's
			// table offset; index 0 needs no table value, and pages beyond the table add nothing.
			var y = firstChildTop * -1;
			if (firstVisibleItemPosition > 0 && sectionOffsets.ContainsKey (sectionId) && firstVisibleItemPosition < sectionOffsets [sectionId].Count) {
				y += (int)sectionOffsets [sectionId] [firstVisibleItemPosition];
			}
			// Maps content offset to thumb Y proportionally. With height 1800, thumb 120 and max
			// 1448, y 724 gives 1680×724/1448=840.
			var newY = ((recyclerView.Height - scrollerHeight) * y) / (float)adapterMaxOffset;
			this.SetY (newY);
		}

		public override bool OnTouchEvent(MotionEvent ev) {
			var action = ev.ActionMasked;
			switch (action) {
			case MotionEventActions.Down:
				// Touch-down stores the grab offset and switches the adapter to Fling. It also
				// removes the scroll listener, so scrolling caused by the drag does not move the
				// thumb back through UpdateFromScroll.
				dY = this.GetY() - ev.RawY;
				(recyclerView.GetAdapter () as ViewerAdapter).ViewerState = ViewerState.Fling;
				OnFastScrollEvent?.Invoke(this, position);
				recyclerView.RemoveOnScrollListener(scrollListener);
				break;
			case MotionEventActions.Move:
				var newY = ev.RawY + dY;
				// Clamps the thumb between 0 and scrollerMaxOffset.
				if (newY < 0)
					this.SetY (0);
				else if (newY > scrollerMaxOffset)
					this.SetY (scrollerMaxOffset);
				else
					this.SetY (newY);
				ScrollRecyclerView ();
				OnFastScrollEvent?.Invoke(this, position);
				break;
			case MotionEventActions.Up:
			case MotionEventActions.Cancel:
				(recyclerView.GetAdapter () as ViewerAdapter).ViewerState = ViewerState.Idle;
				OnFastScrollEvent?.Invoke(this, -1);
				recyclerView.AddOnScrollListener(scrollListener);
				break;
			default:
				return false;
			}
			return true;
		}

		private void ScrollRecyclerView() {
			lock (recyclerView) {
				recyclerView.StopScroll ();
				List<float> sizeList = sectionOffsets [sectionId];
				if (this.GetY () == scrollerMaxOffset) {
					position = sizeList.Count - 1;
					int yOffset = adapterMaxOffset * -1;
					((recyclerView.GetLayoutManager () as LinearLayoutManager)).ScrollToPositionWithOffset (position, yOffset);
				} else {
					var fY = this.GetY ();
					// Inverse of UpdateFromScroll: content offset = thumb Y × adapterMaxOffset /
					// track length.
					var newRecyclerViewY = (int)(fY * adapterMaxOffset / (recyclerView.Height - scrollerHeight));
					int nextSectionStart = 0;
					if (newRecyclerViewY > 0) {
						// Finds the page whose top lies before the offset: the first stored offset
						// not below it, minus one index. With [0,1624,3248], 2000 lands on index
						// 2, so page 1.
						if (newRecyclerViewY >= sizeList [sizeList.Count - 1]) {
							nextSectionStart = sizeList.Count - 1;
						} else {
							float nextItem = sizeList.First (o => o >= newRecyclerViewY);
							nextSectionStart = sizeList.IndexOf (nextItem) - 1;
						}
					}
					// The negative offset puts the page top that far above the viewport: 2000−1624
					// gives −376.
					var nextOffset = (int)(newRecyclerViewY - sizeList [nextSectionStart]) * -1;
					((recyclerView.GetLayoutManager () as LinearLayoutManager)).ScrollToPositionWithOffset (nextSectionStart, nextOffset);
					position = nextSectionStart;
					// The counter moves on when less than half the list height of the current page
					// is still visible; 1624−376=1248 is at least 900, so page 1 stays.
					if (nextSectionStart != sizeList.Count - 1) {
						float nextSectHeight = sizeList [nextSectionStart + 1] - sizeList [nextSectionStart];
						float rv = nextSectHeight + nextOffset;
						if (rv < recyclerView.Height/2) {
							position++;
						}
					}
				}

				textCounter.Text = (position + 1).ToString();
			}
		}

		public int CurrentPage {
			get {
				if (this.Visibility != ViewStates.Visible)
					return 0;
				// The 0-based page is read back from the 1-based counter text; it is 0 when the
				// scroller is hidden or the text does not parse.
				if (Int32.TryParse (textCounter.Text, out int currentPage))
					return currentPage - 1;
				return 0;
			}
		}
	}
}
