/*
 * Supplies the shared base for the app's Android screens: toolbar and connection-bar setup, a
 * full-screen progress indicator, snackbar, toast and dialog helpers, and an optional single text
 * action in the action bar. Login state is shared through the static CurrentActivity and
 * isConnecting fields, so connection callbacks update whichever BaseActivity is current rather
 * than the one that started the connect. OnResume drives the flow: it refreshes the connection
 * bar, and on first launch or after the app left the foreground it either starts an account
 * migration, whose completion in OnMigrationFinished decides whether to connect, or reconnects.
 * Navigation tracking through StartActivity, Finish and OnBackPressed lets OnStop tell leaving the
 * app apart from moving between screens. Subclasses must call SetupToolbar before the connection
 * bar can show, and AddProgressIndicator before the progress properties do anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.AppCenter.Crashes;
using Mobile4.Connect;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using AndroidX.Core.Content;
using Android.OS;
using Android.Runtime;
using Google.Android.Material.Snackbar;
using AndroidX.AppCompat.App;
using Android.Util;
using Android.Views;
using AndroidX.AppCompat.Widget;
using Android.Views.InputMethods;
using Android.Widget;
using DebugInfoBackend;
using Google.Android.Material.AppBar;
using Mobile4.AccountsList;
using Mobile4.Droid.Accounts;
using Mobile4.Droid.Connect;
using Mobile4.Droid.Generic;
using Mobile4.Droid.Localization;
using Mobile4.Droid.MyTasks;
using Mobile4.PlatformWrappers;
using Android.Net;
using Microsoft.AppCenter.Analytics;
using AlertDialog = Android.App.AlertDialog;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using Uri = Android.Net.Uri;

namespace Mobile4.Droid
{
    /// <summary>
    /// Subclasses implement SynchronizeUI to refresh their content; the base calls it on the
    /// current activity once a login has been saved, or when migration finishes without a new
    /// connection.
    /// </summary>
    public abstract class BaseActivity : AppCompatActivity
    {
        /// <summary>
        /// Null until SetupToolbar caches it; a non-null value makes later SetupToolbar calls
        /// return early.
        /// </summary>
        protected Toolbar toolbar;
        /// <summary>
        /// Set only when OnCreateOptionsMenu inflates the single-text menu, which needs a non-empty
        /// SingleTextActionText; while null, the enable and IME logic treats the action as
        /// disabled.
        /// </summary>
        protected IMenuItem singleTextAction;
        /// <summary>
        /// Last snackbar shown, kept so DismissSnackbar can close it.
        /// </summary>
        private Snackbar snack;
        private Toast toast;

        /// <summary>
        /// Created once by AddProgressIndicator and cleared by Init; while null,
        /// IsIndicatingProgress and HasCancellationRequester read false and ignore writes.
        /// </summary>
        private FullscreenIndeterminateProgressIndicatorLite progressIndicator;
        /// <summary>
        /// Shared by all instances; Init and OnResume set it to this activity, and connection and
        /// migration callbacks cast it to BaseActivity to update the screen.
        /// </summary>
        private static Activity currentActivity;

        /// <summary>
        /// True when the activity is being left through in-app navigation (back, home, finish,
        /// starting another screen); OnStop treats false as the app going to the background, and
        /// OnResume resets it.
        /// </summary>
        private bool isNavigation;
        /// <summary>
        /// Set by OnStop when the app leaves the foreground, so the next OnResume checks migration
        /// or reconnects. Cleared by Init, by OnRequestPermissionsResult, and once OnResume has
        /// begun a reconnect.
        /// </summary>
        private bool reconnect;
        protected bool locked;
        /// <summary>
        /// When true, OnResume runs the migration check, and UpdateConnectionBar does not call
        /// OnOffline.
        /// </summary>
        protected bool firstLaunch;
        /// <summary>
        /// True while a migration runs; the offline connection bar then hides its login button.
        /// </summary>
        protected bool migrate = false;
        /// <summary>
        /// Outcome of OnMigrationFinished: true when the current login already matches the migrated
        /// data, so no Connect call is made.
        /// </summary>
        protected bool skipConnection = false;
        /// <summary>
        /// Set by OnMigrationFinished when old accounts were skipped and no migrated accounts
        /// exist.
        /// </summary>
        protected static bool showDownloadClassicDialog;

        /// <summary>
        /// Null on layouts without the payload connection bar; UpdateConnectionBar then changes no
        /// views.
        /// </summary>
        private View connectionBar;
        private ImageView connectionBarLight;
        private TextView connectionBarText;

        /// <summary>
        /// Static, so every screen shows the busy state while a connect started anywhere is
        /// pending; it also stops the bar's login button from starting a second Reconnect.
        /// </summary>
        public static bool isConnecting;

        private TextView connectionBarButton;
        
        /// <summary>
        /// Loaded before migration starts and used by OnMigrationFinished as the preferred account
        /// to connect; replaced there if it is missing from the local accounts.
        /// </summary>
        protected Account accountToConnectAfterMigration;
        
        /// <summary>
        /// Stops StartActivityForwardResult from launching a second forwarded activity while one is
        /// pending; cleared on every OnActivityResult.
        /// </summary>
        private bool isForwardingResult;

        private const int ResultForwarderRequestCode = 17;

        /// <summary>
        /// Static flag for the process: the first OnResume cancels any pending workflow broadcast
        /// and sets it, and OnStop clears it when it schedules a new alarm, so the next resume
        /// cancels that alarm again.
        /// </summary>
        private static bool alarmChecked = false;
       
        public abstract void SynchronizeUI();
        
        /// <summary>
        /// Non-empty text makes OnCreateOptionsMenu add the single text action with this title; the
        /// same text becomes the IME action label while the action is enabled.
        /// </summary>
        protected virtual string SingleTextActionText 
        { 
            get 
            { 
                return null; 
            } 
        }
        
        /// <summary>
        /// Read by UpdateSingleTextActionEnabledState to set the menu item's enabled state; the
        /// default keeps the action enabled.
        /// </summary>
        protected virtual bool ShouldSingleTextActionBeEnabled 
        { 
            get 
            { 
                return true; 
            } 
        }

        /// <summary>
        /// Static accessor for the shared current activity, set by Init and OnResume of any
        /// BaseActivity.
        /// </summary>
        public static Activity CurrentActivity
        {
            get
            {
                return currentActivity;
            }
            set
            {
                currentActivity = value;
            }
        }

        /// <summary>
        /// Turning progress on hides the keyboard first. Without an indicator the getter returns
        /// false and the setter does nothing.
        /// </summary>
        public bool IsIndicatingProgress
        {
            get
            {
                return progressIndicator?.IsAvailableAndVisible ?? false;
            }
            set
            {
                if (progressIndicator == null)
                {
                    return;
                }

                if (value)
                {
                    CloseKeyboard();
                }

                progressIndicator.IsAvailableAndVisible = value;
            }
        }

        /// <summary>
        /// Controls whether the indicator offers cancellation; its CancelRequested event reaches
        /// ProcessInProgressOperationCancelRequested.
        /// </summary>
        public bool HasCancellationRequester
        {
            get
            {
                return progressIndicator?.HasCancellationRequester ?? false;
            }
            set
            {
                if (progressIndicator == null)
                {
                    return;
                }

                progressIndicator.HasCancellationRequester = value;
            }
        }

        /// <summary>
        /// Not called within this class; it clears the reconnect, lock and progress indicator state
        /// and makes this activity current.
        /// </summary>
        protected virtual void Init()
        {
            reconnect = false;
            progressIndicator = null;
            locked = false;
            CurrentActivity = this;
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Logs the resume through the UI event mapping table before any state changes.
            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("BaseActivity.OnResume"));
            IsIndicatingProgress = false;
                        
            // Runs once until OnStop clears alarmChecked: NoCreate only looks up an existing
            // pending broadcast for WorkflowReceiver, which is cancelled if found; no new alarm is
            // created here.
            if (!BaseActivity.alarmChecked)
            {
            BaseActivity.alarmChecked = true;
            
            Intent workflowIntent = new Intent(this, typeof(WorkflowReceiver));
            PendingIntent pendingIntentWorkflow = PendingIntent.GetBroadcast(this, 0, workflowIntent, PendingIntentFlags.NoCreate);
            if (pendingIntentWorkflow != null)
            {
                pendingIntentWorkflow.Cancel();
            }

            }
            
            // Made current again because another BaseActivity may have taken the slot while this
            // one was hidden.
            CurrentActivity = this;

            // The bar shows when offline, while any connect is pending, or when the screen was
            // opened for upload; a logged-in screen otherwise hides it.
            if (!Connector.Instance.IsLoggedIn || BaseActivity.isConnecting || this.Intent.HasExtra("Upload"))
            {
                UpdateConnectionBar();
            }
            else if (Connector.Instance.IsLoggedIn)
            {
                if (connectionBar != null)
                {                   
                    connectionBar.Visibility = ViewStates.Gone;
                }
            }

            // Migration and reconnect only happen on first launch, or when OnStop saw the app
            // leave the foreground.
            if (firstLaunch || reconnect)
            {
                MigrationHandler migrationHandler = new MigrationHandler(OnMigrationFinished);

                // An inconsistent store means migration is needed; Nosensor fixes the orientation
                // until OnMigrationFinished sets Sensor again, and migrate hides the bar's login
                // button.
                if (!migrationHandler.IsConsistent)
                {
                    migrate = true;
                    RequestedOrientation = ScreenOrientation.Nosensor;
                    UpdateConnectionBar();

                    // After a return from the background with removed accounts, the app restarts
                    // instead of migrating in place: the launch intent with ClearTop and NewTask
                    // starts the launcher activity and this one finishes. The dialog cannot be
                    // cancelled, so the button is the only way out.
                    if (!firstLaunch && migrationHandler.AccountsWereRemoved)
                    {
                        AlertDialog.Builder builderRestartRequired = new AlertDialog.Builder(this, Resource.Style.AppCompatAlertDialogStyle);
                        builderRestartRequired.SetTitle("Restart required");
                        builderRestartRequired.SetMessage("One or more accounts were removed. The app will be restarted to restore the data.");
                        builderRestartRequired.SetNeutralButton(StringResources.ok_button, (a, b) =>
                        {
                            Intent intent = BaseContext.PackageManager.GetLaunchIntentForPackage(BaseContext.PackageName);
                            intent.AddFlags(ActivityFlags.ClearTop);
                            intent.AddFlags(ActivityFlags.NewTask);
                            StartActivity(intent);
                            Finish();
                        });
                        AlertDialog dialogRestartRequired = builderRestartRequired.Create();
                        dialogRestartRequired.SetCancelable(false);
                        dialogRestartRequired.Show();
                    }
                    else
                    {
                        // The account to restore is read before migration starts; the screen stays
                        // on until OnMigrationFinished clears the flag.
                        accountToConnectAfterMigration = ConnectorHelper.LoadCurrentAccount(CurrentActivity);
                        Window.AddFlags(WindowManagerFlags.KeepScreenOn);
                        // We seem to be getting our app's container view as the focused one, so delaying the migration a bit
                        Window.DecorView.RootView.PostDelayed(
                            () => { migrationHandler.Start(); },
                            250
                            );
                    }
                }
                else if (reconnect)
                {
                    // Cleared before connecting so a later resume does not reconnect again;
                    // nothing more happens if the session is still logged in.
                    reconnect = false;
                    if (!Connector.Instance.IsLoggedIn)
                    {
                        Reconnect();
                    }
                }
            }

            // Only navigation started after this resume counts when OnStop runs.
            isNavigation = false;
        }

        /// <summary>
        /// Syncs the menu item with ShouldSingleTextActionBeEnabled. Only on an actual change it
        /// recomputes the focused editor's IME action, which is Go only while the action is
        /// enabled. It returns the desired state even when there is no menu item.
        /// </summary>
        protected bool UpdateSingleTextActionEnabledState()
        {
            bool shouldActionBeEnabled = ShouldSingleTextActionBeEnabled;

            if (singleTextAction != null && shouldActionBeEnabled != singleTextAction.IsEnabled)
            {
                singleTextAction.SetEnabled(shouldActionBeEnabled);
                ResetSingleLineTextEditorImeOptions(CurrentFocus as TextView);
            }
            
            return shouldActionBeEnabled;
        }

        /// <summary>
        /// Called from OnOptionsItemSelected when the single text action is tapped.
        /// </summary>
        protected virtual void ProcessSingleTextActionInvoked()
        {
            // Nothing here
        }

        /// <summary>
        /// Marks connecting and shows the busy bar before the async reconnect starts;
        /// OnConnectionCompleted runs from the awaiter callback, so this method returns at once.
        /// </summary>
        private void Reconnect()
        {
            isConnecting = true;
            UpdateConnectionBar();
            TaskAwaiter awaiter = ConnectorHelper.ReconnectAsync(BaseActivity.CurrentActivity).GetAwaiter();
            awaiter.OnCompleted(() =>
            {
                OnConnectionCompleted(awaiter);
            });
        }

        /// <summary>
        /// A null account is ignored. Unlike Reconnect, this keeps the screen on during the connect
        /// and clears that flag as the connect completes, before the result is handled.
        /// </summary>
        protected void Connect(Account account)
        {
            if (account == null)
            {
                return;
            }

            isConnecting = true;
            UpdateConnectionBar();
            Window.AddFlags(WindowManagerFlags.KeepScreenOn);
            TaskAwaiter awaiter = ConnectorHelper.ConnectAsync(account, BaseActivity.CurrentActivity).GetAwaiter();
            awaiter.OnCompleted(() =>
            {
                Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
                OnConnectionCompleted(awaiter);
            });
        }

        /// <summary>
        /// Calls ConnectAsync with a null account; the completion callback is empty.
        /// </summary>
        protected void Disconnect()
        {
            TaskAwaiter awaiter = ConnectorHelper.ConnectAsync(null, BaseActivity.CurrentActivity).GetAwaiter();
            awaiter.OnCompleted(() =>
            {
            });
        }

        /// <summary>
        /// GetResult rethrows any connect failure into the outer catch, which clears isConnecting
        /// and passes it to ExceptionHandler. After a successful login the account is saved next;
        /// isConnecting stays true until the save completes, so the bar keeps its busy state while
        /// saving.
        /// </summary>
        private void OnConnectionCompleted(TaskAwaiter awaiter)
        {
            try
            {
                awaiter.GetResult();

                if (Connector.Instance.IsLoggedIn)
                {
                    TaskAwaiter saveAwaiter = ConnectorHelper.SaveAccount(Connector.Instance.CurrentAccount).GetAwaiter();
                    saveAwaiter.OnCompleted(() =>
                    {
                        try
                        {
                            isConnecting = false;
                            saveAwaiter.GetResult();
                            (BaseActivity.CurrentActivity as BaseActivity).SynchronizeUI();
                            // The login event records the server version, the number of stored
                            // accounts, the server type derived from the account URL and the
                            // Android major version; a release of "13.0" gives "13".
                            var connector = Connector.Instance;
                            var products = RealmHelper.Instance.Realm.All<RealmAccount>().Count();
                            var url = URLTools.DocuWareServerType(connector.CurrentAccount.URL);
                            var androidVersion = Android.OS.Build.VERSION.Release.Split('.').First();
                            var parameters = new Dictionary<string, string>
                            {
                                { "DW version", connector.DocuWareVersion.ToString() },
                                { "Connections count", products.ToString() },
                                { "Server type", url.ToString() },
                                { "Android version", androidVersion }
                            };
                            // The same properties go to analytics and to the light dev message
                            // log.
                            AppCenterAnalytics.TrackEventReleaseOnly("Login", parameters);
                            DevMessageLogger.LogDevMessageLight(parameters);

                        }
                        catch (Exception connectionSavingException)
                        {
                            isConnecting = false;
                            ExceptionHandler.Handle(connectionSavingException);
                        }
                        finally
                        {
                            // Refreshes the current screen's bar after both a completed save and a
                            // failed one, but only while still logged in.
                            if (Connector.Instance.IsLoggedIn)
                            {
                                (BaseActivity.CurrentActivity as BaseActivity).UpdateConnectionBar();
                            }
                        }                                               
                    });
                }
                else
                {
                    // The connect finished without a login, so the bar switches to offline, which
                    // can trigger OnOffline.
                    isConnecting = false;
                    (BaseActivity.CurrentActivity as BaseActivity).UpdateConnectionBar();
                }
            }
            catch (Exception connectionException)
            {
                isConnecting = false;
                ExceptionHandler.Handle(connectionException);
            }
        }

        /// <summary>
        /// Restores sensor orientation and decides whether to connect. skipConnection is true when
        /// no accounts were migrated, when the only migrated account is the one logged in, when
        /// there is no preferred account and the logged-in account is among the migrated ones, or
        /// when the preferred account is logged in and still exists locally. Example: two migrated
        /// accounts, logged in to one and no preferred account gives skip; the same with a
        /// preferred account that is not logged in connects.
        /// </summary>
        protected virtual void OnMigrationFinished(bool oldAccountsSkipped)
        {
            migrate = false;
            RequestedOrientation = ScreenOrientation.Sensor;
            skipConnection = false;

            List<RealmAccount> realmAccounts = RealmHelper.Instance.Realm.All<RealmAccount>().ToList();
            List<Account> localAccounts = AccountsManager.Instance.Accounts;

            if (realmAccounts.Count == 0 || ((realmAccounts.Count == 1) &&
                Connector.Instance.IsLoggedIn &&
                (realmAccounts.FirstOrDefault(a => a.IsEqualToAccount(Connector.Instance.CurrentAccount)) != null)))
            {
                skipConnection = true;
            }
            else if (accountToConnectAfterMigration == null)
            {
                skipConnection = Connector.Instance.IsLoggedIn && realmAccounts.FirstOrDefault(a => a.IsEqualToAccount(Connector.Instance.CurrentAccount)) != null;
            }
            else
            {
                skipConnection = Connector.Instance.IsLoggedIn &&
                    accountToConnectAfterMigration.IsEqual(Connector.Instance.CurrentAccount) &&
                    localAccounts.FirstOrDefault(a => a.IsEqual(accountToConnectAfterMigration)) != null;
            }

            // When skipping, the current screen is refreshed and, with the workflow license
            // installed, the timer starts for the organization of the logged-in migrated account.
            if (skipConnection)
            {
                UpdateConnectionBar();
                showDownloadClassicDialog = oldAccountsSkipped && realmAccounts.Count == 0;
                (BaseActivity.CurrentActivity as BaseActivity).SynchronizeUI();

                if (TimerTask.Instance.IsWorkflowLicenseInstalled)
                {
                    RealmAccount realmAccount = realmAccounts.FirstOrDefault(a => a.IsEqualToAccount(Connector.Instance.CurrentAccount));
                    if (realmAccount != null)
                    {
                        TimerTask.Instance.Start(realmAccount.Organization);
                    }
                }
            }
            else
            {
                // Without a usable preferred account, the fallback is the first migrated account
                // sorted by organization name, then username; the list is not empty here because
                // an empty list always sets skipConnection. If no local account matches it,
                // Connect gets null and returns without connecting.
                if (accountToConnectAfterMigration == null || localAccounts.FirstOrDefault(a => a.IsEqual(accountToConnectAfterMigration)) == null)
                {
                    RealmAccount lastConnectedAccount = realmAccounts.OrderBy(r => r.Organization.Name).ThenBy(r => r.Username).ToList()[0];
                    accountToConnectAfterMigration = AccountsManager.Instance.Accounts.FirstOrDefault(lastConnectedAccount.IsEqualToAccount);
                }

                Connect(accountToConnectAfterMigration);
            }

            // Clears the keep-screen-on flag set before migration started; Connect sets and clears
            // its own.
            Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
        }

        /// <summary>
        /// Looks the toolbar up inside the app bar layout on each call, so the layout must contain
        /// toolbar_app_bar_layout.
        /// </summary>
        protected virtual AndroidX.AppCompat.Widget.Toolbar ToolbarCalculated
        {
            // This method can be called when the toolbar is not cached yet
            get
            {
                AppBarLayout appBarLayout = FindViewById<AppBarLayout>(Resource.Id.toolbar_app_bar_layout);
                return appBarLayout.FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar_app_bar);
            }
        }

        private void CacheToolbar()
        {
            toolbar = ToolbarCalculated;
        }
            
        /// <summary>
        /// Only the first call per activity installs the toolbar as the support action bar; later
        /// calls keep the first icon and title. A null title leaves the activity title unchanged
        /// and hides it. It also wires the connection bar, so screens that never call this never
        /// show one.
        /// </summary>
        protected void SetupToolbar(string title, int navigationIconResId = Resource.Drawable.ic_baseline_menu_24, bool shouldShowHomeButton = true)
        {
            if (toolbar != null)
            {
                // Already set up
                return;
            }

            CacheToolbar();
            toolbar.SetNavigationIcon(navigationIconResId);
            toolbar.ContentDescription = "HombreButton";

            bool shouldShowTitle = title != null;

            if (shouldShowTitle)
            {
                Title = title;
            }
            
            SetSupportActionBar(toolbar);
            AndroidX.AppCompat.App.ActionBar actionBar = SupportActionBar;
            actionBar.SetDisplayHomeAsUpEnabled(shouldShowHomeButton);
            actionBar.SetHomeButtonEnabled(shouldShowHomeButton);

            if (!shouldShowTitle)
            {
                actionBar.SetDisplayShowTitleEnabled(false);
            }

            SetupConnectionBar();
        }

        /// <summary>
        /// Looks the bar parts up once; the login button reconnects only while no connect is
        /// pending, so repeated taps start no parallel attempts.
        /// </summary>
        private void SetupConnectionBar()
        {
            connectionBar = FindViewById<View>(Resource.Id.payload_connection_bar);
            if (connectionBar == null)
            {
                // Not all screens have the connection bar
                return;
            }

            connectionBarLight = FindViewById<ImageView>(Resource.Id.connection_status_light);
            connectionBarText = FindViewById<TextView>(Resource.Id.connection_status_text);
            connectionBarButton = FindViewById<TextView>(Resource.Id.connection_status_button);

            connectionBarButton.Text = StringResources.login_button;
            connectionBarButton.Click += delegate
            {
                if (!isConnecting)
                {
                    Reconnect();
                }
            };
        }

        /// <summary>
        /// Shows one of three states: busy while isConnecting; connected, or the upload tray prompt
        /// when opened with an Upload extra, when logged in; otherwise offline with the login
        /// button unless a migration runs. The connected state hides the bar 750 ms later.
        /// </summary>
        private void UpdateConnectionBar()
        {
            if (connectionBar != null)
            {
                connectionBar.Visibility = ViewStates.Visible; 
                connectionBarButton.Visibility = ViewStates.Gone;
                connectionBarLight.Visibility = ViewStates.Visible; 

                if (isConnecting)
                {
                    connectionBarLight.SetImageResource(Resource.Drawable.connection_status_light_busy);
                    connectionBarText.Text = StringResources.state_connecting;
                }
                else if (Connector.Instance.IsLoggedIn)
                {
                    // Upload mode keeps the bar as a prompt, with no status light and no timed
                    // hide.
                    if (Intent.HasExtra("Upload"))
                    {
                        connectionBarLight.Visibility = ViewStates.Gone;
                        connectionBarText.Text = StringResources.upload_select_document_tray;
                    }
                    else
                    {
                        connectionBarLight.SetImageResource(Resource.Drawable.connection_status_light_ok);
                        connectionBarText.Text = StringResources.state_connected;

                        // Make the connection bar go away
                        int fadingDuration = 750;
                        Task.Delay(fadingDuration).GetAwaiter().OnCompleted(() =>
                        {
                            connectionBar.Visibility = ViewStates.Gone;
                        });
                    }
                }
                else
                {
                    if (!migrate)
                    {
                        connectionBarButton.Visibility = ViewStates.Visible;
                    }
                    connectionBarLight.SetImageResource(Resource.Drawable.connection_status_light_error);
                    connectionBarText.Text = StringResources.state_offline;
                }
            }
           
            // Apart from the bar, an idle offline state notifies the current screen through
            // OnOffline, except on first launch or while a reconnect is pending, since OnResume
            // connects on those paths.
            if (!isConnecting && !Connector.Instance.IsLoggedIn && !firstLaunch && !reconnect)
            {
                (BaseActivity.CurrentActivity as BaseActivity).OnOffline();
            }
        }

        protected virtual void OnOffline()
        {
            // Optionally overriden by our subclasses
        }

        /// <summary>
        /// Creates the indicator once; later calls are ignored along with their text and visibility
        /// arguments. With no parent it attaches to the activity's content view. The properties are
        /// set after the field is assigned because their setters ignore a null indicator.
        /// </summary>
        protected void AddProgressIndicator(ViewGroup parent = null, bool shouldBeInitiallyVisible = false, string progressText = null, bool hasCancellationRequester = false)
        {
            if (progressIndicator != null)
            {
                return;
            }

            progressIndicator = new FullscreenIndeterminateProgressIndicatorLite(LayoutInflater, parent ?? FindViewById<ViewGroup>(Android.Resource.Id.Content));
            progressIndicator.CancelRequested += ProcessInProgressOperationCancelRequested;
            SetProgressIndicatorText(progressText);
            IsIndicatingProgress = shouldBeInitiallyVisible;
            HasCancellationRequester = hasCancellationRequester;
        }

        /// <summary>
        /// Does nothing until AddProgressIndicator has created the indicator.
        /// </summary>
        protected void SetProgressIndicatorText(string progressText)
        {
            if (progressIndicator != null)
            {
                progressIndicator.Text = progressText;
            }
        }

        /// <summary>
        /// Shows on the activity's content view with no action.
        /// </summary>
        protected void ShowSnackMessage(string message, bool isError = false)
        {
            ShowSnackMessage(message, FindViewById(Android.Resource.Id.Content), isError, null, null);
        }

        protected void ShowSnackMessage(string message, View view, bool isError)
        {
            ShowSnackMessage(message, view, isError, null, null);
        }

        protected void ShowSnackMessage(string message, View view, string action, Action<View> clickListener)
        {
            ShowSnackMessage(message, view, false, action, clickListener);
        }

        /// <summary>
        /// All overloads end here. Without an action the snackbar lasts long, with one it stays
        /// until dismissed. Text size follows length: a 40-character message gets 16 sp, a
        /// 41-character one 12 sp, at most two lines. Without an action the text is centered on
        /// white, colored main_red for errors and main_white otherwise; with one it turns
        /// left-aligned white on dark gray with orange action text, and the end padding is dropped
        /// for English locales.
        /// </summary>
        protected void ShowSnackMessage(string message, View view, bool isError, string action, Action<View> clickListener)
        {
            CloseKeyboard();
            IsIndicatingProgress = false;
            snack = Snackbar.Make(view, "", action == null ? Snackbar.LengthLong : Snackbar.LengthIndefinite);
            View snackView = snack.View;
            TextView textView = (TextView)snackView.FindViewById(Resource.Id.snackbar_text);
            textView.Gravity = GravityFlags.Center;
            textView.SetMaxLines(2);
            textView.SetTextColor(new Color(ContextCompat.GetColor(this, isError ? Resource.Color.main_red : Resource.Color.main_white)));
            snackView.SetBackgroundColor(Color.White);
            textView.SetTextSize(ComplexUnitType.Sp, message.Length <= 40 ? 16 : 12);
            textView.Text = message;

            if (action != null)
            {
                textView.Gravity = GravityFlags.Left;
                snack.SetActionTextColor((int)new Color(ContextCompat.GetColor(this, Resource.Color.main_orange)));
                textView.SetTextColor(Color.White);
                snackView.SetBackgroundColor(Color.DarkGray);

                View snackActionView = snackView.FindViewById(
                    Resource.Id.snackbar_action);
                snackView.SetPadding(snackActionView.PaddingRight, 0, Java.Util.Locale.Default.Language.Equals("en") ? 0 : snackActionView.PaddingRight, 0);

                snack.SetAction(action, clickListener);
            }

            snack.Show();
        }

        /// <summary>
        /// Dismisses only the most recent snackbar, and only while it is still shown.
        /// </summary>
        protected void DismissSnackbar()
        {
            if (snack != null && snack.IsShown)
            {
                snack.Dismiss();
            }
        }

        /// <summary>
        /// Posts to the UI thread so callers on other threads can use it, and keeps the toast for
        /// CancelToastMessage. When the toast has no view, the margins and centering are skipped.
        /// </summary>
        public void ShowToastMessage(string message)
        {
            RunOnUiThread(() =>
            {
                toast = Toast.MakeText(this, message, ToastLength.Short);
                
                TextView toastTextView = (TextView)toast.View?.FindViewById(Android.Resource.Id.Message);
                if (toastTextView != null)
                {
                    ((toastTextView.LayoutParameters as LinearLayout.LayoutParams) as ViewGroup.MarginLayoutParams).SetMargins(20, 0, 20, 0);
                    toastTextView.Gravity = GravityFlags.Center;
                }
                
                toast.Show();
            });
            
        }

        /// <summary>
        /// Any error from Cancel is swallowed and the reference is always cleared, so a second call
        /// does nothing.
        /// </summary>
        protected void CancelToastMessage()
        {
            RunOnUiThread(() =>
            {
                if (toast != null)
                {
                    try
                    {
                        toast.Cancel();
                    }
                    catch
                    {
                        // Let it go
                    }
                    finally
                    {
                        toast = null;
                    }
                }
            });
        }

        /// <summary>
        /// With disconnect set, a disconnect is requested and the current bar is refreshed at once,
        /// before the async call completes. The dialog is built on the UI thread and cannot be
        /// cancelled; its close button calls ExceptionHandler.HandleAfterOk and then the optional
        /// action. If the current activity is finishing, nothing is shown and neither callback
        /// runs.
        /// </summary>
        public void ShowErrorDialog(string message, bool disconnect, Action onDismissAction = null)
        {
            if (disconnect)
            {
                Disconnect();
                (BaseActivity.CurrentActivity as BaseActivity).UpdateConnectionBar();
            }

            RunOnUiThread(() =>
            {
                IsIndicatingProgress = false;
                AlertDialog.Builder builderNetworkError = new AlertDialog.Builder(this, Resource.Style.AppCompatAlertDialogStyle);
                builderNetworkError.SetTitle(StringResources.error);
                builderNetworkError.SetMessage(message);
                builderNetworkError.SetCancelable(false);
                builderNetworkError.SetNeutralButton(StringResources.close_button, (a, b) =>
                {
                    ExceptionHandler.HandleAfterOk();
                    onDismissAction?.Invoke();
                });
                if (!CurrentActivity.IsFinishing)
                {
                    builderNetworkError.Create().Show();
                }
            });
        }

        private void OccupyPayloadScreenArea()
        {
        }

        public override void SetContentView(int layoutResID)
        {
            base.SetContentView(layoutResID);
            OccupyPayloadScreenArea();
        }

        public override void SetContentView(View view)
        {
            base.SetContentView(view);
            OccupyPayloadScreenArea();
        }

        public override void SetContentView(View view, ViewGroup.LayoutParams @params)
        {
            base.SetContentView(view, @params);
            OccupyPayloadScreenArea();
        }

        /// <summary>
        /// Without single action text the base menu handling applies. Otherwise the single-text
        /// menu is inflated, its first item becomes singleTextAction, and its enabled state and the
        /// focused editor's IME action are synced.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            string singleActionText = SingleTextActionText;

            if (string.IsNullOrEmpty(singleActionText))
            {
                return base.OnCreateOptionsMenu(menu);
            }

            MenuInflater.Inflate(Resource.Menu.actionbar_single_text, menu);
            singleTextAction = menu.GetItem(0);
            singleTextAction.SetTitle(singleActionText);
            
            UpdateSingleTextActionEnabledState();
            return true;
        }

        /// <summary>
        /// Home marks the coming stop as in-app navigation, yet returns false so overrides still
        /// handle it.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.action_single_text:
                    UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("BaseActivity.ActionBarSingleTextButtonPressed"));
                    ProcessSingleTextActionInvoked();
                    return true;
                case Android.Resource.Id.Home:
                    UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("BaseActivity.HomeButtonPressed"));
                    isNavigation = true;
                    // Let this be handled in subclasses
                    return false;
                default:
                    // Let this be handled in subclasses
                    return false;
            }
        }

        /// <summary>
        /// Package of a separate app; opening it or its store page counts as leaving this app, not
        /// navigation.
        /// </summary>
        private static readonly String packageDocuWareClassic = "com.docuware.mobile";

        public override void OnBackPressed()
        {
            isNavigation = true;
            base.OnBackPressed();
        }

        /// <summary>
        /// Starting any activity counts as navigation unless it targets that package by Package or
        /// data string; then OnStop treats the stop as leaving the app and sets reconnect.
        /// </summary>
        public override void StartActivity(Intent intent)
        {
            if (intent.Package == packageDocuWareClassic || (intent.DataString != null && intent.DataString.Contains(packageDocuWareClassic)))
            {
                isNavigation = false;
            }
            else
            {
                isNavigation = true;
            }

            base.StartActivity(intent);
        }
        
        /// <summary>
        /// Same rule as StartActivity, written as one expression.
        /// </summary>
        public override void StartActivityForResult(Intent intent, int requestCode)
        {
            isNavigation = (intent.Package != packageDocuWareClassic &&
                            (intent.DataString == null || !intent.DataString.Contains(packageDocuWareClassic)));

            base.StartActivityForResult(intent, requestCode);
        }

        /// <summary>
        /// Starts a child whose successful result becomes this activity's own: OnActivityResult
        /// then sets it and finishes. A call while one is pending is ignored.
        /// </summary>
        public void StartActivityForwardResult(Intent intent)
        {
            if (isForwardingResult)
            {
                return;
            }

            isForwardingResult = true;
            StartActivityForResult(intent, ResultForwarderRequestCode);
        }

        /// <summary>
        /// The forwarding flag is cleared for every result. Only a result that is not Canceled,
        /// with request code 17, while forwarding, is passed on; anything else goes to base
        /// handling and this activity stays open.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            bool wasForwardingResult = isForwardingResult;
            isForwardingResult = false;

            if (!wasForwardingResult || requestCode != ResultForwarderRequestCode || resultCode == Result.Canceled)
            {
                base.OnActivityResult(requestCode, resultCode, data);
                return;
            }

            SetResult(resultCode, data);
            Finish();
        }

        /// <summary>
        /// Finishing counts as navigation, so OnStop does not set reconnect.
        /// </summary>
        public override void Finish()
        {
            isNavigation = true;
            base.Finish();
        }
        
        /// <summary>
        /// Runs the leave-app path only when the stop is neither in-app navigation nor a
        /// configuration change such as rotation, and sets reconnect for the next OnResume. On
        /// Samsung devices with the workflow license, if the logged-in account is migrated and no
        /// workflow broadcast is pending, it schedules an inexact repeating wakeup alarm every
        /// 3,600,000 ms (one hour), first due one hour from now, and clears alarmChecked so the
        /// next resume cancels it.
        /// </summary>
        protected override void OnStop()
        {
            base.OnStop();
            if (!isNavigation && !IsChangingConfigurations)
            {
                UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("BaseActivity.OnStop"));
                reconnect = true;
                
                if (TimerTask.Instance.IsWorkflowLicenseInstalled)
                {
                    if (Android.OS.Build.Manufacturer.Equals("samsung", StringComparison.OrdinalIgnoreCase))
                    {
                        List<RealmAccount> realmAccounts = RealmHelper.Instance.Realm.All<RealmAccount>().ToList();
                        if (realmAccounts.Count > 0)
                        {
                            RealmAccount realmAccount = realmAccounts.FirstOrDefault(a => a.IsEqualToAccount(Connector.Instance.CurrentAccount));
                            if(realmAccount != null)
                            {
                                Intent workflowIntent = new Intent(this, typeof(WorkflowReceiver));
                                bool foundWorkflowIntent = PendingIntent.GetBroadcast(this, 0, workflowIntent, PendingIntentFlags.NoCreate) != null;
                                if (foundWorkflowIntent == false)
                                {
                                    BaseActivity.alarmChecked = false;
                                    
                                    PendingIntent pendingIntent = PendingIntent.GetBroadcast(this, 0, workflowIntent, 0);
                                    AlarmManager alarm = (AlarmManager)GetSystemService(AlarmService);
                                    alarm.SetInexactRepeating(AlarmType.ElapsedRealtimeWakeup,
                                                              SystemClock.ElapsedRealtime() + 3600000, 3600000,
                                                              pendingIntent);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forces the soft keyboard through a toggle, whichever view has focus.
        /// </summary>
        public void OpenKeyboard()
        {
            InputMethodManager inputMethodManager = (InputMethodManager)GetSystemService(InputMethodService);
            inputMethodManager.ToggleSoftInput(ShowFlags.Forced, HideSoftInputFlags.ImplicitOnly);
        }

        /// <summary>
        /// Hides the keyboard for the focused view's window; with nothing focused it does nothing.
        /// </summary>
        public void CloseKeyboard()
        {
            View focus = CurrentFocus;
            if (focus != null)
            {
                if (GetSystemService(InputMethodService) is InputMethodManager inputMethodManager)
                {
                    inputMethodManager.HideSoftInputFromWindow(focus.WindowToken, 0);
                }
            }
        }
       
        /// <summary>
        /// GetPackageInfo throws when the package is missing, and any exception counts as not
        /// installed. The message and positive button then either open the installed app or go to
        /// its store page, trying the market scheme first and a web page if no activity handles it.
        /// The negative button runs the optional callback.
        /// </summary>
        public void ShowDownloadClassicDialog(Action onAnotherAccountAction = null)
        {
            RunOnUiThread(() =>
            {
                bool androidClassicFound = false;
                try
                {
                    PackageManager.GetPackageInfo(packageDocuWareClassic, PackageInfoFlags.Activities);
                    androidClassicFound = true;
                }
                catch
                {
                    androidClassicFound = false;
                }

                AlertDialog.Builder builderDownloadClassic = new AlertDialog.Builder(this, Resource.Style.AppCompatAlertDialogStyle);
                builderDownloadClassic.SetTitle(StringResources.information);

                if (androidClassicFound)
                {
                    builderDownloadClassic.SetMessage(StringResources.open_classic_dialog_text);
                }
                else
                {
                    builderDownloadClassic.SetMessage(StringResources.download_classic_dialog_text);
                }
                
                builderDownloadClassic.SetNegativeButton(StringResources.another_account_button, (a, b) =>
                {
                    onAnotherAccountAction?.Invoke();
                });

                if (androidClassicFound)
                {                    
                    builderDownloadClassic.SetPositiveButton(StringResources.open_classic_button, (a, b) =>
                    {
                        Intent intent = PackageManager.GetLaunchIntentForPackage(packageDocuWareClassic);
                        StartActivity(intent);
                    });
                }
                else
                {
                    builderDownloadClassic.SetPositiveButton(StringResources.get_classic_button, (a, b) =>
                    {
                        try
                        {
                            Intent browserIntent = new Intent(Intent.ActionView, Uri.Parse("market://details?id=" + packageDocuWareClassic));
                            StartActivity(browserIntent);
                        }
                        catch (ActivityNotFoundException)
                        {
                            Intent browserIntent = new Intent(Intent.ActionView, Uri.Parse("http://play.google.com/store/apps/details?id=" + packageDocuWareClassic));
                            StartActivity(browserIntent);
                        }
                    });
                }

                AlertDialog dialog = builderDownloadClassic.Create();
                // Colors are set in the show event because the dialog's buttons exist only once it
                // is shown; both buttons get main_aqua.
                dialog.ShowEvent += delegate
                {
                    Color positiveButtonColor = new Color(ContextCompat.GetColor(this, Resource.Color.main_aqua));

                    var buttons = new[] {
                                            DialogButtonType.Positive,
                                            DialogButtonType.Negative
                                        };

                    foreach (var buttonType in buttons)
                    {
                        Button button = dialog.GetButton((int)buttonType);
                        button.SetTextColor(positiveButtonColor);
                    }
                };

                dialog.Show();
            });
        }

        /// <summary>
        /// Clears reconnect, so the next OnResume does not reconnect or check migration because of
        /// the permission request.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            reconnect = false;
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        public virtual void OnPlatformObjectRemoved(int objectCode)
        {
            // Can be overriden in subclasses
        }

        /// <summary>
        /// Sends the event through the analytics helper, and with asDevMessageAsWell also sends the
        /// properties to the light dev message log.
        /// </summary>
        protected static void LogAnalyticsEvent(string name, Dictionary<string, string> properties, bool asDevMessageAsWell = false)
        {
            AppCenterAnalytics.TrackEventReleaseOnly(name, properties);
            
            if (asDevMessageAsWell)
            {
                DevMessageLogger.LogDevMessageLight(properties);
            }
        }

        /// <summary>
        /// Wraps the description as the single "User action" property.
        /// </summary>
        protected static void LogAnalyticsUserActionEvent(string name, string userActionDescription, bool asDevMessageAsWell = false)
        {
            LogAnalyticsEvent(name, new Dictionary <string, string>{{"User action", userActionDescription}}, asDevMessageAsWell);
        }

        protected static string UserNavigationActionName(bool continuedOrWentBack)
        {
            return continuedOrWentBack ? "Continue pressed" : "Back pressed";
        }

        /// <summary>
        /// Passing true logs "Continue pressed" as the user action, false logs "Back pressed".
        /// </summary>
        protected static void LogAnalyticsUserNavigationActionEvent(string name, bool continuedOrWentBack, bool asDevMessageAsWell = false)
        {
            LogAnalyticsUserActionEvent(name, UserNavigationActionName(continuedOrWentBack), asDevMessageAsWell);
        }
        
        /// <summary>
        /// Forwards the indicator's CancelRequested event to the overridable hook.
        /// </summary>
        private void ProcessInProgressOperationCancelRequested(object sender, EventArgs args)
        {
            ProcessInProgressOperationCancelRequested();
        }
        
        protected virtual void ProcessInProgressOperationCancelRequested()
        {
            // Nothing here
        }
        
        /// <summary>
        /// Chooses Done over Next when the single action is not enabled; the default treats every
        /// editor as the last.
        /// </summary>
        protected virtual bool IsLastSingleLineTextEditor(TextView singleLineTextEditor)
        {
            return true;
        }
        
        /// <summary>
        /// Go when the single text action exists and is enabled; otherwise Done for the last editor
        /// and Next for others. A missing menu item counts as disabled.
        /// </summary>
        private ImeAction SingleLineTextEditorImeOptionsCalculated(TextView singleLineTextEditor)
        {
            return (singleTextAction?.IsEnabled ?? false) ?
                ImeAction.Go:
                (IsLastSingleLineTextEditor(singleLineTextEditor)? ImeAction.Done: ImeAction.Next);
        }
        
        /// <summary>
        /// Null editors are ignored, and an unchanged action returns early, so the input is only
        /// restarted on a real change. The label is the action text only for Go.
        /// </summary>
        protected void ResetSingleLineTextEditorImeOptions(TextView singleLineTextEditor)
        {
            if (singleLineTextEditor == null)
            {
                return;
            }
            
            ImeAction newImeOptions = SingleLineTextEditorImeOptionsCalculated(singleLineTextEditor);
            
            if (newImeOptions == singleLineTextEditor.ImeOptions)
            {
                return;
            }

            singleLineTextEditor.ImeOptions = newImeOptions;
            
            // Setting IME action label avoids resetting ImeOptions via SetImeActionLabel undocumented side-effect
            singleLineTextEditor.SetImeActionLabel((newImeOptions == ImeAction.Go) ? SingleTextActionText : null, newImeOptions);
            
            // Restart input to take the new ImeOptions into account
            if (GetSystemService(InputMethodService) is InputMethodManager inputMethodManager)
            {
                inputMethodManager.RestartInput(singleLineTextEditor);
            }
        }
        
        /// <summary>
        /// Applies the IME reset to the focused view when it is a TextView, and does nothing
        /// otherwise.
        /// </summary>
        protected void ResetFocusedSingleLineTextEditorImeOptions()
        {
            ResetSingleLineTextEditorImeOptions(CurrentFocus as TextView);
        }
    }
}
