/*
 * Shows a PopupWindow with the selectable list for an AbsSelectableFieldView and passes choices
 * back to it. ShowSelectList opens the popup in its initial loading state and asks the field to
 * update. Refresh dismisses the popup, reloads the shared adapter and reopens it sized to the new
 * items. Each open chooses one of three layouts: a focusable multi-select popup with a text
 * filter, a popup above the anchor, or one below it, with the filtering row on the side nearest
 * the anchor. Single-select taps leave through EntrySelected, and a multi-select popup hands its
 * selection to the field when dismissed.
 */
using System;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;
using Mobile4.Droid.Localization;
using Mobile4.Droid.Util;
using Java.Lang;
using System.Collections.Generic;

namespace Mobile4.Droid.DialogFields
{
    public class SelectListManager : Java.Lang.Object, ITextWatcher
    {
        private AbsSelectableFieldView field;

        /// <summary>
        /// Screen rectangle of the anchor view, recomputed on every open and on every multi-select
        /// redraw.
        /// </summary>
        private Rect anchorRect;

        /// <summary>
        /// Filtering rows above and below the list. Only the one next to the anchor is shown, or
        /// the top one with a text box in multi-select mode.
        /// </summary>
        private View filterTop;
        private View filterBottom;

        private View separatorTop;
        private View separatorBottom;

        private TextView labelFilteringTop;
        private TextView labelFilteringBottom;

        private SwitchCompat switchFilteringTop;
        private SwitchCompat switchFilteringBottom;

        private ProgressBar progressFilteringTop;
        private ProgressBar progressFilteringBottom;

        private ImageView multiSelectSearchIcon;
        private ImageView multiSelectClearIcon;
        private EditText multiSelectFilterText;

        private PopupWindow popupWindow; 
        /// <summary>
        /// Set around dismissals that only rebuild the popup, so that OnMultiSelectDismiss does not
        /// report the selection at those times.
        /// </summary>
        private bool suppressDismissCallbacks;
        private RecyclerView selectList;
        private SelectListAdapter selectListAdapter;

        /// <summary>
        /// Pixel sizes fixed once in the static constructor: the side margin, the gap to the
        /// anchor, the height of one row (also used for the filtering row) and the elevation
        /// allowance.
        /// </summary>
        private static int popupLeftMargin;
        private static int offsetTop;
        private static int itemHeight;
        private static int elevation;

        /// <summary>
        /// Their sum is the upper limit that an upward-opening popup is kept below.
        /// </summary>
        private static int actionBarHeight;
        private static int statusBarHeight;

        private static LayoutInflater layoutInflater;

        internal static readonly int Query_Limit = 100;

        /// <summary>
        /// Raised with the tapped text in single-select mode.
        /// </summary>
        internal event EventHandler<string> EntrySelected;

        internal SelectListManager(AbsSelectableFieldView field)
        {
            this.field = field;

            // The adapter lives as long as this manager. The popup and its views are rebuilt after
            // CloseSelectList, but they reuse this adapter.
            selectListAdapter = new SelectListAdapter(this.field.IsMultiSelect);
            selectListAdapter.ItemClick += OnItemClick;
        }

        /// <summary>
        /// Runs once, on first use of the type, so all sizes come from whichever activity is
        /// current at that moment.
        /// </summary>
        static SelectListManager()
        {
            popupLeftMargin = (int)Util.Util.PxFromDp(BaseActivity.CurrentActivity, 16);
            offsetTop = (int)Util.Util.PxFromDp(BaseActivity.CurrentActivity, 8);
            itemHeight = (int)Util.Util.PxFromDp(BaseActivity.CurrentActivity, 48);
            elevation = (int)Util.Util.PxFromDp(BaseActivity.CurrentActivity, 4);
            layoutInflater = (LayoutInflater)BaseActivity.CurrentActivity.GetSystemService(Context.LayoutInflaterService);

            // Reads the theme's action bar size. Recycle must follow the read so the TypedArray is
            // returned.
            TypedArray styledAttributes = BaseActivity.CurrentActivity.Theme.ObtainStyledAttributes(new int[] { Android.Resource.Attribute.ActionBarSize });
            actionBarHeight = (int)styledAttributes.GetDimension(0, 0);
            styledAttributes.Recycle();

            // Looks up the platform status bar height and falls back to 25 passed through PxFromDp
            // when that resource is missing.
            var resourceId = BaseActivity.CurrentActivity.Resources.GetIdentifier("status_bar_height", "dimen", "android");
            if (resourceId > 0)
            {
                statusBarHeight = BaseActivity.CurrentActivity.Resources.GetDimensionPixelSize(resourceId);
            }
            else
            {
                statusBarHeight = (int)Util.Util.PxFromDp(BaseActivity.CurrentActivity, 25);
            }
        }

        /// <summary>
        /// Opens in the initial state, in which the progress bar takes the place of the filtering
        /// switch, then asks the field to update the list.
        /// </summary>
        internal void ShowSelectList()
        {
            OpenSelectList(initialOpen: true);
            field.UpdateSelectList();
        }

        private void OpenSelectList(bool initialOpen = false)
        {
            if (popupWindow == null)
            {
                popupWindow = new PopupWindow();

                // The popup spans the container width less the side margin on both sides, which
                // matches the x offset later passed to ShowAtLocation.
                var width = field.Container.Width - popupLeftMargin * 2;
                popupWindow.Width = width;

                popupWindow.Height = ViewGroup.LayoutParams.WrapContent;
                popupWindow.Touchable = true;
                // Not focusable by default, so the popup does not take input focus; the
                // multi-select layout turns this on for its filter text.
                popupWindow.Focusable = false;
                popupWindow.OutsideTouchable = false;

                var view = layoutInflater.Inflate(Resource.Layout.selectListPopupView, null);

                selectList = view.FindViewById<RecyclerView>(Resource.Id.SelectListPopupViewRecycler);
                selectList.SetLayoutManager(new LinearLayoutManager(BaseActivity.CurrentActivity));
                selectList.SetAdapter(selectListAdapter);

                filterTop = view.FindViewById<View>(Resource.Id.SelectListPopupViewFilteringTop);
                filterBottom = view.FindViewById<View>(Resource.Id.SelectListPopupViewFilteringBottom);

                separatorTop = view.FindViewById<View>(Resource.Id.SelectListPopupViewSeparatorTop);
                separatorBottom = view.FindViewById<View>(Resource.Id.SelectListPopupViewSeparatorBottom);

                labelFilteringTop = view.FindViewById<TextView>(Resource.Id.SelectListPopupViewFilteringLabelTop);
                labelFilteringBottom = view.FindViewById<TextView>(Resource.Id.SelectListPopupViewFilteringLabelBottom);
                switchFilteringTop = view.FindViewById<SwitchCompat>(Resource.Id.SelectListPopupViewFilteringSwitchTop);
                switchFilteringBottom = view.FindViewById<SwitchCompat>(Resource.Id.SelectListPopupViewFilteringSwitchBottom);
                progressFilteringTop = view.FindViewById<ProgressBar>(Resource.Id.SelectListPopupViewFilteringProgressTop);
                progressFilteringBottom = view.FindViewById<ProgressBar>(Resource.Id.SelectListPopupViewFilteringProgressBottom);

                multiSelectSearchIcon = view.FindViewById<ImageView>(Resource.Id.SelectListPopupViewFilteringSearchIcon);
                multiSelectClearIcon = view.FindViewById<ImageView>(Resource.Id.SelectListPopupViewFilteringClearIcon);
                multiSelectFilterText = view.FindViewById<EditText>(Resource.Id.SelectListPopupViewFilteringText);

                // The clear icon closes the popup, which in multi-select mode triggers
                // OnMultiSelectDismiss.
                multiSelectClearIcon.Click += (sender, e) =>
                {
                    popupWindow.Dismiss();
                };

                popupWindow.ContentView = view;
                popupWindow.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));
                popupWindow.AnimationStyle = Android.Resource.Style.AnimationDialog;

                labelFilteringTop.Text = StringResources.filtering;
                labelFilteringBottom.Text = StringResources.filtering;

                // Both switches start checked when the field defaults to filtering. The handlers
                // are attached afterwards, so setting the switches here triggers no update.
                if (field.ShowFiltering)
                {
                    if (field.DefaultFiltering)
                    {
                        switchFilteringTop.Checked = true;
                        switchFilteringBottom.Checked = true;
                    }

                    switchFilteringTop.CheckedChange += OnSwitchFilteringCheck;
                    switchFilteringBottom.CheckedChange += OnSwitchFilteringCheck;
                }
            }

            // The height of the visible display frame bounds the space below the anchor.
            var containerRect = new Rect();
            field.Container.GetWindowVisibleDisplayFrame(containerRect);
            int containerHeight = containerRect.Height();

            int[] anchorLocation = new int[2];
            field.AnchorView.GetLocationOnScreen(anchorLocation);

            anchorRect = new Rect(anchorLocation[0], anchorLocation[1],
                anchorLocation[0] + field.AnchorView.Width, anchorLocation[1] + field.AnchorView.Height);

            // The space above the anchor is measured from below the status bar and action bar.
            int containerOffsetTop = actionBarHeight + statusBarHeight;

            int remainingTop = (anchorRect.Top - containerOffsetTop);
            int remainingBottom = (containerHeight - anchorRect.Bottom);

            // Example: with 5 items, itemHeight 48 and elevation 4, this is 244, and it becomes
            // 292 once the filtering row is added.
            int requiredHeight = selectListAdapter.ItemCount * itemHeight + elevation;

            // The initial open always reserves this row, because the row holds the progress bar.
            if (initialOpen || field.ShowFiltering)
            {
                requiredHeight += itemHeight;
            }

            int posY = 0;

            // Every open starts with all optional pieces hidden, because the views are reused
            // between opens.
            separatorTop.Visibility = ViewStates.Gone;
            separatorBottom.Visibility = ViewStates.Gone;

            multiSelectSearchIcon.Visibility = ViewStates.Gone;
            multiSelectClearIcon.Visibility = ViewStates.Gone;
            multiSelectFilterText.Visibility = ViewStates.Gone;

            // Multi-select after the initial load: the popup reaches from the status bar down, has
            // a text filter on top, and becomes focusable so that the text box can take typing.
            if (field.IsMultiSelect && !initialOpen)
            {
                filterTop.Visibility = ViewStates.Visible;
                separatorTop.Visibility = ViewStates.Visible;

                labelFilteringTop.Visibility = ViewStates.Gone;
                switchFilteringTop.Visibility = ViewStates.Gone;

                multiSelectSearchIcon.Visibility = ViewStates.Visible;
                multiSelectClearIcon.Visibility = ViewStates.Visible;
                multiSelectFilterText.Visibility = ViewStates.Visible;
                // This manager receives the text changes and forwards them to the adapter's
                // Filter.
                multiSelectFilterText.AddTextChangedListener(this);

                filterBottom.Visibility = ViewStates.Gone;


                posY = statusBarHeight;

                // The height covers the space above and below the anchor, plus one row height and
                // the action bar height.
                popupWindow.Height = remainingTop + remainingBottom + itemHeight + actionBarHeight;
                selectList.LayoutParameters.Height = popupWindow.Height - elevation;

                progressFilteringTop.Visibility = ViewStates.Gone;

                popupWindow.Focusable = true;

                // Removing the handler before adding it keeps a single subscription when the popup
                // is reopened.
                popupWindow.DismissEvent -= OnMultiSelectDismiss;
                popupWindow.DismissEvent += OnMultiSelectDismiss;
            }
            else if (remainingTop > remainingBottom)
            {
                // More room above: open upward, with the filtering row at the bottom next to the
                // anchor. Less than one row of room gives a zero-height popup.
                if (remainingTop < itemHeight)
                {
                    popupWindow.Height = 0;
                }
                else
                {
                    filterTop.Visibility = ViewStates.Gone;

                    if (initialOpen || field.ShowFiltering)
                    {
                        filterBottom.Visibility = ViewStates.Visible;

                        if (selectListAdapter.ItemCount > 0)
                        {
                            separatorBottom.Visibility = ViewStates.Visible;
                        }
                    }
                    else
                    {
                        filterBottom.Visibility = ViewStates.Gone;
                    }

                    // The popup's top is the anchor top less the needed height and the gap.
                    // Example: anchor top 900, requiredHeight 292 and offsetTop 8 give 600.
                    posY = anchorRect.Top - requiredHeight - offsetTop;

                    // When that top would reach under the bars, it is pinned there and the popup
                    // shrinks to the space left, which gives the list a shorter height.
                    if (posY < containerOffsetTop)
                    {
                        posY = containerOffsetTop;
                        popupWindow.Height = anchorRect.Top - containerOffsetTop - offsetTop;
                        selectList.LayoutParameters.Height = popupWindow.Height - itemHeight - elevation - offsetTop;
                    }
                    else
                    {
                        popupWindow.Height = requiredHeight;
                        selectList.LayoutParameters.Height = popupWindow.Height - itemHeight - elevation;

                        // With no items the list collapses to zero height and the popup moves up
                        // by twice the elevation. Otherwise the gap is added to the height, so the
                        // popup's bottom meets the anchor top.
                        if (selectListAdapter.ItemCount == 0)
                        {
                            posY -= (elevation * 2);
                            selectList.LayoutParameters.Height = 0;
                        }
                        else
                        {
                            popupWindow.Height += offsetTop;
                            selectList.LayoutParameters.Height = popupWindow.Height - itemHeight - elevation - offsetTop;
                        }
                    }

                    // Without a filtering row, that row's height goes to the list instead.
                    if (!initialOpen && !field.ShowFiltering)
                    {
                        selectList.LayoutParameters.Height += itemHeight;
                    }

                    // During the initial load the row shows only the progress bar; later opens
                    // show the label and the switch instead.
                    if (initialOpen)
                    {
                        labelFilteringBottom.Visibility = ViewStates.Gone;
                        switchFilteringBottom.Visibility = ViewStates.Gone;
                        progressFilteringBottom.Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        labelFilteringBottom.Visibility = ViewStates.Visible;
                        switchFilteringBottom.Visibility = ViewStates.Visible;
                        progressFilteringBottom.Visibility = ViewStates.Gone;
                    }
                }
            }
            else
            {
                // Otherwise open downward from the anchor bottom, with the filtering row on top
                // next to the anchor. Here too, less than one row of room gives a zero-height
                // popup.
                if (remainingBottom < itemHeight)
                {
                    popupWindow.Height = 0;
                }
                else
                {
                    filterBottom.Visibility = ViewStates.Gone;

                    if (initialOpen || field.ShowFiltering)
                    {
                        filterTop.Visibility = ViewStates.Visible;

                        if (selectListAdapter.ItemCount > 0)
                        {
                            separatorTop.Visibility = ViewStates.Visible;
                        }
                    }
                    else
                    {
                        filterTop.Visibility = ViewStates.Gone;
                    }

                    posY = anchorRect.Bottom;

                    // Cuts the height by the overflow past the visible frame. Example: anchor
                    // bottom 1500, requiredHeight 292 and frame height 1700 give 292 - 92 = 200.
                    if (anchorRect.Bottom + requiredHeight > containerHeight)
                    {
                        popupWindow.Height = requiredHeight - (anchorRect.Bottom + requiredHeight - containerHeight);
                    }
                    else
                    {
                        popupWindow.Height = requiredHeight;
                    }

                    // The list takes the popup height less the elevation, and also less one row
                    // when the filtering row is shown.
                    if (field.ShowFiltering)
                    {
                        selectList.LayoutParameters.Height = popupWindow.Height - itemHeight - elevation;
                    }
                    else
                    {
                        selectList.LayoutParameters.Height = popupWindow.Height - elevation;
                    }

                    if (initialOpen)
                    {
                        labelFilteringTop.Visibility = ViewStates.Gone;
                        switchFilteringTop.Visibility = ViewStates.Gone;
                        progressFilteringTop.Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        labelFilteringTop.Visibility = ViewStates.Visible;
                        switchFilteringTop.Visibility = ViewStates.Visible;
                        progressFilteringTop.Visibility = ViewStates.Gone;
                    }
                }
            }

            // x is the side margin. y is the computed top, or the status bar height in
            // multi-select mode.
            popupWindow.ShowAtLocation(field.AnchorView, GravityFlags.NoGravity, popupLeftMargin, posY);
        }

        /// <summary>
        /// Does nothing before the first open. The dismissal is flagged so that a multi-select
        /// popup does not report its selection. The adapter is then reloaded and the popup reopened
        /// in its normal, non-initial state, sized to the new items.
        /// </summary>
        internal void Refresh(List<string> entries, List<string> suggestions, List<string> selectedEntries = null)
        {
            if (popupWindow == null)
            {
                return;
            }

            suppressDismissCallbacks = true;
            popupWindow.Dismiss();
            suppressDismissCallbacks = false;
            selectListAdapter.Clear();
            selectListAdapter.AddEntries(entries, suggestions, selectedEntries);

            OpenSelectList();
        }

        /// <summary>
        /// Multi-select popups are resized in place to fit the current anchor and frame.
        /// Single-select popups are dismissed and then reopened 250 ms later through the anchor
        /// view's message queue.
        /// </summary>
        internal void Redraw()
        {
            if (IsShowing)
            {
                if (field.IsMultiSelect)
                {
                    var containerRect = new Rect();
                    field.Container.GetWindowVisibleDisplayFrame(containerRect);
                    int containerHeight = containerRect.Height();

                    int[] anchorLocation = new int[2];
                    field.AnchorView.GetLocationOnScreen(anchorLocation);

                    anchorRect = new Rect(anchorLocation[0], anchorLocation[1],
                        anchorLocation[0] + field.AnchorView.Width, anchorLocation[1] + field.AnchorView.Height);

                    int remainingTop = (anchorRect.Top - statusBarHeight);
                    int remainingBottom = (containerHeight - anchorRect.Bottom);

                    int requiredHeight = remainingTop + remainingBottom + itemHeight;

                    selectList.LayoutParameters.Height = requiredHeight - elevation;
                    popupWindow.Update(popupWindow.Width, requiredHeight);
                }
                else
                {
                    popupWindow.Dismiss();

                    field.AnchorView.PostDelayed(() =>
                    {
                        OpenSelectList();
                    }, 250);
                }
            }
        }

        /// <summary>
        /// Clears the adapter and drops the popup, so the next open builds fresh views. The
        /// dismissal here is not suppressed.
        /// </summary>
        internal void CloseSelectList()
        {
            if (popupWindow == null)
            {
                return;
            }

            selectListAdapter.Clear();

            if (popupWindow.IsShowing)
            {
                popupWindow.Dismiss();
            }

            popupWindow = null;
        }

        private void OnItemClick(object sender, string entry)
        {
            EntrySelected?.Invoke(this, entry);
        }

        /// <summary>
        /// Skipped during Refresh. Otherwise the adapter's selected texts go to the field, and then
        /// the field is told that the list closed.
        /// </summary>
        private void OnMultiSelectDismiss(object sender, EventArgs e)
        {
            if (suppressDismissCallbacks)
            {
                return;
            }

            (field as MultiSelectFieldView).OnMultiEntrySelected(selectListAdapter.SelectedItems);
            field.OnMultiSelectListDismissed();
        }

        /// <summary>
        /// Mirrors the toggled switch onto the other one, unsubscribing that one meanwhile so the
        /// mirrored change does not call back here and update twice. Then it asks the field to
        /// update the list once.
        /// </summary>
        private void OnSwitchFilteringCheck(object sender, EventArgs e)
        {
            if (sender.Equals(switchFilteringTop))
            {
                switchFilteringBottom.CheckedChange -= OnSwitchFilteringCheck;
                switchFilteringBottom.Checked = switchFilteringTop.Checked;
                switchFilteringBottom.CheckedChange += OnSwitchFilteringCheck;
            }
            else
            {
                switchFilteringTop.CheckedChange -= OnSwitchFilteringCheck;
                switchFilteringTop.Checked = switchFilteringBottom.Checked;
                switchFilteringTop.CheckedChange += OnSwitchFilteringCheck;
            }

            field.UpdateSelectList();
        }

        internal bool IsShowing
        {
            get
            {
                return (popupWindow != null && popupWindow.IsShowing);
            }
        }

        /// <summary>
        /// Reading only the top switch is enough, because OnSwitchFilteringCheck keeps both
        /// switches in the same state.
        /// </summary>
        internal bool IsFiltering
        {
            get
            {
                return switchFilteringTop.Checked;
            }
        }


        /// <summary>
        /// Refilters after each edit, using the full current text as the prefix.
        /// </summary>
        public void AfterTextChanged(IEditable s)
        {
            selectListAdapter.Filter(multiSelectFilterText.Text);
        }

        public void BeforeTextChanged(ICharSequence s, int start, int count, int after)
        {
        }

        public void OnTextChanged(ICharSequence s, int start, int before, int count)
        {
        }
    }
}
