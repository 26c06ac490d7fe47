/*
 * Shows the viewer's action sheet as a non-swipeable two-page pager: the menu on page 0 and the
 * data list on page 1. SetupDialog derives which actions are enabled from login state, file
 * cabinet, workflow task and dialogs, then computes the heights that the custom behaviour uses for
 * each sheet state. The enabled-flag setters refresh the adapter and either return to the menu
 * page or reload the data page. Sheet type and data kind are saved in the instance state and read
 * back in OnCreateDialog, which runs before SetupDialog uses them.
 */
using System;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Google.Android.Material.BottomSheet;
using AndroidX.CoordinatorLayout.Widget;
using Mobile4.Connect;

namespace Mobile4.Droid.Viewer
{
    public class ViewerBottomSheetFragment : BottomSheetDialogFragment
    {
        #region Fields
        // SIZES
        static readonly int menuMinHeight = 16;
        static readonly int dataMinHeight = 56;
        static readonly int dialogsMinHeight = 80;
        static readonly int itemHeight = 48;
        static readonly int dialogItemHeight = 72;
        static readonly int maxItems = 6;
        static readonly int dialogMaxItems = 4;
        static readonly int itemBottomMargin = 8;
        // Data
        private ViewerActivity activity;
        private View contentView;
        private ViewerPager pager;
        private ViewerBottomSheetAdapter pagerAdapter;
        private ViewerBottomSheetBehavior behaviour;
        private bool stampsEnabled;
        private bool decisionsEnabled;
        private bool storeEnabled;
        private bool indexDataEnabled;
        private bool shareEnabled;
        private BottomSheetType type;
        private BottomSheetData data;
        #endregion
        #region Constructor
        /// <summary>
        /// Used when the system recreates the fragment; it assumes the current activity is a
        /// ViewerActivity and throws otherwise.
        /// </summary>
        public ViewerBottomSheetFragment()
        {
            activity = (ViewerActivity)BaseActivity.CurrentActivity;
        }
        public ViewerBottomSheetFragment(ViewerActivity activity)
        {
            this.activity = activity;
        }

        #endregion
        #region Dialog
        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            if (savedInstanceState != null)
            {
                // Defaults are Menu and Stamps when nothing was saved for a key.
                type = (BottomSheetType)savedInstanceState.GetInt("type", (int)BottomSheetType.Menu);
                data = (BottomSheetData)savedInstanceState.GetInt("data", (int)BottomSheetData.Stamps);
            }
            BottomSheetDialog dialog = (BottomSheetDialog)base.OnCreateDialog(savedInstanceState);
            return dialog;
        }
        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            // Set after the base call, which has to run first so the dialog's window exists.
            Dialog.Window.Attributes.WindowAnimations = Resource.Style.AnimationBottomSheet;
        }
        #endregion

        #region Methods
        public override void SetupDialog(Dialog dialog, int style)
        {
            base.SetupDialog(dialog, style);
            // Enabled
            stampsEnabled = !BaseActivity.isConnecting && Connector.Instance.IsLoggedIn &&
                activity.FileCabinet != null && activity.FileCabinet.IsValid &&
                activity.FileCabinet.Stamps.Count > 0 &&
                !activity.IsDataRecord && activity.FileCabinet.Rights.Contains(21) &&
                activity.License != DocuWare.Platform.ServerClient.DWProductTypes.Live_Mobile;
            decisionsEnabled = !BaseActivity.isConnecting && Connector.Instance.IsLoggedIn &&
                activity.WorkflowTask != null && activity.WorkflowTask.IsValid &&
                activity.WorkflowTask.Decisions.Count > 0;
            // Index data is also available offline, as long as the dialog proxy already holds
            // fields.
            indexDataEnabled = activity.DocumentDialogProxy != null &&
                (Connector.Instance.IsLoggedIn || activity.DocumentDialogProxy.Fields.Count > 0);
            storeEnabled = !BaseActivity.isConnecting && Connector.Instance.IsLoggedIn &&
                activity.FileCabinet != null && activity.FileCabinet.IsValid &&
                activity.FileCabinet.IsBasket &&
                activity.StoreDialogs != null && activity.StoreDialogs.Count > 0;
            shareEnabled = !BaseActivity.isConnecting && Connector.Instance.IsLoggedIn &&
                activity.FileCabinet != null && activity.FileCabinet.IsValid &&
                activity.FileCabinet.Rights.Contains(12) && !activity.IsDataRecord;
            // Content View
            contentView = LayoutInflater.From(Context).Inflate(Resource.Layout.Viewer_BottomSheet, null);
            pager = contentView.FindViewById<ViewerPager>(Resource.Id.BottomSheetPager);
            pager.CanSwipe = false;
            // Pager Adapter
            pagerAdapter = new ViewerBottomSheetAdapter(this, data);
            pager.Adapter = pagerAdapter;
            // A pager without an adapter ignores the current item, so the data page is chosen after.
            if (type == BottomSheetType.Data)
                pager.CurrentItem = 1;
            dialog.SetContentView(contentView);
            // Height
            CoordinatorLayout.LayoutParams layoutParams = (CoordinatorLayout.LayoutParams)((View)contentView.Parent).LayoutParameters;
            int menuHeight = menuMinHeight;
            int dataHeight = dataMinHeight;
            int dataHeightCollapsed = dataMinHeight;
            int dialogsHeight = dialogsMinHeight;
            int dialogsHeightCollapsed = dataMinHeight;
            // Menu
            menuHeight += itemHeight; // Edit
            // The collapsed dialogs state reserves one row for each download type value.
            dialogsHeightCollapsed += itemHeight * Enum.GetValues(typeof(Mobile4.PlatformWrappers.DownloadTypeEnum)).Length; // Download
            // Decisions
            if (activity.WorkflowTask != null && activity.WorkflowTask.IsValid)
            {
                menuHeight += itemHeight;
                // Example: 8 decisions exceed the limit of 6, so the collapsed data height is 56 +
                // 6 × 48 + 8 = 352.
                if (activity.WorkflowTask.Decisions.Count > maxItems)
                    dataHeightCollapsed += (itemHeight * maxItems) + itemBottomMargin;
                else
                    dataHeightCollapsed += itemHeight * activity.WorkflowTask.Decisions.Count;
            }
            // Data
            if (activity.FileCabinet != null && activity.FileCabinet.IsValid)
            {
                menuHeight += itemHeight;
                // Store
                if (activity.FileCabinet.IsBasket && Activity.StoreDialogs != null)
                {
                    // Example: 3 store dialogs add 3 × 72, giving 80 + 216 = 296; more than 4 are
                    // capped at 80 + 288 + 8 = 376.
                    if (Activity.StoreDialogs.Count > dialogMaxItems)
                        dialogsHeight += (dialogItemHeight * dialogMaxItems) + itemBottomMargin;
                    else
                        dialogsHeight += dialogItemHeight * Activity.StoreDialogs.Count;
                }
                // Stamps
                if (activity.FileCabinet.Stamps.Count > maxItems)
                    dataHeight += (itemHeight * maxItems) + itemBottomMargin;
                else
                    dataHeight += itemHeight * activity.FileCabinet.Stamps.Count;
                // Fdc Menu
                menuHeight += itemHeight;
            }
            // Behaviour
            behaviour = new ViewerBottomSheetBehavior(menuHeight, dataHeight, dataHeightCollapsed, dialogsHeight, dialogsHeightCollapsed, type, pagerAdapter);
            // Save Instance
            layoutParams.Behavior = behaviour;
        }
        /// <summary>
        /// Switches the behaviour between its sheet states; used together with changing the pager
        /// page.
        /// </summary>
        internal void SwitchBehaviour()
        {
            behaviour.Switch();
        }

        /// <summary>
        /// Dialogs without fields and download choices close the sheet; dialogs with fields keep it
        /// open. The activity handles every click either way.
        /// </summary>
        internal void OnMenuItemClick(object clickedItem)
        {
            Mobile4.PlatformWrappers.IDialog dialog = clickedItem as Mobile4.PlatformWrappers.IDialog;
            if (dialog != null && dialog.Fields.Count == 0)
                Dismiss();
            else if (clickedItem is Mobile4.PlatformWrappers.DownloadTypeEnum)
                Dismiss();

            activity.OnMenuItemClick(clickedItem);
        }
        #endregion

        #region Properties
        internal bool StampsEnabled
        {
            get { return stampsEnabled; }
            set
            {
                // Setting an unchanged value does nothing, so the layout is refreshed only on a
                // real change.
                if (stampsEnabled != value)
                {
                    stampsEnabled = value;
                    UpdateMenuLayout(stampsEnabled);
                }
            }
        }
        internal bool DecisionsEnabled
        {
            get { return decisionsEnabled; }
            set
            {
                if (decisionsEnabled != value)
                {
                    decisionsEnabled = value;
                    UpdateMenuLayout(decisionsEnabled);
                }
            }
        }
        internal bool StoreEnabled
        {
            get { return storeEnabled; }
            set
            {
                if (storeEnabled != value)
                {
                    storeEnabled = value;
                    UpdateMenuLayout(storeEnabled);
                }
            }
        }
        internal bool IndexDataEnabled
        {
            get { return indexDataEnabled; }
            set
            {
                if (indexDataEnabled != value)
                {
                    indexDataEnabled = value;
                    UpdateMenuLayout(indexDataEnabled);
                }
            }
        }
        internal bool ShareEnabled
        {
            get { return shareEnabled; }
            set
            {
                if (shareEnabled != value)
                {
                    shareEnabled = value;
                    UpdateMenuLayout(shareEnabled);
                }
            }
        }
        /// <summary>
        /// Refreshes the menu, then either leaves the data page when an action was disabled or
        /// reloads the data when one was enabled. Disabling switches the behaviour back and jumps
        /// to page 0 without animation.
        /// </summary>
        private void UpdateMenuLayout(bool value)
        {
            pagerAdapter.UpdateMenuLayout();

            if (!value)
            {
                if (Pager.CurrentItem > 0)
                {
                    SwitchBehaviour();
                    Pager.SetCurrentItem(0, false);
                }
            }
            else
            {
                Reload();
            }
        }
        internal void Reload()
        {
            // Only the data sheet has list content to reload; in other sheet types this does
            // nothing.
            if (behaviour.Type == BottomSheetType.Data)
            {
                pagerAdapter.Reload();
            }
        }
        internal ViewerActivity Activity
        {
            get { return activity; }
        }
        internal ViewerPager Pager
        {
            get { return pager; }
        }
        internal ViewerBottomSheetAdapter PagerAdapter
        {
            get { return pagerAdapter; }
        }
        #endregion
        #region State
        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            // The behaviour's current type is saved rather than the initial field value, so the
            // sheet reopens in the state the user left it.
            outState.PutInt("type", (int)behaviour.Type);
            outState.PutInt("data", (int)pagerAdapter.DataToDisplay);
        }
        #endregion
    }
}
