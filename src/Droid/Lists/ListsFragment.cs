/*
 * Shows the visible task-list dialogs of the current account, read from the local Realm store, in
 * a RecyclerView backed by ListsAdapter, and opens ResultListActivity for a tapped dialog. Load
 * rebuilds the rows in three cases: directly on resume, after a DashboardActivity refresh started
 * by a pull or by requireRefresh, and from SynchronizeUI. The locked flag is set when a dialog is
 * opened and cleared in OnResume. Taps are also ignored while the refresh spinner runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Views;
using AndroidX.RecyclerView.Widget;
using AndroidX.SwipeRefreshLayout.Widget;
using DebugInfoBackend;
using Mobile4.Connect;
using Mobile4.Droid.Accounts;
using Mobile4.Droid.Dashboard;
using Mobile4.Droid.ResultList;
using Mobile4.PlatformWrappers;
using static DebugInfoBackend.UILogger;

namespace Mobile4.Droid.Lists
{
    public class ListsFragment : BaseFragment
    {
        #region Private Fields

        private RecyclerView recyclerView;
        private ListsAdapter adapter;
        private LinearLayoutManager layoutManager;
        /// <summary>
        /// The adapter is handed this same instance, so Load clears and refills the very list on
        /// screen.
        /// </summary>
        private List<DialogListItem> items;
        private bool locked;
        private SwipeRefreshLayout refresher;
        #endregion

        #region Public Methods

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            // Lets the first Load after view creation send one analytics event.
            trackLogEvent = true;

            View view = inflater.Inflate(Resource.Layout.fragment_lists, container, false);

            // Find recyclerView
            recyclerView = view.FindViewById<RecyclerView>(Resource.Id.recyclerView_lists);

            // Add layout manager
            layoutManager = new LinearLayoutManager(Activity);
            recyclerView.SetLayoutManager(layoutManager);

            // Add adapter
            adapter = new ListsAdapter();
            adapter.ItemClick += OnItemClick;
            recyclerView.SetAdapter(adapter);

            items = new List<DialogListItem>();

            refresher = view.FindViewById<SwipeRefreshLayout>(Resource.Id.refresher);
            refresher.SetColorSchemeResources(Resource.Color.main_accent);
            // As on the workflow screen, the spinner is stopped in finally, also after a failure.
            refresher.Refresh += (sender, args) =>
            {
                var awaiter = (Activity as DashboardActivity).RefreshAsync().GetAwaiter();
                awaiter.OnCompleted(() =>
                {
                    try
                    {
                        // GetResult rethrows a failure from RefreshAsync, so Load runs only after
                        // a successful refresh.
                        awaiter.GetResult();
                        Load();
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Handle(ex);
                    }
                    finally
                    {
                        refresher.Refreshing = false;
                    }
                });
            };

            return view;
        }

        public override void OnResume()
        {
            // Re-enables taps after returning from the started ResultListActivity.
            locked = false;
            base.OnResume();
            // Pull-to-refresh is offered only while logged in and not connecting.
            refresher.Enabled = Connector.Instance.IsLoggedIn && !BaseActivity.isConnecting;
            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("ListsFragment.OnResume"));
            if (requireRefresh)
            {
                // Cleared before refreshing so the next resume does not repeat it. The spinner is
                // turned on here because no pull gesture started it.
                requireRefresh = false;
                refresher.Refreshing = true;
                var awaiter = (Activity as DashboardActivity).RefreshAsync().GetAwaiter();
                awaiter.OnCompleted(() =>
                {
                    try
                    {
                        awaiter.GetResult();
                        Load();
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Handle(ex);
                    }
                    finally
                    {
                        refresher.Refreshing = false;
                    }
                });
            }
            else
            {
                Load();
            }
        }

        #endregion

        #region Internal Properties

        internal override DrawerFunction Function => DrawerFunction.Lists;

        #endregion

        #region Private Methods

        private void Load()
        {
            DashboardActivity activity = (DashboardActivity)Activity;
            List<RealmAccount> accounts = RealmHelper.Instance.Realm.All<RealmAccount>().ToList();
            // With no current account or no stored match, Load leaves the rows as they were.
            RealmAccount realmAccount = activity.CurrentAccount == null ? null : accounts.FirstOrDefault(r => r.IsEqualToAccount(activity.CurrentAccount));

            if (realmAccount != null)
            {
                items.Clear();
                var list = realmAccount.Organization.Dialogs.Where(d => d.Type == (int)ExtendedDialogTypes.TaskList && d.IsVisible)
                     .Select(dg => new DialogListItem(realmAccount, dg, false)); // take the visible dialogs and generate the list items
                // Example: dialogs in cabinets "B" and "A" list the "A" ones first; within one
                // cabinet they are ordered by display name.
                List<DialogListItem> sortedList = list
                     .OrderBy(d => d.Dialog.FileCabinet.Name)
                     .ThenBy(d => d.Dialog.DisplayName).ToList();
                items.AddRange(sortedList);
                adapter.Update(items);

                //Analytics
                if (trackLogEvent)
                {
                    // Cleared first so the count is sent once per view creation, not on every
                    // reload.
                    trackLogEvent = false;
                    Dictionary<string, string> dictionary = new Dictionary<string, string>();
                    dictionary.Add("Number of lists", sortedList.Count().ToString());
                    AppCenterAnalytics.TrackEventReleaseOnly("Dashboard", dictionary);
                }

            }
        }

        private void OnItemClick(object sender, int position)
        {
            // Taps during a refresh or after a dialog was opened are dropped. A position
            // GetListItem cannot resolve does nothing.
            if (locked || refresher.Refreshing) { return; }
            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("ListsFragment.OnItemClick"));
            if (adapter.GetListItem(position) is DialogListItem listItem)
            {
                // Locked before starting the activity so a quick second tap cannot open it twice.
                locked = true;
                Intent intent = new Intent(Activity, typeof(ResultListActivity));
                intent.PutExtra("Dialog", listItem.Dialog.DisplayName);
                intent.PutExtra("Dialog_Id", listItem.Dialog.Id);
                Activity.StartActivityForResult(intent, 0);
            }
        }

        public override void SynchronizeUI()
        {
            if (refresher != null)
            {
                refresher.Enabled = Connector.Instance.IsLoggedIn;
            }

            // The null checks allow a call before OnCreateView. locked is held while Load rebuilds
            // the rows and is false afterwards, whatever it was before.
            if (adapter != null)
            {
                locked = true;
                Load();
                locked = false;
            }
        }
        #endregion
    }
}
