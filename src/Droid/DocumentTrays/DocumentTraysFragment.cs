/*
 * Lists the visible basket file cabinets of the dashboard's current account and opens a result
 * list when one is tapped. Load reads the accounts from Realm, rebuilds the shared items list and
 * hands it to the adapter. Load also chooses between an empty-state message that links to account
 * management and a plain one. Refreshes go through DashboardActivity.RefreshAsync, on swipe or on
 * resume when requireRefresh is set, and reload the list once they finish. The locked flag,
 * together with the refresh spinner, stops repeated taps from launching more than one activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Text.Style;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using AndroidX.SwipeRefreshLayout.Widget;
using DebugInfoBackend;
using Mobile4.Connect;
using Mobile4.Droid.Accounts;
using Mobile4.Droid.Dashboard;
using Mobile4.Droid.Localization;
using Mobile4.Droid.ResultList;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.DocumentTrays
{
    public class DocumentTraysFragment : BaseFragment
    {
        private RecyclerView recyclerView;
        private DocumentTraysAdapter adapter;
        private LinearLayoutManager layoutManager;
        private List<BasketListItem> items;
        /// <summary>
        /// Set when a tray tap starts an activity and cleared in OnResume, so further taps are
        /// ignored until the fragment comes back.
        /// </summary>
        private bool locked;
        private Android.Views.View emptyDocumentTraysLayout;
        private TextView emptyDocumentTraysText;
        private SwipeRefreshLayout refresher;

        public override Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            // Reset on each view creation, so Load sends its analytics event at most once per
            // created view.
            trackLogEvent = true;
            // Inflate the layout for this fragment
            var view = inflater.Inflate(Resource.Layout.DocumentTraysFragment, container, false);

            recyclerView = view.FindViewById<RecyclerView>(Resource.Id.DocumentTraysFragment_Recycler);
            emptyDocumentTraysLayout = view.FindViewById(Resource.Id.DocumentTraysFragment_Warning_Layout);
            emptyDocumentTraysText = view.FindViewById<TextView>(Resource.Id.DocumentTraysFragment_EmptyWarnin);
            emptyDocumentTraysText.Click += EmptyDocumentTraysText_Click;


            layoutManager = new LinearLayoutManager(Activity);
            recyclerView.SetLayoutManager(layoutManager);

            adapter = new DocumentTraysAdapter();
            adapter.ItemClick += OnItemClick;
            recyclerView.SetAdapter(adapter);

            // This one list instance is reused by every Load and handed to the adapter, which
            // holds the same reference.
            items = new List<BasketListItem>();

            //Refresher
            refresher = view.FindViewById<SwipeRefreshLayout>(Resource.Id.DocumentTraysFragment_Swipper);
            refresher.SetColorSchemeResources(Resource.Color.pdBlue);
            refresher.Refresh += delegate
            {
                // Assumes the host is a DashboardActivity, otherwise the cast yields null. The
                // completion callback calls GetResult so that a failed refresh is rethrown into
                // the catch and Load is skipped.
                var awaiter = (Activity as DashboardActivity).RefreshAsync().GetAwaiter();
                awaiter.OnCompleted(() =>
                {
                    try
                    {
                        awaiter.GetResult();
                        Load();
                    }
                    catch (Exception exc)
                    {
                        ExceptionHandler.Handle(exc);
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
            locked = false;
            base.OnResume();
            // Swipe-to-refresh is only offered while logged in and not in the middle of
            // connecting.
            refresher.Enabled = Connector.Instance.IsLoggedIn && !BaseActivity.isConnecting;
            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("DocumentTraysFragment.OnResume"));

            // requireRefresh is consumed here so the refresh runs once. The spinner is shown by
            // code because this refresh was not started by a swipe.
            if (requireRefresh)
            {
                requireRefresh = false;
                refresher.Refreshing = true;
                // As with the swipe handler, the spinner is always reset, even when the refresh fails.
                var awaiter = (Activity as DashboardActivity).RefreshAsync().GetAwaiter();
                awaiter.OnCompleted(() =>
                {
                    try
                    {
                        awaiter.GetResult();
                        Load();
                    }
                    catch (Exception exc)
                    {
                        ExceptionHandler.Handle(exc);
                    }
                    finally
                    {
                        refresher.Refreshing = false;
                    }
                });

            }
            else
            {
                // Without a pending refresh, the list is rebuilt from the local Realm data on
                // every resume.
                Load();
            }
        }

        internal override DrawerFunction Function
        {
            get { return DrawerFunction.DocumentTrays; }
        }

        private void Load()
        {
            DashboardActivity parentActivity = (DashboardActivity)Activity;
            Realms.Realm realm = RealmHelper.Instance.Realm;
            var list = realm.All<RealmAccount>().ToList();
            // Accounts are matched with IsEqualToAccount against the activity's current account.
            // If there is no current account or no match, Load returns without touching the list
            // or the empty-state view.
            RealmAccount account = parentActivity.CurrentAccount == null ? null : list.FirstOrDefault(r => r.IsEqualToAccount(parentActivity.CurrentAccount));
            if (account != null)
            {
                items.Clear();
                // Only baskets are kept. This query is lazy, so each later Count() enumerates the
                // file cabinets again.
                IEnumerable<FileCabinetWrapper> fileCabinets = account.Organization.FileCabinets.Where(fc => fc.IsBasket);

                // Hidden trays are dropped and the rest are sorted by their displayed text.
                List<BasketListItem> unDeletedItems = fileCabinets
                       .Where(fc => fc.IsVisible)
                       .Select(fc => new BasketListItem(account, fc))
                       .OrderBy(fc => fc.PrimaryText)
                       .ToList();
                items.AddRange(unDeletedItems);

                adapter.Update(items);
                emptyDocumentTraysLayout.Visibility = items.Count == 0 ? ViewStates.Visible : ViewStates.Gone;
                if (emptyDocumentTraysLayout.Visibility == ViewStates.Visible)
                {
                    // If baskets exist but all are hidden, the message points to account
                    // management. If there are no baskets at all, a plain, non-clickable message
                    // is shown.
                    if (fileCabinets.Count() > 0)
                    {
                        // The highlighted range reaches one character before and one after the
                        // manage_accounts phrase. For example, with the phrase at index 10 and a
                        // length of 15, firstSplit is 9 and secondSplit is 26, so characters 9
                        // through 25 are colored and underlined.
                        int firstSplit = StringResources.all_hidden_document_trays.IndexOf(StringResources.manage_accounts) - 1;
                        int secondSplit = firstSplit + StringResources.manage_accounts.Length + 2;
                        var str = new SpannableString(StringResources.all_hidden_document_trays);
                        // The whole text gets the base color first, and then the link range gets
                        // its own color and underline on top.
                        str.SetSpan(new ForegroundColorSpan(Color.ParseColor("#8A000000")), 0, StringResources.all_hidden_document_trays.Length, SpanTypes.ExclusiveExclusive);
                        str.SetSpan(new ForegroundColorSpan(Color.ParseColor("#3366BB")), firstSplit, secondSplit, SpanTypes.ExclusiveExclusive);
                        str.SetSpan(new UnderlineSpan(), firstSplit, secondSplit, SpanTypes.ExclusiveExclusive);
                        emptyDocumentTraysText.SetText(str, TextView.BufferType.Spannable);
                        emptyDocumentTraysText.Clickable = true;
                    }
                    else
                    {
                        emptyDocumentTraysText.Text = StringResources.no_document_trays;
                        emptyDocumentTraysText.SetTextColor(Color.Black);
                        emptyDocumentTraysText.Alpha = (float)0.87;
                        emptyDocumentTraysText.Clickable = false;
                    }
                }

                if (trackLogEvent)
                {
                    trackLogEvent = false;
                    var properties = new Dictionary<string, string> { };
                    // Counts every basket of the account, hidden ones included, not just the rows
                    // shown.
                    properties.Add("Number of document trays", fileCabinets.Count().ToString());
                    AppCenterAnalytics.TrackEventReleaseOnly("Dashboard", properties);
                }
            }
        }
        private void EmptyDocumentTraysText_Click(object sender, EventArgs e)
        {
            // Opens account management with request code 0.
            var accountsIntent = new Intent(Activity, typeof(AccountsActivity));
            Activity.StartActivityForResult(accountsIntent, 0);
        }

        private void OnItemClick(object sender, int position)
        {
            // Taps are dropped while a tray activity is already being opened or a refresh is
            // running.
            if (locked || refresher.Refreshing)
            {
                return;
            }
            var basket = adapter.GetListItem(position) as BasketListItem;

            if (basket != null)
            {
                // Locked before starting the activity so a second quick tap cannot open another
                // result list. OnResume unlocks it.
                locked = true;
                var resultListIntent = new Intent(Activity, typeof(ResultListActivity));
                resultListIntent.PutExtra("FileCabinet", basket.PrimaryText);
                resultListIntent.PutExtra("FileCabinet_Id", basket.FileCabinet.Id);
                // In upload mode, all extras of the current intent are copied into the result list
                // intent, and this activity finishes instead of waiting for a result.
                if (Activity.Intent.HasExtra("Upload"))
                {
                    resultListIntent.PutExtras(Activity.Intent);
                    Activity.StartActivity(resultListIntent);
                    Activity.Finish();
                }
                else Activity.StartActivityForResult(resultListIntent, 0);
            }
        }

        public override void SynchronizeUI()
        {
            if (refresher != null)
            {
                // Unlike OnResume, this looks only at the login state and ignores whether a
                // connection is in progress.
                refresher.Enabled = Connector.Instance.IsLoggedIn;
            }
            // The adapter is null until OnCreateView has run, so this call does nothing before the
            // view exists.
            if (adapter != null)
            {
                // Load runs with taps locked, and locked is left false afterwards whatever its
                // earlier value was.
                locked = true;
                Load();
                locked = false;
            }
        }
    }
}
