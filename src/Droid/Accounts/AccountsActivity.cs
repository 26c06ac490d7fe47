/*
 * Shows the stored accounts as expandable groups and lets the user edit, add to, hide or delete
 * their saved dialogs. Load rebuilds the whole list from Realm on resume. Two Realm subscriptions
 * only record what changed, through loadRequest and changedPosition, and Load reads those to
 * decide which account to expand and where to scroll. A swipe removes the row from the adapter at
 * once but defers the real deletion: the row is held in dismissedItem until Undo puts it back or
 * CheckDismissedItem commits it. CheckDismissedItem runs on a touch, the add button, stop, back
 * and home.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using System.Collections.Generic;
using Android.OS;
using AndroidX.RecyclerView.Widget;
using Android.Views;
using Android.Widget;
using Mobile4.Droid.Generic;
using Mobile4.Connect;
using Mobile4.Droid.Connect;
using ME.Leolin.Shortcutbadger;
using Android.Runtime;
using Mobile4.AccountsList;
using Mobile4.Droid.Dashboard;
using System.Linq;
using Google.Android.Material.FloatingActionButton;
using AndroidX.CoordinatorLayout.Widget;
using System.Runtime.CompilerServices;
using Mobile4.Droid.Util;
using AndroidX.AppCompat.App;
using Mobile4.Droid.Scan;
using System;
using System.Security.Cryptography;
using Mobile4.PlatformWrappers;
using Realms;
using Mobile4.Droid.DialogFields;
using Mobile4.Droid.StoreDialogs;

namespace Mobile4.Droid.Accounts
{
    /// <summary>
    /// Rotation and screen size changes do not recreate the activity, so a pending swipe deletion
    /// and the list state survive them.
    /// </summary>
    [Activity(Label = "AccountsActivity", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class AccountsActivity : BaseActivity, View.IOnTouchListener
    {
        private View mainContent;
        private View emptyContent;
        private TextView noAccountsText;
        private RecyclerView recyclerView;
        private ExpandableAccountsAdapter adapter;
        private LinearLayoutManager layoutManager;
        private FloatingActionButton addButton;
        /// <summary>
        /// Adapter position the swiped row is restored to if Undo is pressed.
        /// </summary>
        private int dismissedItemPosition;
        /// <summary>
        /// Row removed from the adapter but not yet from Realm; null when no deletion is pending.
        /// Only one can be pending at a time.
        /// </summary>
        private object dismissedItem;
        /// <summary>
        /// Set just before launching the scanner or account editor, so the Realm callback only
        /// reacts to changes made from those screens. OnResume clears it.
        /// </summary>
        private bool awaitAccountNotification;
        /// <summary>
        /// Set before adding a store dialog, so an organization change marks its account for
        /// expansion. OnResume clears it.
        /// </summary>
        private bool awaitOrganizationNotification;
        /// <summary>
        /// Index in the unsorted Realm account list of the account Load should expand; -1 makes
        /// Load fall back to the current account.
        /// </summary>
        private int changedPosition;
        private LoadRequest loadRequest;
        /// <summary>
        /// Realm subscription handles, released in OnDestroy so the callbacks stop after the
        /// activity is gone.
        /// </summary>
        private IDisposable accountsNotificationToken;
        private IDisposable organizationsNotificationToken;

        #region Lifecycle overrides
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.accounts);
            awaitAccountNotification = false;
            awaitOrganizationNotification = false;
            loadRequest = LoadRequest.Initial;
            // Init subscribes to Realm; the first Load happens later, in OnResume.
            Init();
            if (showDownloadClassicDialog)
            {
                // Cleared before showing, so the dialog is shown once.
                showDownloadClassicDialog = false;
                ShowDownloadClassicDialog(null);
            }
        }

        protected override void Init()
        {
            base.Init();
            SetupToolbar(Localization.StringResources.accounts, Resource.Mipmap.ic_home_black, true);
            mainContent = FindViewById<View>(Resource.Id.main_content);
            emptyContent = FindViewById<View>(Resource.Id.empty_accounts_main_content);
            var layoutParams = (CoordinatorLayout.LayoutParams)emptyContent.LayoutParameters;
            // Gives the empty-state view a MoveUpBehavior inside the CoordinatorLayout.
            layoutParams.Behavior = new Generic.MoveUpBehavior();
            noAccountsText = (TextView)FindViewById(Resource.Id.no_accounts_text);
            noAccountsText.Text = Util.Util.FromHtml(Localization.StringResources.no_accounts_yet);
            recyclerView = (RecyclerView)FindViewById(Resource.Id.accounts_recycler);
            layoutManager = new LinearLayoutManager(this);
            recyclerView.SetLayoutManager(layoutManager);
            adapter = new ExpandableAccountsAdapter();
            // Expand, click and swipe events from the adapter route back into this activity's
            // listeners.
            adapter.ExpandCollapse = OnListItemExpandCollapse;
            adapter.Click = OnListItemClick;
            adapter.Swipe = OnListItemSwipe;
            recyclerView.SetAdapter(adapter);

            // Attaches swipe handling, built around the adapter, to the list.
            var callback = new AccountItemTouchHelperCallback(adapter);
            var touchHelper = new ItemTouchHelper(callback);
            touchHelper.AttachToRecyclerView(recyclerView);
            addButton = FindViewById<FloatingActionButton>(Resource.Id.addButton);
            addButton.Click += (sender, e) =>
            {
                // A pending deletion is committed before leaving for the scanner, so it cannot be
                // undone afterwards.
                CheckDismissedItem();
                awaitAccountNotification = true;
                Android.Util.Log.Debug("Accounts", "starting QR code scanner guide");
                var intent = new Intent(this, typeof(QrCodeGuideDisplay));
                StartActivity(intent);
            };

            // Any touch on the main content commits a pending deletion, which also dismisses the
            // Undo snackbar.
            mainContent.SetOnTouchListener(this);

            // The callback only records a pending Update; the list is rebuilt by Load on the next
            // OnResume. Deletions are ignored here.
            accountsNotificationToken = RealmHelper.Instance.Realm.All<RealmAccount>().SubscribeForNotifications((sender, changes, error) =>
            {
                // Realm reports null changes on the initial notification, which this check skips.
                if (changes != null && awaitAccountNotification)
                {
                    if ((changes.InsertedIndices != null && changes.InsertedIndices.Count() > 0) || (changes.ModifiedIndices != null && changes.ModifiedIndices.Count() > 0))
                    {
                        // -1 makes Load expand the current account after a new or edited account.
                        changedPosition = -1;
                        loadRequest = LoadRequest.Update;
                    }
                }
            });

            organizationsNotificationToken = RealmHelper.Instance.Realm.All<OrganizationWrapper>().SubscribeForNotifications((sender, changes, error) =>
            {
                if (changes != null)
                {
                    // Only the first modified organization is used.
                    if (awaitOrganizationNotification && changes.ModifiedIndices != null && changes.ModifiedIndices.Count() > 0)
                    {
                        var organization = sender[changes.ModifiedIndices[0]];
                        // Finds the position of that organization's account in the unsorted Realm
                        // list, the same order Load indexes into. It gives -1 when no account
                        // matches.
                        changedPosition = RealmHelper.Instance.Realm.All<RealmAccount>().ToList().FindIndex(a => organization.Equals(a.Organization));
                        loadRequest = LoadRequest.Update;
                    }
                }
            });
        }

        protected override void OnResume()
        {
            base.OnResume();
            DebugInfoBackend.UILogger.Instance.LogUIEvent(DateTime.Now, DebugInfoBackend.UILogger.Instance.GetMappingTable().getByUIEvent("AccountsActivity.OnResume"));
            // Cleared so Realm changes made while this screen is visible do not trigger an Update.
            awaitAccountNotification = false;
            awaitOrganizationNotification = false;
            // While a migration is flagged, the list is not loaded.
            if (!migrate)
            {
                Load();
            }
        }

        /// <summary>
        /// Rebuilds every row, choosing one account to expand. Initial expands the current account.
        /// Update expands accounts[changedPosition] when that is 0 or more, otherwise the current
        /// account. Sync always expands the current account.
        /// </summary>
        private void Load()
        {
            AccountListItem expanded = null;
            var list = new List<ParentListItem>();
            var accounts = RealmHelper.Instance.Realm.All<RealmAccount>().ToList();
            // Captured before the adapter's list is replaced, so rows the user had open can stay
            // open on Update and Sync.
            var expandedItems = adapter.ExpandedItems.Cast<AccountListItem>();
            if (accounts != null && accounts.Count > 0)
            {
                AccountsList.Account expandedAccount = null;
                if (loadRequest == LoadRequest.Initial)
                {
                    changedPosition = -1;
                    expandedAccount = Connector.Instance.CurrentAccount;
                }
                else
                {
                    if (changedPosition >= 0 && loadRequest != LoadRequest.Sync)
                    {
                        expandedAccount = AccountsManager.Instance.Accounts.FirstOrDefault(accounts[changedPosition].IsEqualToAccount);
                    }
                    else
                    {
                        expandedAccount = Connector.Instance.CurrentAccount;
                    }
                }
                // Rows are sorted by organization name, then username. changedPosition still
                // refers to the unsorted order.
                var allAccounts = from r in accounts orderby r.Organization.Name, r.Username select r;
                foreach (var account in allAccounts)
                {
                    var item = new AccountListItem(account);
                    if (account.IsEqualToAccount(expandedAccount))
                    {
                        item.IsInitiallyExpanded = true;
                        expanded = item;
                    }
                    else
                    {
                        // On Initial only the chosen account is expanded. Later loads also reopen
                        // rows that were expanded before, skipping items whose Realm account is no
                        // longer valid.
                        item.IsInitiallyExpanded = loadRequest != LoadRequest.Initial && expandedItems.FirstOrDefault(i => i.Account.IsValid && i.IsEqual(item)) != null;
                    }
                    item.Build();
                    list.Add(item);
                }
            }
            adapter.ParentItemList = list;
            // Sync reloads leave the scroll position where the user had it.
            if (adapter.ItemCount > 0 && loadRequest != LoadRequest.Sync)
            {            
                var scrollPosition = adapter.IndexOfAccount(expanded);
                if (changedPosition >= 0)
                {
                    // After an Update, scrolls to the last child of the expanded account. For
                    // example, an account at adapter index 4 with 3 children scrolls to 4 + 2 = 6.
                    scrollPosition += (expanded.ChildItemList.Count - 1);
                }
                layoutManager.ScrollToPositionWithOffset(scrollPosition, 0);
            }
            ShowHideEmptyLayout();
        }

        protected override void OnStop()
        {
            // Leaving the screen commits any pending deletion.
            CheckDismissedItem();
            base.OnStop();
            DebugInfoBackend.UILogger.Instance.LogUIEvent(DateTime.Now, DebugInfoBackend.UILogger.Instance.GetMappingTable().getByUIEvent("AccountsActivity.OnStop"));
            // Makes the next Load keep the scroll position, unless an awaited Realm change sets
            // Update before the activity resumes.
            loadRequest = LoadRequest.Sync;
        }

        protected override void OnDestroy()
        {
            accountsNotificationToken?.Dispose();
            organizationsNotificationToken?.Dispose();
            base.OnDestroy();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            base.OnOptionsItemSelected(item);
            DebugInfoBackend.UILogger.Instance.LogUIEvent(DateTime.Now, DebugInfoBackend.UILogger.Instance.GetMappingTable().getByUIEvent("AccountsActivity.OnOptionsItemSelected"));
            var id = item.ItemId;
            if (id == Android.Resource.Id.Home)
            {
                DebugInfoBackend.UILogger.Instance.LogUIEvent(DateTime.Now, DebugInfoBackend.UILogger.Instance.GetMappingTable().getByUIEvent("AccountsActivity.HomeButtonPressed"));
                // With finish set, CheckDismissedItem finishes the activity whether or not a
                // deletion was pending.
                CheckDismissedItem(true);
                return true;
            }
            return false;
        }
        #endregion

        private void ShowHideEmptyLayout()
        {
            // Set the result to Ok
            SetResult(Result.Ok);

            if (adapter.ItemCount == 0)
            {
                SetActivityResult(DashboardActivity.Close_Dashboard_Key);
            }

            emptyContent.Visibility = adapter.ItemCount > 0 ? ViewStates.Gone : ViewStates.Visible;                
            // The up button is shown only while there are rows.
            SupportActionBar.SetDisplayHomeAsUpEnabled(adapter.ItemCount > 0);
        }

        private void SetActivityResult(string result)
        {
            var intent = new Intent();
            intent.PutExtra(result, true);
            SetResult(Result.Ok, intent);
        }

        #region Listeners
        public void OnListItemClick(AbsItemViewHolder viewHolder, int position)
        {
            // Clicks are ignored while SynchronizeUI is reloading the list.
            if (locked)
            {
                return;
            }
            var item = adapter.GetListItem(position);
            if (item is ParentWrapper)
            {
                var wrapper = (ParentWrapper)item;
                OnEditAccountClick(wrapper.ParentListItem as AccountListItem);
            }
            else if (item is AbsTargetItem)
            {
                // Only user-defined dialogs open the saved-dialog editor. Other baskets and
                // dialogs toggle visibility instead.
                if (item.GetType() == typeof(DialogListItem) && ((DialogListItem)item).IsUserDefined)
                {
                    OnSavedDialogClick((DialogListItem)item);
                }
                else
                {
                    OnIsVisibleClick(viewHolder, (AbsTargetItem)item);
                }
            }
            else if (item is LabelListItem)
            {
                var labelItem = (LabelListItem)item;
                // Labels are matched by their localized text; only the "add" label does anything.
                if (labelItem.Text.Equals(Localization.StringResources.add))
                {
                    OnAddClick(labelItem);
                }
            }
        }

        private void OnEditAccountClick(AccountListItem item)
        {
            DebugInfoBackend.UILogger.Instance.LogUIEvent(DateTime.Now, DebugInfoBackend.UILogger.Instance.GetMappingTable().getByUIEvent("AccountsActivity.OnEditAccountClick"));
            // Edits made in the editor mark the list for an Update when the user returns.
            awaitAccountNotification = true;
            var intent = new Intent(this, typeof(ServerWebAddressEditActivity));
            // Passes the AccountsManager account that matches this Realm account into the intent.
            var at = AccountsManager.Instance.Accounts.FirstOrDefault(item.Account.IsEqualToAccount);
            AccountSerializer.Serialize(at, intent, true);
            StartActivity(intent);
        }

        private void OnListItemExpandCollapse(AccountViewHolder viewHolder, int position)
        {
            var item = adapter.GetListItem(position);
            if (item is ParentWrapper)
            {
                var wrapper = (ParentWrapper)item;
                if (wrapper.IsExpanded)
                {
                    // Rotating the arrow back to 0 marks the row collapsed; 180 marks it expanded.
                    viewHolder.Arrow.Animate().Rotation(0).SetDuration(250); // returns to original position
                    viewHolder.Separator.Visibility = ViewStates.Visible;

                    adapter.CollapseParentListItem(position);
                }
                else
                {
                    viewHolder.Arrow.Animate().Rotation(180).SetDuration(250); // flips 180 degree rotation
                    viewHolder.Separator.Visibility = ViewStates.Gone;

                    adapter.ExpandParentListItem(position);
                    // After expanding, scrolls the parent row to the top so its children are
                    // visible.
                    layoutManager.ScrollToPositionWithOffset(position, 0);
                }
            }
        }

        private void OnSavedDialogClick(DialogListItem item)
        {
            DebugInfoBackend.UILogger.Instance.LogUIEvent(DateTime.Now, DebugInfoBackend.UILogger.Instance.GetMappingTable().getByUIEvent("AccountsActivity.OnSavedDialogClick"));
            // Position of the dialog in the organization's saved list; -1 if it is not found.
            var savedDialogIndex = (from dg in item.Account.Organization.SavedStoreDialogs select dg).ToList().IndexOf(item.Dialog);
            var intent = new Intent(this, typeof(DialogFieldsActivity));            
            intent.PutExtra("Organization_Name", item.Account.Organization.Name);
            intent.PutExtra("Username", item.Account.Username);
            intent.PutExtra("Server_Url", item.Account.Host);
            intent.PutExtra("Dialog", item.Dialog.DisplayName);
            intent.PutExtra("Dialog_Index", savedDialogIndex);
            StartActivity(intent);
        }

        private void OnIsVisibleClick(AbsItemViewHolder viewHolder, AbsTargetItem item)
        {
            DebugInfoBackend.UILogger.Instance.LogUIEvent(DateTime.Now, DebugInfoBackend.UILogger.Instance.GetMappingTable().getByUIEvent("AccountsActivity.OnIsVisibleClick"));
            // Toggles the flag, then rebinds the holder so the row shows the new state at once.
            item.SwitchIsVisible();
            if (viewHolder is BasketViewHolder)
            {
                var basketHolder = (BasketViewHolder)viewHolder;
                basketHolder.Bind(item as BasketListItem);
            }
            else if (viewHolder is DialogViewHolder)
            {
                var dialogHolder = (DialogViewHolder)viewHolder;
                dialogHolder.Bind(item as DialogListItem);
            }
        }

        private void OnAddClick(LabelListItem item)
        {
            DebugInfoBackend.UILogger.Instance.LogUIEvent(DateTime.Now, DebugInfoBackend.UILogger.Instance.GetMappingTable().getByUIEvent("AccountsActivity.OnAddClick"));
            // Adding a dialog changes the organization, so the organization callback can mark this
            // account for expansion.
            awaitOrganizationNotification = true;
            var savedStoreDialogsList = (from dg in item.Account.Organization.Dialogs where dg.Type == (int)ExtendedDialogTypes.Store select dg).ToList();
            // With more than one store dialog the user picks one first; otherwise the single
            // dialog is opened directly by id.
            if (savedStoreDialogsList.Count > 1)
            {
                var intent = new Intent(this, typeof(StoreDialogsActivity));
                intent.PutExtra("Organization_Name", item.Account.Organization.Name);
                intent.PutExtra("Username", item.Account.Username);
                intent.PutExtra("Server_Url", item.Account.Host);
                StartActivity(intent);
            }
            else
            {
                var intent = new Intent(this, typeof(DialogFieldsActivity));
                intent.PutExtra("Organization_Name", item.Account.Organization.Name);
                intent.PutExtra("Username", item.Account.Username);
                intent.PutExtra("Server_Url", item.Account.Host);
                intent.PutExtra("Dialog", savedStoreDialogsList[0].DisplayName);
                intent.PutExtra("Dialog_Id", savedStoreDialogsList[0].Id);
                StartActivity(intent);
            }
        }

        public void OnListItemSwipe(int position)
        {
            DebugInfoBackend.UILogger.Instance.LogUIEvent(DateTime.Now, DebugInfoBackend.UILogger.Instance.GetMappingTable().getByUIEvent("AccountsActivity.OnListItemSwipe"));
            var item = adapter.GetListItem(position);
            // Only account rows and dialog rows can be deleted; other swiped rows are ignored.
            if (item is ParentWrapper || item is DialogListItem)
            {
                // A previous pending deletion is committed first, because only one row can wait
                // for Undo.
                CheckDismissedItem();
                dismissedItemPosition = position;
                dismissedItem = item;
                adapter.RemovedItemAt(position);

                if (item is ParentWrapper)
                {
                    // Delays of 200 and 400 ms: the empty-state update comes first, then the Undo
                    // snackbar.
                    emptyContent.PostDelayed(() => ShowHideEmptyLayout(), 200);
                    emptyContent.PostDelayed(() =>
                        ShowSnackMessage(Localization.StringResources.account_deleted, mainContent, Localization.StringResources.undo_button, OnUndoClick), 400);
                }
                else if (item is DialogListItem)
                {
                    ShowSnackMessage(Localization.StringResources.saved_store_dialog_deleted, addButton, Localization.StringResources.undo_button, OnUndoClick);
                }
            }
        }
        #endregion

        public bool OnTouch(View v, MotionEvent e)
        {
            CheckDismissedItem();
            // Returns false so the touch still reaches the views.
            return false;
        }

        private void CheckDismissedItem(bool finish = false)
        {
            if (dismissedItem == null)
            {
                if (finish)
                {
                    Finish();
                }
                return;
            }
            var deleteItem = dismissedItem;
            // Cleared before committing, so a repeated call cannot delete the same row twice.
            dismissedItem = null;
            // When finishing, the snackbar is left alone because the activity is closing.
            if (!finish)
            {
                DismissSnackbar();
            }
            OnDismissConfirmed(deleteItem, finish);
        }

        /// <summary>
        /// Synchronized locks on this instance, so two commits cannot run at the same time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void OnDismissConfirmed(object item, bool finish = false)
        {
            DebugInfoBackend.UILogger.Instance.LogUIEvent(DateTime.Now, DebugInfoBackend.UILogger.Instance.GetMappingTable().getByUIEvent("AccountsActivity.OnDismissConfirmed"));
            try
            {
                if (item is ParentWrapper)
                {
                    var parentListItem = ((ParentWrapper)item).ParentListItem as AccountListItem;
                    AccountListImpl accountsList = AccountsManager.Instance.AccountsList as AccountListImpl;
                    Account deletedAccount = accountsList.Accounts.FirstOrDefault(parentListItem.Account.IsEqualToAccount);
                    Account newAccount = null;
                    // The swiped row is already gone from the adapter, so if the current account
                    // is deleted, FirstAccount is a remaining account to connect to instead.
                    if (deletedAccount.IsEqual(Connector.Instance.CurrentAccount) && adapter.ItemCount > 0)
                    {
                        var firstAccount = adapter.FirstAccount;
                        newAccount = accountsList.Accounts.FirstOrDefault(firstAccount.Account.IsEqualToAccount);
                    }
                    // The Realm delete runs in a committed write transaction before the account is
                    // dropped from the in-memory list.
                    using (var trans = parentListItem.Account.Realm.BeginWrite())
                    { 
                        parentListItem.Account.Remove();
                        trans.Commit();
                    }
                    accountsList.RemoveAccount(deletedAccount);
                    if (finish)
                    {
                        Finish();
                    }

                    // Connects to the replacement account. With no accounts left, it clears the
                    // launcher badge and disconnects.
                    if (newAccount != null || adapter.ItemCount == 0)
                    {
                        if (newAccount != null)
                        {
                            Connect(newAccount);
                        }
                        else
                        {
                            ShortcutBadger.ApplyCount(this, 0);
                            Disconnect();
                        }
                    }
                    // For secure URLs, a file named after the host is deleted together with the
                    // account.
                    if (URLTools.IsSecure(deletedAccount.URL))
                    {
                        CurrentActivity.DeleteFile(URLTools.Host(deletedAccount.URL));
                    }
                }
                else if (item is DialogListItem)
                {
                    var dialogItem = item as DialogListItem;
                    using (var trans = dialogItem.Account.Realm.BeginWrite())
                    {
                        // Removes the dialog from the organization's saved list and deletes the
                        // object in one transaction.
                        dialogItem.Account.Organization.SavedStoreDialogs.Remove(dialogItem.Dialog);
                        dialogItem.Dialog.Remove();
                        trans.Commit();
                    }
                    if (finish)
                    {
                        Finish();
                    }
                }
            }
            catch (Exception e)
            {
                // Failures go to ExceptionHandler; the swiped row stays removed from the adapter.
                ExceptionHandler.Handle(e);
            }
        }

        private void OnUndoClick(View view)
        {
            DebugInfoBackend.UILogger.Instance.LogUIEvent(DateTime.Now, DebugInfoBackend.UILogger.Instance.GetMappingTable().getByUIEvent("AccountsActivity.OnUndoClick"));
            DismissSnackbar();
            if (dismissedItem != null)
            {
                // Puts the row back at its original position and scrolls to it.
                adapter.InsertItem(dismissedItemPosition, dismissedItem);
                layoutManager.ScrollToPositionWithOffset(dismissedItemPosition, 0);
                dismissedItem = null;
                ShowHideEmptyLayout();
            }
        }

        public override void OnBackPressed()
        {
            DebugInfoBackend.UILogger.Instance.LogUIEvent(DateTime.Now, DebugInfoBackend.UILogger.Instance.GetMappingTable().getByUIEvent("AccountsActivity.OnBackPressed"));
            // Base behavior is not called; closing happens through CheckDismissedItem, which
            // commits any pending deletion first.
            CheckDismissedItem(true);
        }

        public override void SynchronizeUI()
        {
            // Only reloads when rows already exist. locked blocks clicks during the rebuild, and
            // Sync keeps the current scroll position.
            if (adapter != null && adapter.ItemCount > 0)
            {
                locked = true;
                loadRequest = LoadRequest.Sync;
                Load();
                locked = false;
            }
        }

        /// <summary>
        /// Tells Load why it runs: Initial on first show, Update after an awaited Realm change,
        /// Sync after stop or an external refresh.
        /// </summary>
        private enum LoadRequest
        {
            Initial,
            Update,
            Sync
        }
    }
}
