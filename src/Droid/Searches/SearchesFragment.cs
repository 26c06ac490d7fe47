/*
 * Lists the current account's visible search dialogs, sorted by file cabinet name and then display
 * name, and opens the dialog fields screen when one is tapped. OnCreateView wires up the adapter,
 * the empty-state text and swipe-to-refresh. OnResume and pull-to-refresh ask the hosting
 * DashboardActivity to refresh and then call Load, which rebuilds the items list from the local
 * Realm store and hands it to the adapter. When nothing is visible, the empty state either links
 * to account management (search dialogs exist but are all hidden) or says there are none. A locked
 * flag ignores further taps once a dialog screen is being opened, until the fragment resumes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Text.Style;
using Android.Views;
using Android.Widget;

using AndroidX.RecyclerView.Widget;
using AndroidX.SwipeRefreshLayout.Widget;

using Mobile4.Connect;
using Mobile4.Droid.Accounts;
using Mobile4.Droid.Dashboard;
using Mobile4.Droid.DialogFields;
using Mobile4.Droid.Localization;
using Mobile4.PlatformWrappers;
using Android.Text;

namespace Mobile4.Droid.Searches
{
    public class SearchesFragment : BaseFragment
    {
        private RecyclerView recyclerView;
        private SearchDialogsAdapter adapter;
        private LinearLayoutManager layoutManager;
        /// <summary>
        /// The same list instance is cleared and refilled by each Load. The adapter keeps a
        /// reference to it.
        /// </summary>
        private List<DialogListItem> items;
        /// <summary>
        /// Set when a dialog screen is launched and cleared in OnResume; SynchronizeUI also sets it
        /// around its Load.
        /// </summary>
        private bool locked;

        private View emptySearchLayout;
        private TextView emptySearchText;
        private SwipeRefreshLayout refresher;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            // Asks the next Load to send one analytics event; Load clears the flag once the event
            // is sent.
            trackLogEvent = true;

            View view = inflater.Inflate(Resource.Layout.searches, container, false);
            recyclerView = view.FindViewById<RecyclerView>(Resource.Id.search_recycler_view);

            emptySearchLayout = view.FindViewById<View>(Resource.Id.emptySearchLayout);
            emptySearchText = view.FindViewById<TextView>(Resource.Id.empty_search);
            emptySearchText.Click += EmptySearchText_Click;

            layoutManager = new LinearLayoutManager(Activity);
            recyclerView.SetLayoutManager(layoutManager);

            adapter = new SearchDialogsAdapter();
            adapter.ItemClick += Adapter_ItemClick;
            recyclerView.SetAdapter(adapter);

            items = new List<DialogListItem>();

            refresher = view.FindViewById<SwipeRefreshLayout>(Resource.Id.searchSwipeRefreshLayout);
            refresher.SetColorSchemeResources(Resource.Color.ThemeColor);
            // The spinner is stopped in finally, so a failed refresh still lets the user tap and pull again.
            refresher.Refresh += (object sender, EventArgs args) =>
            {
                // Assumes the host is a DashboardActivity. The continuation calls GetResult so
                // that a failed refresh rethrows into the catch instead of being silently dropped.
                TaskAwaiter awaiter = (Activity as DashboardActivity).RefreshAsync().GetAwaiter();
                awaiter.OnCompleted(() =>
                {
                    try
                    {
                        awaiter.GetResult();
                        // Load runs only after a successful refresh; on failure the list keeps its
                        // previous contents.
                        Load();
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Handle(ex, null);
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
            // Cleared here so that returning from the dialog fields screen allows another search
            // to be opened.
            locked = false;

            base.OnResume();

            // Pull-to-refresh is only offered while logged in and not in the middle of connecting.
            refresher.Enabled = Connector.Instance.IsLoggedIn && !BaseActivity.isConnecting;

            DebugInfoBackend.UILogger.Instance.LogUIEvent(DateTime.Now, DebugInfoBackend.UILogger.Instance.GetMappingTable().getByUIEvent("SearchesFragment.OnResume"));

            // The early return keeps Load from running on old data before the refresh finishes;
            // Load runs in the continuation instead.
            if (requireRefresh)
            {
                requireRefresh = false;
                // The spinner is turned on by code here. While it shows, Adapter_ItemClick ignores
                // taps.
                refresher.Refreshing = true;
                TaskAwaiter awaiter = (Activity as DashboardActivity).RefreshAsync().GetAwaiter();
                awaiter.OnCompleted(() =>
                {
                    try
                    {
                        awaiter.GetResult();
                        Load();
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Handle(ex, null);
                    }
                    finally
                    {
                        refresher.Refreshing = false;
                    }
                });
                return;
            }
            Load();
        }

        internal override DrawerFunction Function { get { return DrawerFunction.Searches; } }

        void Load()
        {
            DashboardActivity activity = (DashboardActivity)Activity;
            // If there is no current account or no stored account matches it, Load changes
            // nothing, leaving the list and empty state as they were.
            List<RealmAccount> accounts = RealmHelper.Instance.Realm.All<RealmAccount>().ToList(); //Don't use service here
            RealmAccount storageLocationAccount = activity.CurrentAccount == null ? null :
                accounts.FirstOrDefault(r => r.IsEqualToAccount(activity.CurrentAccount)); //Don't use ConnectorHelper here, the Save... methods switch singletons
            if (storageLocationAccount != null)
            {
                items.Clear();

                // Only Search dialogs whose assigned dialog is a ResultList qualify. Hidden ones
                // stay in this query so the empty state can tell "all hidden" apart from "none".
                // The query is deferred and is evaluated again by Count() below.
                var allSearchDialogs = storageLocationAccount.Organization.Dialogs.Where(dg => dg.DialogType == ExtendedDialogTypes.Search && dg.AssignedDialog?.DialogType == ExtendedDialogTypes.ResultList);
                var dialogItems = allSearchDialogs.Where(dg => dg.IsVisible)
                    .Select(dg => new DialogListItem(storageLocationAccount, dg, false)).ToList();
                // The default string comparison puts dialogs with no file cabinet (null name)
                // before named ones.
                var dialogItemsOrdered = dialogItems.OrderBy(d => d.Dialog.FileCabinet?.Name).ThenBy(d => d.Dialog.DisplayName);
                items.AddRange(dialogItemsOrdered);
                adapter.Update(items);

                emptySearchLayout.Visibility = items.Count == 0 ? ViewStates.Visible : ViewStates.Gone;

                if (emptySearchLayout.Visibility == ViewStates.Visible)
                {
                    if (allSearchDialogs.Count() > 0)
                    {
                        // The link range starts one character before the manage_accounts phrase
                        // and ends one character after it. For example, a phrase at index 10 of
                        // length 15 gives count 9 and size 26, which covers characters 9 through
                        // 25.
                        int count = StringResources.all_hidden_search_dialogs.IndexOf(StringResources.manage_accounts) - 1;
                        int size = count + StringResources.manage_accounts.Length + 2;

                        SpannableString spannableText = new SpannableString(StringResources.all_hidden_search_dialogs);
                        // The whole message is first coloured semi-transparent black (alpha 0x8A).
                        spannableText.SetSpan(
                            new ForegroundColorSpan(Color.ParseColor("#8A000000")),
                            0,
                            StringResources.all_hidden_search_dialogs.Length,
                            SpanTypes.ExclusiveExclusive);

                        // The link range then gets blue text and an underline on top of the base
                        // colour.
                        spannableText.SetSpan(
                            new ForegroundColorSpan(Color.ParseColor("#3366BB")),
                            count,
                            size,
                            SpanTypes.ExclusiveExclusive);

                        spannableText.SetSpan(
                            new UnderlineSpan(),
                            count,
                            size,
                            SpanTypes.ExclusiveExclusive);

                        emptySearchText.SetText(spannableText, TextView.BufferType.Spannable);
                        // Enables EmptySearchText_Click, which opens account management.
                        emptySearchText.Clickable = true;
                    }
                    else
                    {
                        // This branch resets the text, colour, alpha and clickability, because the
                        // same view may earlier have shown the clickable spannable.
                        emptySearchText.Text = StringResources.no_search_dialogs;
                        emptySearchText.SetTextColor(Color.Black);
                        emptySearchText.Alpha = 0.87f;
                        emptySearchText.Clickable = false;
                    }
                }

                if (trackLogEvent)
                {
                    trackLogEvent = false;
                    var properties = new Dictionary<string, string>();
                    // dialogItemsOrdered is a lazy ordered query, so each Count() sorts again. It
                    // counts visible dialogs only.
                    properties.Add("Searches", dialogItemsOrdered.Count().ToString());
                    properties.Add("Searches Aggregated", LoggingHelper.Range5(dialogItemsOrdered.Count()));
                    AppCenterAnalytics.TrackEventReleaseOnly("Dashboard", properties);
                }
            }
        }

        private void EmptySearchText_Click(object sender, EventArgs e)
        {
            DebugInfoBackend.UILogger.Instance.LogUIEvent(DateTime.Now, DebugInfoBackend.UILogger.Instance.GetMappingTable().getByUIEvent("SearchesFragment.EmptySearchText_Click"));

            Intent intent = new Intent(Activity, typeof(Accounts.AccountsActivity));
            // The activity starts the screen for a result, so the result is delivered to the
            // activity rather than to this fragment.
            Activity.StartActivityForResult(intent, 0);
        }

        private void Adapter_ItemClick(object sender, int position)
        {
            // Ignores taps while a refresh is running or while a dialog screen is already being
            // opened.
            if (locked || refresher.Refreshing)
            {
                return;
            }

            DebugInfoBackend.UILogger.Instance.LogUIEvent(DateTime.Now, DebugInfoBackend.UILogger.Instance.GetMappingTable().getByUIEvent("SearchesFragment.Adapter_ItemClick"));

            DialogListItem item = adapter.GetListItem(position) as DialogListItem;
            if (item != null)
            {
                // Stays set until OnResume, which blocks double taps from launching two dialog
                // screens.
                locked = true;
                Intent intent = new Intent(Activity, typeof(DialogFields.DialogFieldsActivity));
                // Passes the dialog's display name and Id as extras to the dialog fields screen.
                intent.PutExtra("Dialog", item.Dialog.DisplayName);
                intent.PutExtra("Dialog_Id", item.Dialog.Id);
                Activity.StartActivityForResult(intent, 0);
            }
        }

        /// <summary>
        /// The null checks let this run before OnCreateView has created the views. Unlike OnResume,
        /// refresh is enabled here from the login state alone.
        /// </summary>
        public override void SynchronizeUI()
        {
            if (refresher != null)
            {
                refresher.Enabled = Connector.Instance.IsLoggedIn;
            }

            if (adapter != null)
            {
                locked = true;
                Load();
                locked = false;
            }
        }
    }
}
