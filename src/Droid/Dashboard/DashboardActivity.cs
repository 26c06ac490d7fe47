/*
 * Main launcher screen of the Android app. At creation it sets up App Center crash and analytics
 * reporting and a persistent device id. It then builds a navigation drawer that lists the function
 * areas and the other stored accounts, and hosts each area as a fragment through
 * FragmentNavigator. OnResume and SynchronizeUI reload the current account and call Load. Load
 * either sends the user to the accounts screen when no account is stored, or refreshes the drawer
 * through UpdateDrawer, which recomputes the task and list counts and the launcher badge. Incoming
 * links are held in rawNavigationLink until the shown account is connected, then dispatched by
 * link type. A share that carries the Upload extra forces the document trays area.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using AndroidX.DrawerLayout.Widget;
using AndroidX.RecyclerView.Widget;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using DebugInfoBackend;
using Mobile4.AccountsList;
using Mobile4.Connect;
using Mobile4.ErrorHandling;
using Mobile4.Droid.Connect;
using Mobile4.Droid.Dashboard;
using Mobile4.Droid.ResultList;
using Mobile4.Droid.Share;
using Mobile4.PlatformWrappers;
using Mobile4.WebIntegration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ME.Leolin.Shortcutbadger;
using Mobile4.Droid.MyTasks;
using Mobile4.Droid.Licenses;
using Mobile4.Droid.Accounts;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Microsoft.AppCenter;
using Mobile4.Droid.Localization;

namespace Mobile4.Droid.Dashboard
{
    /// <summary>
    /// SingleTask keeps a single instance, so a link tapped while it exists goes to OnNewIntent.
    /// The filters accept https links on the listed hosts whose path matches one of the patterns,
    /// plus any link using the custom scheme.
    /// </summary>
    [Activity(Label = "DocuWare", MainLauncher = true, LaunchMode = LaunchMode.SingleTask, Icon = "@mipmap/icon")]
    [IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable }, DataSchemes = new[] { DashboardActivity.HttpsScheme }, DataHosts = new[] { DashboardActivity.Host, "integration-links.example" }, DataPathPatterns = new[] { "/mobile/", "/iosuniversal/", "/.*Integration" })]
    [IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable }, DataSchemes = new[] { DashboardActivity.DocuWareCustomScheme })]
 
    public class DashboardActivity : BaseActivity
    {
        // Result extra a child screen sets to true to make this screen finish; it is read in
        // OnActivityResult.
        public static readonly string Close_Dashboard_Key = "CloseDashboard";

        DrawerLayout drawer;
        TextView currentUsernameText;
        TextView currentOrganizationText;
        RelativeLayout showAccountsButton;
        View headerImage;
        RecyclerView recyclerView;
        DrawerAdapter adapter;
        RecyclerView.LayoutManager layoutManager;
        ViewGroup dashboardLayout;

        // Set when Manage accounts is tapped. The DrawerClosed handler opens the accounts screen
        // only after the drawer has finished closing, and while this is set the home button does
        // not reopen the drawer.
        bool openAccountsList;


        // The account shown in the drawer header. It can differ from the connector's account until
        // a connection finishes, which is what CanNavigateAutomatically checks.
        public Account CurrentAccount { get; private set; }

        FragmentNavigator fragmentNavigator;

        string deviceId;
        // Pending link text. It stays set until NavigateToIntegrationUrlIfPossibleAndNeeded
        // dispatches it, so a link that arrives before the connection is ready is retried on later
        // resumes and synchronizations.
        string rawNavigationLink;
        bool ShouldNavigateAutomatically => !string.IsNullOrEmpty(rawNavigationLink);
        // Exists only while RefreshAsync runs; OnStop cancels it and RefreshAsync's finally block
        // clears it.
        CancellationTokenSource refreshCts;

        // True while the screen serves a share upload. It switches the home button to close, the
        // area title to the upload text and the start area to document trays.
        private bool isFileUploadRequested;

        // A link is dispatched only when the connector is connected, has an account, and that
        // account's data equals the shown account's data; otherwise it waits in rawNavigationLink.
        bool
            CanNavigateAutomatically => ConnectorHelper.IsConnected &&
                                        Mobile4.Connect.Connector.Instance.CurrentAccount != null &&
                                        CurrentAccount != null &&
                                        CurrentAccount.AccountData.Equals(
                                        Mobile4.Connect.Connector.Instance.CurrentAccount.AccountData);

        // Sets up crash and analytics reporting and the device id, then restores firstLaunch and
        // builds the views through Init.
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // App center set-up
            Crashes.GetErrorAttachments = (report) => DevMessageLogger.CreateErrorAttachements(deviceId);

            // If Install Package Name IS an empty string,
            // The App IS Not Installed Through Google Play Store, This Should Be a Beta Test Version
            AppCenterAnalytics.IsBetaVersion = string.IsNullOrEmpty
            (Android.App.Application.Context.PackageManager.GetInstallerPackageName
                (Android.App.Application.Context.PackageName));
            AppCenter.Start("<APP_CENTER_SECRET>", typeof(Analytics), typeof(Crashes));
            UILogger.Instance.DidAppCrash = Crashes.HasCrashedInLastSessionAsync().GetAwaiter().GetResult();
            UILogger.Instance.ResetLogFile();

            // Track If The App Was Installed Through Google Play Store Or Not
            Dictionary<string, string> InstallationDictionary = new Dictionary<string, string>
        {
        {"InstallerPackageName", string.IsNullOrEmpty(Android.App.Application.Context.PackageManager.GetInstallerPackageName(Android.App.Application.Context.PackageName)) ? "" : Android.App.Application.Context.PackageManager.GetInstallerPackageName(Android.App.Application.Context.PackageName)},
        };
            
            Analytics.TrackEvent("Debug", InstallationDictionary);

            // Xamarin.Essentials must be initialized with the activity before its APIs are used.
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);

            // The device id is generated once, stored in the default shared preferences under this
            // key, and reused on every later launch. It is shown in the drawer and attached to
            // crash reports.
            var prefs = PreferenceManager.GetDefaultSharedPreferences(this);
            deviceId = prefs.GetString("Device_ÚUID", null);
            if (deviceId == null)
            {
                // Twelve characters taken from the 64-character alphabet in RandomString.
                deviceId = RandomString(12);
                var editor = prefs.Edit();
                editor.PutString("Device_ÚUID", deviceId);
                // Apply writes the preference asynchronously; the id is already held in the field
                // for this session.
                editor.Apply();
            }

            SetContentView(Resource.Layout.dashboard_activity);

            StringResources.Culture = CultureInfo.CurrentUICulture;

            // firstLaunch defaults to true and is restored from saved state when present. OnResume
            // passes it to Load to decide whether to connect, then clears it.
            if (savedInstanceState != null)
            {
                firstLaunch = savedInstanceState.GetBoolean("FirstLaunch", true);
            }
            else
            {
                firstLaunch = true;
            }

            // OnResume loads the account and drawer only while migrate is false, so it is reset
            // before the first resume.
            migrate = false;
            Init();
        }

        // Looks up and wires the views. It must run after SetContentView, because every
        // FindViewById here reads the dashboard layout.
        protected override void Init()
        {
            base.Init();

            dashboardLayout = FindViewById<ViewGroup>(Resource.Id.dashboard_layout);
            AddProgressIndicator(dashboardLayout);

            // A launch carrying the Upload extra starts upload mode and shows a close icon in
            // place of the drawer icon.
            isFileUploadRequested = Intent.HasExtra("Upload");
            SetupToolbar("DocuWare", isFileUploadRequested ? Resource.Drawable.action_close : Resource.Drawable.action_menu);

            openAccountsList = false;

            var appVersion = FindViewById<TextView>(Resource.Id.dashboard_version);
            appVersion.Text = StringResources.version + " " + PackageManager.GetPackageInfo(PackageName, 0).VersionName;

            var appId = FindViewById<TextView>(Resource.Id.dashboard_id);
            appId.Text = $"ID: {deviceId}";

            drawer = FindViewById<DrawerLayout>(Resource.Id.drawer_layout);
        	// Opening the accounts screen is deferred to this event so it does not start while the
        	// drawer is still animating closed.
        	drawer.DrawerClosed += (object sender, DrawerLayout.DrawerClosedEventArgs e) =>
            {
                if (openAccountsList)
                {
                    openAccountsList = false;

                    var intent = new Intent(this, typeof(AccountsActivity));
                    StartActivityForResult(intent, 0);
                }
            };

            currentUsernameText = FindViewById<TextView>(Resource.Id.username);
            currentOrganizationText = FindViewById<TextView>(Resource.Id.organization_name);

            showAccountsButton = FindViewById<RelativeLayout>(Resource.Id.show_accounts_button);
            headerImage = FindViewById(Resource.Id.show_accounts_image);
            // The arrow turns to 180 when leaving the Functions view and back to 0 otherwise. It
            // reads CurrentView before Switch changes it.
            showAccountsButton.Click += (object sender, EventArgs e) =>
            {
                headerImage.Animate().Rotation(adapter.CurrentView == DrawerAdapter.DrawerView.Functions ? 180 : 0).SetDuration(250);
                adapter.Switch();
            };

            recyclerView = FindViewById<RecyclerView>(Resource.Id.recycler_view);

            layoutManager = new LinearLayoutManager(this);
            recyclerView.SetLayoutManager(layoutManager);

            // Every area fragment is placed in fragment_container through this navigator;
            // UpdateDrawer and the drawer handlers read its CurrentFragment.
            fragmentNavigator = new FragmentNavigator(this, Resource.Id.fragment_container);

            // The launch link is kept only when at least one account is stored; with none, the
            // user is sent to the accounts screen and the link is dropped.
            bool isAnyAccountSignedIn = RealmHelper.Instance.Realm.All<RealmAccount>().Any();
            if (isAnyAccountSignedIn)
            {
                rawNavigationLink = Intent.DataString;
            }
        }

        // Cancels any running refresh and removes the workflow handler. This balances the
        // subscription added in OnResume, so the handler is not attached twice after a stop and
        // resume.
        protected override void OnStop()
        {
            refreshCts?.Cancel();
            TimerTask.Instance.WorkflowUpdated -= OnWorkflowUpdated;
            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("DashboardActivity.OnStop"));
            base.OnStop();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }

        // Reloads the current account and drawer, subscribes to workflow updates, then tries any
        // pending link.
        protected override void OnResume()
        {
            base.OnResume();
            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("DashboardActivity.OnResume"));
            if (!migrate)
            {
                CurrentAccount = ConnectorHelper.LoadCurrentAccount(CurrentActivity);
                // Only the first resume passes true, so only then does Load start a connection
                // when not logged in.
                Load(firstLaunch);
            }

            TimerTask.Instance.WorkflowUpdated += OnWorkflowUpdated;

            firstLaunch = false;
            
            NavigateToIntegrationUrlIfPossibleAndNeeded();
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            // With LaunchMode.SingleTask a link tapped while the activity already exists arrives
            // here instead of OnCreate, so the stored link is replaced with the new one. The screens
            // above were cleared and this one comes to the front, so its dialogs show here.
            rawNavigationLink = intent.DataString;
            // CurrentActivity is pointed back at this screen so dialogs raised while handling the
            // link appear here.
            CurrentActivity = this;
            // A share arriving here switches the living dashboard to upload mode, as OnCreate does.
            if (intent.HasExtra("Upload"))
            {
                // Intent is replaced so later reads of Upload and related extras see the new
                // share.
                Intent = intent;
                isFileUploadRequested = true;
                toolbar.SetNavigationIcon(Resource.Drawable.action_close);
            }
            NavigateToIntegrationUrlIfPossibleAndNeeded();
        }

        void NotifyIntegrationUrlIsUnsupported()
        {
            ShowErrorDialog(StringResources.integration_url_not_supported, false);
        }

        // Dispatches the pending link once both conditions hold; otherwise it is left for the next
        // call.
        void NavigateToIntegrationUrlIfPossibleAndNeeded()
        {
            if (!ShouldNavigateAutomatically)
                return;
            if (!CanNavigateAutomatically)
                return;

            NavigateToIntegrationUrl(rawNavigationLink);
            // Cleared after dispatch, even when dispatch shows an error, so the same link is not
            // handled twice.
            rawNavigationLink = null;
        }

        // Parse failures go to ExceptionHandler and stop here. The link's host and the current
        // account's host are compared without port and ignoring case; a mismatch, or no host on
        // either side, shows the wrong-account error.
        void NavigateToIntegrationUrl(string rawNavigationLink)
        {
            IntegrationURL integrationUrl = null;
            try
            {
                integrationUrl = IntegrationLinkFacade.ParseIntegrationUrl(rawNavigationLink);
            }
            catch (Exception exception)
            {
                ExceptionHandler.Handle(exception);
                return;
            }

            string urlFromIntegrationUrl = URLTools.HostWithoutPort(integrationUrl.ParsedUrl.BaseUrl);
            if (urlFromIntegrationUrl == null ||
                !urlFromIntegrationUrl.Equals(CurrentAccount?.URL == null ? null : URLTools.HostWithoutPort(CurrentAccount.URL),
                    StringComparison.OrdinalIgnoreCase))
            {
                ShowErrorDialog(StringResources.integration_url_incorrect_account, false);
                return;
            }
            switch (integrationUrl.Type)
            {
                case IntegrationURL.IntegrationURLType.WorkflowSingleTask:
                {
                    // An empty task id becomes null, so the tasks screen opens the workflow
                    // instance without a specific task.
                    var workflowTaskId = integrationUrl.WorkflowTaskId == Guid.Empty
                        ? null
                        : integrationUrl.WorkflowTaskId.ToString();
                    DisplayWorkflowEntity(integrationUrl.WorkflowId.ToString(),
                        integrationUrl.WorkflowInstanceId.ToString(),
                        workflowTaskId);
                    break;
                }
                case IntegrationURL.IntegrationURLType.WorkflowSentRequest:
                    // Sent requests pass the fixed id WorkflowRequests_Id in place of a workflow
                    // id, and the task id string as it is.
                    DisplayWorkflowEntity("WorkflowRequests_Id", integrationUrl.WorkflowInstanceId.ToString(),
                        integrationUrl.WorkflowTaskId.ToString());
                    break;
                case IntegrationURL.IntegrationURLType.WorkflowTaskList:
                    // Task list links are handled only for the User role (the one who gets the
                    // tasks); the Controller role is reported as unsupported.
                    if (integrationUrl.WorkflowRoleType != IntegrationURL.WorkflowRoleTypeEnum.User)
                    {
                        NotifyIntegrationUrlIsUnsupported();
                        return;
                    }
                    DisplayWorkflowEntity(integrationUrl.WorkflowId.ToString());
                    break;
                case IntegrationURL.IntegrationURLType.ViewerFCandDocId:
                {
                    // Opens the result list with the viewer flag, the document id and the file
                    // cabinet id.
                    var intent = new Intent(this, typeof(ResultListActivity));
                    intent.PutExtra("IntegrationViewerFileCabinet", true);

                    intent.PutExtra("Document_Id", integrationUrl.DocId);

                    intent.PutExtra("FileCabinet_Id", integrationUrl.FileCabinetGuid.ToString());

                    StartActivityForResult(intent, 0);
                    break;
                }
                case IntegrationURL.IntegrationURLType.ResultListAndViewerRL:
                {
                    // The query is passed as a string together with its culture flag, the
                    // one-document flag and the result list dialog id.
                    var intent = new Intent(this, typeof(ResultListActivity));
                    intent.PutExtra("IntegrationResultListAndViewer", true);
                    intent.PutExtra("IntegrationQuery", integrationUrl.Query?.ToString());
                    intent.PutExtra("IntegrationQueryInInvariantCulture", integrationUrl.QueryInInvariantCulture);
                    intent.PutExtra("IntegrationDisplayOneDoc", integrationUrl.DisplayOneDoc);
                    intent.PutExtra("Dialog_Id", integrationUrl.ResultListGuid.ToString());
                    // The search dialog id is added only when the link carries a non-empty one.
                    if (integrationUrl.SearchDialogGuid != Guid.Empty)
                    {
                        intent.PutExtra("IntegrationSearchDialogGuid",
                            integrationUrl.SearchDialogGuid.ToString());
                    }
                    StartActivityForResult(intent, 0);
                    break;
                }
                // Any other link type is reported as unsupported.
                default:
                    NotifyIntegrationUrlIsUnsupported();
                    break;
            }
        }

        // Packs the workflow ids into a bundle through WorkflowTaskParameters and shows the My
        // Tasks area with no title.
        void DisplayWorkflowEntity(string workflowId, string workflowInstanceId = null, string workflowTaskId = null)
        {
            var data = new Bundle();
            new WorkflowTaskParameters(workflowId, workflowInstanceId, workflowTaskId).SaveTo(data);
            fragmentNavigator.Show(DrawerFunction.MyTasks, null, data);
        }

        // When the connection is not skipped, the account chosen for after migration becomes
        // current and the drawer is reloaded without starting a new connection.
        protected override void OnMigrationFinished(bool oldAccountsSkipped)
	    {
            base.OnMigrationFinished(oldAccountsSkipped);

		    if (!skipConnection)
		    {
			    CurrentAccount = accountToConnectAfterMigration;
			    Load(false);
		    }
	    }

        // With no stored account, clears CurrentAccount and opens the accounts screen for a
        // result. Otherwise it rebuilds the drawer and, when asked to, connects only if the
        // connector is not already logged in.
        void Load(bool connect)
        {
            var realmAccounts = RealmHelper.Instance.Realm.All<RealmAccount>().ToList();
            if (realmAccounts.Count == 0)
            {
                CurrentAccount = null;
                Intent intent = new Intent(this, typeof(AccountsActivity));
                StartActivityForResult(intent, 0);
            }
            else
            {
                UpdateDrawer();
                if (connect && !Mobile4.Connect.Connector.Instance.IsLoggedIn)
                    Connect(CurrentAccount);
            }
        }

        // The home button closes the screen in upload mode; otherwise it opens the drawer unless
        // an accounts-list opening is pending.
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("DashboardActivity.OnOptionsItemSelected"));

            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("DashboardActivity.HomeButtonPressed"));
                    if (isFileUploadRequested)
                    {
                        ProcessNavigatedBackward();
                        Finish();
                    }
                    else
                    {
                        if (!openAccountsList)
                        {
                            drawer.OpenDrawer((int)GravityFlags.Start);
                        }
                    }

                    return true;
                    
            }
            return false;
        }

        // Acts only on an OK result that carries data; other results are ignored.
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (resultCode == Result.Ok && data != null)
            {
                // A child screen can ask the dashboard to close through Close_Dashboard_Key;
                // otherwise a file cabinet that is gone makes the current area refresh.
                if (data.GetBooleanExtra(Close_Dashboard_Key, false))
					Finish();
                else
                {
                    // An Error_404 value equal to Missing_FileCabinet makes the current area
                    // reload; an absent extra reads as 0.
                    var error404 = data.GetIntExtra("Error_404", 0);
                    if (error404 == (int)ObjectGoneExceptionCode.Missing_FileCabinet)
                        fragmentNavigator.CurrentFragment.RequireRefresh();
                }
            } 
        }

        // Rebuilds the drawer from the stored accounts, sorted by organization name then username.
        // It needs at least one stored account, because the fallback uses First, which throws on
        // an empty list; Load checks this before calling it.
        public void UpdateDrawer()
        {
            var realmAccounts = RealmHelper.Instance.Realm.All<RealmAccount>().ToList();
            RealmAccount currentRealmAccount = null;

            var orderedRealmAccounts = realmAccounts
                .OrderBy(r => r.Organization.Name)
                .ThenBy(r => r.Username)
                .ToList();

            // The stored entry matching CurrentAccount is searched only when an account is set.
            if (CurrentAccount != null)
            {
                // If user is logged-in, then set current account and title on the top of the dashboard
                currentRealmAccount = orderedRealmAccounts
                    .FirstOrDefault(r => r.IsEqualToAccount(CurrentAccount));
            }

            if (currentRealmAccount == null)
            {
                // If user is not logged-in, current account will be null. Let's set the first account then after sorting
                currentRealmAccount = orderedRealmAccounts.First();
                // With no match, the first sorted entry is used and CurrentAccount is set from the
                // accounts manager entry equal to it, which may still be null.
                CurrentAccount = AccountsManager.Instance.Accounts.FirstOrDefault(currentRealmAccount.IsEqualToAccount);
            }

            if (CurrentAccount != null)
            {
                currentUsernameText.Text = CurrentAccount.Username;
                if (!String.IsNullOrEmpty(CurrentAccount.Organization))
                {
                    currentOrganizationText.Text = CurrentAccount.Organization;
                }
                else
                {
                    currentOrganizationText.Text = "";
                }
            }

            // The account list holds every stored account except the current one, which already
            // appears in the header.
            var accounts = new List<DrawerListItem>();

            foreach (var realmAccount in orderedRealmAccounts)
            {
                if (!realmAccount.IsEqualToAccount(CurrentAccount))
                {
                    var item = new DrawerListItem(realmAccount);

                    accounts.Add(item);
                }
            }

            // The adapter is created once with the current fragment's function; later calls only
            // replace its account list.
            if (adapter == null)
            {
                adapter = new DrawerAdapter(accounts, fragmentNavigator.CurrentFragment.Function);
                recyclerView.SetAdapter(adapter);
                adapter.ItemClick += OnDrawerItemClick;
            }
            else
            {
                adapter.Accounts = accounts;
            }

            // Tasks are summed over valid workflows only. For example, valid workflows with 3 and
            // 2 tasks and an invalid one with 5 give 5.
            int workflowTasksCount = 0;
            int dialogCount = 0;

            if (currentRealmAccount.Organization.Workflows != null && currentRealmAccount.Organization.Workflows.Count > 0)
            {
                foreach(WorkflowWrapper workflowWrapper in currentRealmAccount.Organization.Workflows)
                {
                    if (workflowWrapper.IsValid)
                    {
                        workflowTasksCount += workflowWrapper.TasksCount;
                    }
                }
            }

            // Only dialogs of Type 6 that are visible and valid count. Their positive ListsCount
            // values are summed; for example, 4 and 0 give 4.
            bool hasTasksListDialog = false;

            if (currentRealmAccount.Organization.Dialogs != null && currentRealmAccount.Organization.Dialogs.Count > 0)
            {
                hasTasksListDialog =
                    currentRealmAccount.Organization.Dialogs.FirstOrDefault(dg =>
                        dg.Type == 6 && dg.IsVisible && dg.IsValid) !=
                    null;

                if(hasTasksListDialog)
                {
                    List<DialogWrapper> dialogs = currentRealmAccount.Organization.Dialogs
                        .Where(dg =>
                            dg.Type == 6 && dg.IsVisible && dg.IsValid).ToList();

                    foreach (DialogWrapper dialog in dialogs)
                    {
                        if (dialog.ListsCount > 0)
                        {
                            dialogCount += dialog.ListsCount;
                        }
                    }
                }
            }

            // The launcher icon badge shows the workflow task count.
            ShortcutBadger.ApplyCount(CurrentActivity, workflowTasksCount);
            // The licenses entry is shown unless BookedLicense is 2.
            bool shouldDisplayLicense = currentRealmAccount.Organization.BookedLicense != 2;
            adapter.UpdateFunctions(workflowTasksCount, dialogCount, hasTasksListDialog, shouldDisplayLicense);

            // Area choice in order of priority: upload mode forces document trays; an upload
            // notification opens document trays plus the result list; otherwise the first function
            // is selected when the current area is no longer offered.
            if (isFileUploadRequested)
            {
                SelectArea(adapter.Functions.First(f => f.Function == DrawerFunction.DocumentTrays));
            }
            else if (Intent.HasExtra("Upload_Notification"))
            {
                // The extra is removed first so that later calls to UpdateDrawer do not handle the
                // same notification again.
                Intent.RemoveExtra("Upload_Notification");
                SelectArea(adapter.Functions.First(f => f.Function == DrawerFunction.DocumentTrays));

                var intent = new Intent(this, typeof(ResultListActivity));

                intent.PutExtra("FileCabinet", Intent.GetStringExtra("FileCabinet"));
                intent.PutExtra("FileCabinet_Id", Intent.GetStringExtra("FileCabinet_Id"));

                if (Intent.HasExtra("Upload_Error"))
                {
                    intent.PutStringArrayListExtra("Upload_Error", Intent.GetStringArrayListExtra("Upload_Error"));
                }

                // Without the 401 marker, the result list opens with any upload errors. With it,
                // the errors are handled here and no result list opens.
                if (!Intent.HasExtra("Upload_Error_401"))
                {
                    StartActivity(intent);
                }
                else if (Intent.HasExtra("Upload_Error_401"))
                {
                    DeserializeException();
                    Intent.RemoveExtra("Upload_Error_401");
                }

            }
            else if (!adapter.Contains(fragmentNavigator.CurrentFragment.Function))
            {
                SelectArea(adapter.Functions[0]);
            }
        }

        // Reads the serialized upload errors, removes the extra so they are handled once, and
        // passes each rebuilt exception to ExceptionHandler.
        private void DeserializeException()
        {
            var uploadErrors = Intent.GetStringArrayListExtra("Upload_Error");
            Intent.RemoveExtra("Upload_Error");

            foreach (var uploadError in uploadErrors)
            {
                var exception = ReadException(uploadError);
                ExceptionHandler.Handle(exception);
            }
        }

        internal static Exception ReadException(string json)
        {
            var jObject = JObject.Parse(json);
            var typeName = (string)jObject["$type"];
            var type = typeName == null ? null : Type.GetType(typeName, false);
            if (type == null || !typeof(Exception).IsAssignableFrom(type))
                type = typeof(Exception);
            return (Exception)jObject.ToObject(type);
        }

        // A function entry either selects an area or, for Manage accounts, closes the drawer so
        // the accounts screen opens from DrawerClosed. An account entry switches to that account.
        void OnDrawerItemClick(object sender, int position)
        {
            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("DashboardActivity.OnDrawerItemClick"));

            DrawerListItem item = adapter.GetItemAt(position);
            if (item == null)
                return;
            if (item.Account == null)
            {
                if (item.Function == DrawerFunction.ManageAccounts)
                {
                    UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("DashboardActivity.OnDrawerItemClick.ManageAccounts"));
                    openAccountsList = true;
                    drawer.CloseDrawer((int)GravityFlags.Start);
                }
                else
                {
                    SelectArea(item);
                }
            }
            else
            {
                drawer.CloseDrawer((int)GravityFlags.Start);

                // The chosen account becomes current before UpdateDrawer, so it moves out of the
                // list into the header. The fragment is then synchronized and a connection
                // started.
                CurrentAccount = AccountsManager.Instance.Accounts.FirstOrDefault(item.Account.IsEqualToAccount);
                UpdateDrawer();
                fragmentNavigator.CurrentFragment.SynchronizeUI();
                Connect(CurrentAccount);
            }
        }

        // Licenses opens its own screen and leaves the selected area unchanged. Other functions
        // show their fragment titled with the upload text in upload mode, and mark the entry as
        // selected.
        void SelectArea(DrawerListItem item)
        {
            if (item.Function == DrawerFunction.Licenses)
            {
                UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("DashboardActivity.SelectArea.Licenses"));
                Intent intent = new Intent(this, typeof(LicensesActivity));
                StartActivity(intent);
            }
            else
            {
                UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("DashboardActivity.SelectArea." + item.Function.ToString()));
                fragmentNavigator.Show(item.Function, isFileUploadRequested ? StringResources.upload_to_docuware : item.Name);

                if (drawer.IsShown)
                    drawer.CloseDrawer((int)GravityFlags.Start);

                adapter.UpdateSelectedFunction(item);
            }
        }

        // Leaving upload mode removes the Upload extra and disposes the share state. The current
        // area is saved in every case.
        void ProcessNavigatedBackward()
        {
            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("DashboardActivity.OnBackPressed"));

            if (isFileUploadRequested)
            {
                Intent.RemoveExtra("Upload");
                ShareHelper.Instance.Dispose();
            }

            SaveCurrentFragmentInPreferences();
        }

        public override void OnBackPressed()
        {
            ProcessNavigatedBackward();
            base.OnBackPressed();
        }

        // The current fragment may not exist yet, hence the null check.
        protected override void OnOffline()
        {
            base.OnOffline();
            fragmentNavigator.CurrentFragment?.SynchronizeUI();
        }

        // firstLaunch is saved so a recreated screen does not reconnect as on a cold start.
        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            outState.PutBoolean("FirstLaunch", firstLaunch);
            SaveCurrentFragmentInPreferences();
        }

        void SaveCurrentFragmentInPreferences()
        {
            fragmentNavigator.PersistCurrentFunction();
        }

        // Reloads the account and drawer without connecting, refreshes the current fragment, then
        // retries any pending link now that the connection state may have changed.
        public override void SynchronizeUI()
        {
            CurrentAccount = ConnectorHelper.LoadCurrentAccount(CurrentActivity);
            Load(false);

            if (fragmentNavigator.CurrentFragment != null)
            {
                fragmentNavigator.CurrentFragment.SynchronizeUI();
            }
            NavigateToIntegrationUrlIfPossibleAndNeeded();
        }

        // Runs on workflow changes while the screen is between OnResume and OnStop. It refreshes
        // the counts, and refreshes the fragment only when My Tasks is shown.
        void OnWorkflowUpdated(object sender)
        {
            UpdateDrawer();
            if (fragmentNavigator.CurrentFragment is MyTasksFragment)
                fragmentNavigator.CurrentFragment.SynchronizeUI();
        }

        // Each character is drawn independently from the 64-character alphabet, using a new Random
        // for each call.
        static string RandomString(int length)
        {
            Random random = new Random();
            return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_0123456789", length)
                                        .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        // These values are used in the IntentFilter attributes above, so they must be compile-time
        // constants.
        public const string HttpsScheme = "https";
        public const string DocuWareCustomScheme = "dwmobile";
        public const string Host = "*.docuware.cloud";

        
        // Updates the current account's platform properties under a new cancellation source,
        // recounts the Type TaskList dialogs only while the Lists area is shown, then rebuilds the
        // drawer. The finally block clears the source and hides the progress indicator, even on
        // failure or cancellation; exceptions still reach the caller.
        internal async Task RefreshAsync()
        {
            try
            {
                var realm = RealmHelper.Instance.Realm;
                var realmAccounts = realm.All<RealmAccount>().ToList();
                var realmAccount = realmAccounts.FirstOrDefault(r => r.IsEqualToAccount(CurrentAccount));

                refreshCts = new CancellationTokenSource();

                await realmAccount.UpdatePlatformPropertiesAsync(refreshCts.Token);

                // Renew dialog count if current tab is Lists
                if (fragmentNavigator.CurrentFragment.Function == DrawerFunction.Lists)
                {
                    // Get the number of results of each Tasks list
                    foreach (var dialog in realmAccount.Organization.Dialogs)
                    {
                        if (dialog.DialogType == ExtendedDialogTypes.TaskList)
                        {
                            await dialog.UpdateCountResultAsync(refreshCts.Token);
                        }
                    }
                }
                UpdateDrawer();
            }
            finally
            {
                refreshCts = null;
                IsIndicatingProgress = false;
            }
        }

        
    }
}
