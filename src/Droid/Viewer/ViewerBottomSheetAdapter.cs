/*
 * Runs a two-page bottom sheet. Page 0 is a menu of actions: decisions, stamps, index data, store
 * and share. Page 1 is a list page with a back row above a RecyclerView fed by a
 * FragmentDataAdapter. Clicking an enabled menu row sets dataToDisplay, retitles the back label,
 * fills the list, calls fragment.SwitchBehaviour and smoothly pages to page 1. The back row calls
 * SwitchBehaviour and returns to page 0. The menu handlers and Reload use textBack and
 * fragmentDataAdapter, which exist only once page 1 has been instantiated. The sheet's behaviour
 * reads DataToDisplay to pick its peek height.
 */
using Android.Views;
using Android.Widget;
using System.Linq;
using Android.Runtime;
using Android.Graphics;
using Mobile4.Droid.Util;
using System;
using Mobile4.Droid.ResultList;
using System.Collections.Generic;
using Mobile4.PlatformWrappers;
using AndroidX.Fragment.App;
using AndroidX.ViewPager.Widget;
using AndroidX.RecyclerView.Widget;
using Mobile4.Droid.Localization;

namespace Mobile4.Droid.Viewer
{
    internal class ViewerBottomSheetAdapter : PagerAdapter
    {
        /// <summary>
        /// Owning fragment; it supplies the activity, the per-row enabled flags, the pager and
        /// SwitchBehaviour.
        /// </summary>
        private ViewerBottomSheetFragment fragment;

        //private data
        private RecyclerView recyclerView;
        /// <summary>
        /// Created only when page 1 is instantiated, so Reload and the menu click handlers need
        /// page 1 to have been built first.
        /// </summary>
        private FragmentDataAdapter fragmentDataAdapter;

        //header
        private TextView textBack;

        //menu layout
        private TextView textDecisions;
        private ImageView imageDecision;
        private View decisionLayout;

        private TextView textStamps;
        private ImageView imageStamp;
        private View stampLayout;

        private TextView textIndexData;
        private ImageView imageIndexData;
        private View indexDataLayout;

        private TextView textStore;
        private ImageView imageStore;
        private View storeLayout;

        private TextView textShare;
        private ImageView imageShare;
        private View shareLayout;

        /// <summary>
        /// Which list page 1 shows; each menu handler assigns it before calling
        /// fragment.SwitchBehaviour, and ViewerBottomSheetBehavior reads it through DataToDisplay.
        /// </summary>
        private BottomSheetData dataToDisplay;

        public ViewerBottomSheetAdapter(ViewerBottomSheetFragment fragment, BottomSheetData dataToDisplay)
        {
            this.fragment = fragment;
            this.dataToDisplay = dataToDisplay;
        }

        /// <summary>
        /// Always two pages: the menu at position 0 and the data list at position 1.
        /// </summary>
        public override int Count => 2;

        internal BottomSheetData DataToDisplay => dataToDisplay;

        /// <summary>
        /// Refills the list for the current dataToDisplay with fresh data from the activity, using
        /// the same arguments as the matching menu click; any other value leaves the list
        /// unchanged.
        /// </summary>
        internal void Reload()
        {
            switch (dataToDisplay)
            {
                case BottomSheetData.Decisions:
                    fragmentDataAdapter.Update(fragment.Activity.WorkflowTask.Decisions.ToList());
                    break;
                case BottomSheetData.Stamps:
                    fragmentDataAdapter.Update(fragment.Activity.FileCabinet.Stamps.ToList(), fragment.Activity.AllowStamps, fragment.Activity.AllowSignatureStamps);
                    break;
                case BottomSheetData.StoreDialogs:
                    fragmentDataAdapter.Update(fragment.Activity.StoreDialogs.ToList(), fragment.Activity.FileCabinet.IntellixDialog?.Id);
                    break;
                case BottomSheetData.Share:
                    // Lists every DownloadTypeEnum value as a share option.
                    fragmentDataAdapter.Update(Enum.GetValues(typeof(DownloadTypeEnum)).Cast<DownloadTypeEnum>().ToList());
                    break;
            }
        }

        // Create the page for the given position.  The adapter is responsible
        // for adding the view to the container given here, although it only
        // must ensure this is done by the time it returns from
        // #finishUpdate(View).
        public override Java.Lang.Object InstantiateItem(ViewGroup container, int position)
        {
            View retView = null;
            // Position 0 builds the menu page; every other position builds the data page.
            if (position == 0)
            {
                // Inflated without a parent; the view is added to the container at the end of the
                // method.
                retView = Android.Views.LayoutInflater.From(((Fragment)fragment).Context).Inflate(Resource.Layout.viewer_bottom_sheet_view_menu_row, null);

                textDecisions = retView.FindViewById<TextView>(Resource.Id.text_decisions);
                textDecisions.Text = StringResources.decisions;
                imageDecision = retView.FindViewById<ImageView>(Resource.Id.image_decisions);
                imageDecision.SetBackgroundResource(Resource.Drawable.ic_decisions_edited);

                decisionLayout = retView.FindViewById<View>(Resource.Id.layout_decisions);
                // The decisions row is only shown for a valid workflow task; Gone removes it from
                // the layout entirely rather than leaving a blank row.
                if (fragment.Activity.WorkflowTask != null && fragment.Activity.WorkflowTask.IsValid)
                {
                    decisionLayout.Visibility = ViewStates.Visible;
                    // DecisionsEnabled is checked again at click time, since it may have changed
                    // after UpdateMenuLayout last ran.
                    decisionLayout.Click += (sender, e) =>
                    {
                        if (fragment.DecisionsEnabled)
                        {
                            dataToDisplay = BottomSheetData.Decisions;
                            textBack.Text = StringResources.decisions;
                            fragmentDataAdapter.Update(fragment.Activity.WorkflowTask.Decisions.ToList());
                            fragment.SwitchBehaviour();
                            // Smoothly scrolls to the data page, now filled with decisions.
                            fragment.Pager.SetCurrentItem(1, true);
                        }
                    };
                }
                else
                {
                    decisionLayout.Visibility = ViewStates.Gone;
                }

                textStamps = retView.FindViewById<TextView>(Resource.Id.text_stamps);
                textStamps.Text = StringResources.stamps;
                imageStamp = retView.FindViewById<ImageView>(Resource.Id.image_stamps);
                imageStamp.SetBackgroundResource(Resource.Drawable.ic_stamps);

                stampLayout = retView.FindViewById<View>(Resource.Id.layout_stamps);
                // Stamps are offered for any valid file cabinet, basket or not.
                if (fragment.Activity.FileCabinet != null && fragment.Activity.FileCabinet.IsValid)
                {
                    stampLayout.Visibility = ViewStates.Visible;
                    stampLayout.Click += (sender, e) =>
                    {
                        if (fragment.StampsEnabled)
                        {
                            dataToDisplay = BottomSheetData.Stamps;
                            textBack.Text = StringResources.stamps;
                            fragmentDataAdapter.Update(fragment.Activity.FileCabinet.Stamps.ToList(), fragment.Activity.AllowStamps, fragment.Activity.AllowSignatureStamps);
                            fragment.SwitchBehaviour();
                            fragment.Pager.SetCurrentItem(1, true);
                        }
                    };
                }
                else
                {
                    stampLayout.Visibility = ViewStates.Gone;
                }

                textIndexData = retView.FindViewById<TextView>(Resource.Id.text_index_data);
                textIndexData.Text = StringResources.edit_index_entries;
                imageIndexData = retView.FindViewById<ImageView>(Resource.Id.image_index_data);
                imageIndexData.SetBackgroundResource(Resource.Drawable.ic_outline_create_24px);

                indexDataLayout = retView.FindViewById<View>(Resource.Id.layout_index_data);
                // Index data is offered only for a non-basket cabinet and store only for a basket,
                // so at most one of the two rows is visible.
                if (fragment.Activity.FileCabinet != null && fragment.Activity.FileCabinet.IsValid && !fragment.Activity.FileCabinet.IsBasket)
                {
                    indexDataLayout.Visibility = ViewStates.Visible;
                    indexDataLayout.Click += (sender, e) =>
                    {
                        // Hands index editing to the activity instead of switching to page 1.
                        fragment.Activity.OnChangeIndexDataClick();
                    };
                }
                else
                {
                    indexDataLayout.Visibility = ViewStates.Gone;
                }

                textStore = retView.FindViewById<TextView>(Resource.Id.text_store);
                textStore.Text = StringResources.store;
                imageStore = retView.FindViewById<ImageView>(Resource.Id.image_store);
                imageStore.SetBackgroundResource(Resource.Drawable.ic_store);

                storeLayout = retView.FindViewById<View>(Resource.Id.layout_store);
                if (fragment.Activity.FileCabinet != null && fragment.Activity.FileCabinet.IsValid && fragment.Activity.FileCabinet.IsBasket)
                {
                    storeLayout.Visibility = ViewStates.Visible;
                    storeLayout.Click += (sender, e) =>
                    {
                        if (fragment.StoreEnabled)
                        {
                            List<DialogWrapper> storeDialogs = fragment.Activity.StoreDialogs;
                            // With exactly one store dialog it is chosen directly. With zero or
                            // two or more dialogs the list page opens; for zero dialogs that list
                            // is empty.
                            if (storeDialogs.Count == 1)
                            {
                                fragment.OnMenuItemClick(storeDialogs.First());
                            }
                            else
                            {
                                dataToDisplay = BottomSheetData.StoreDialogs;
                                textBack.Text = StringResources.store_dialogs;
                                // Passes the cabinet's IntellixDialog id, or null when it has
                                // none, along with the dialogs.
                                fragmentDataAdapter.Update(storeDialogs.ToList(), fragment.Activity.FileCabinet.IntellixDialog?.Id);
                                fragment.SwitchBehaviour();
                                fragment.Pager.SetCurrentItem(1, true);
                            }
                        }
                    };
                }
                else
                {
                    storeLayout.Visibility = ViewStates.Gone;
                }

                textShare = retView.FindViewById<TextView>(Resource.Id.text_share);
                textShare.Text = StringResources.share;
                imageShare = retView.FindViewById<ImageView>(Resource.Id.image_share);
                imageShare.SetBackgroundResource(Resource.Drawable.ic_share);

                shareLayout = retView.FindViewById<View>(Resource.Id.layout_share);
                if (fragment.Activity.FileCabinet != null && fragment.Activity.FileCabinet.IsValid)
                {
                    shareLayout.Visibility = ViewStates.Visible;
                    shareLayout.Click += (sender, e) =>
                    {
                        if (fragment.ShareEnabled)
                        {
                            dataToDisplay = BottomSheetData.Share;
                            textBack.Text = StringResources.share;
                            fragmentDataAdapter.Update(Enum.GetValues(typeof(DownloadTypeEnum)).Cast<DownloadTypeEnum>().ToList());
                            fragment.SwitchBehaviour();
                            fragment.Pager.SetCurrentItem(1, true);
                        }
                    };
                }
                else
                {
                    shareLayout.Visibility = ViewStates.Gone;
                }

                // Applies the enabled flags after all rows exist, so disabled rows start faded and
                // unclickable.
                UpdateMenuLayout();
            }
            else
            {
                // Data page: a back row with a title, over the list of items.
                retView = Android.Views.LayoutInflater.From(((Fragment)fragment).Context).Inflate(Resource.Layout.viewer_bottom_sheet_view_data_row, null);

                textBack = retView.FindViewById<TextView>(Resource.Id.text_back);

                recyclerView = retView.FindViewById<RecyclerView>(Resource.Id.recyclerView);
                // Items are laid out as a vertical linear list.
                var layoutManager = new LinearLayoutManager(((Fragment)fragment).Context);
                RelativeLayout.LayoutParams lp = (RelativeLayout.LayoutParams)recyclerView.LayoutParameters;
                recyclerView.SetLayoutManager(layoutManager);

                fragmentDataAdapter = new FragmentDataAdapter();
                recyclerView.SetAdapter(fragmentDataAdapter);
                // A tap on any list item is forwarded to the fragment, whatever kind of data is
                // shown.
                fragmentDataAdapter.ItemClick += (sender, item) => fragment.OnMenuItemClick(item);

                View btnBack = retView.FindViewById<View>(Resource.Id.layout_back);
                // Returning to the menu leaves dataToDisplay and the list contents as they were.
                btnBack.Click += (sender, e) =>
                {
                    fragment.SwitchBehaviour();
                    fragment.Pager.SetCurrentItem(0, true);
                };
            }

            // Per the PagerAdapter contract, the view is added here and returned as the page's key
            // object.
            container.AddView(retView);
            return retView;
        }

        /// <summary>
        /// Can run before page 0 exists; the overload below skips any row view that is still null.
        /// </summary>
        internal void UpdateMenuLayout()
        {
            UpdateMenuLayout(textDecisions, imageDecision, decisionLayout, fragment.DecisionsEnabled);
            UpdateMenuLayout(textStamps, imageStamp, stampLayout, fragment.StampsEnabled);
            UpdateMenuLayout(textIndexData, imageIndexData, indexDataLayout, fragment.IndexDataEnabled);
            UpdateMenuLayout(textStore, imageStore, storeLayout, fragment.StoreEnabled);
            UpdateMenuLayout(textShare, imageShare, shareLayout, fragment.ShareEnabled);
        }

        private void UpdateMenuLayout(TextView textView, ImageView imageView, View layout, bool enabled)
        {
            if (textView != null)
            {
                // Enabled rows draw at 0.87 opacity and disabled rows at 0.54.
                textView.Alpha = enabled ? 0.87f : 0.54f;
            }

            if (imageView != null)
            {
                imageView.Alpha = enabled ? 0.87f : 0.54f;
            }

            if (layout != null)
            {
                if (enabled)
                {
                    // An enabled row is clickable and shows a ripple; a disabled row is not
                    // clickable and gets a plain white background.
                    layout.Clickable = true;
                    layout.SetBackgroundResource(Resource.Drawable.ripple_effect_15_no_padding);
                }
                else
                {
                    layout.Clickable = false;
                    layout.SetBackgroundColor(Color.White);
                }
            }
        }

        // Determines whether a page View is associated with a specific key object
        // as returned by instantiateItem(ViewGroup, int). This method is required
        // for a PagerAdapter to function properly.
        public override bool IsViewFromObject(View view, Java.Lang.Object obj)
        {
            // Each page view serves as its own key object, so identity comparison is enough.
            return view == obj;
        }

        // Remove a page for the given position. The adapter is responsible
        // for removing the view from its container, although it only must ensure
        // this is done by the time it returns from finishUpdate(View).
        public override void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object)
        {
            // The key object is the view added in InstantiateItem, so it can be removed directly.
            container.RemoveView((View)@object);
        }
    }
}
