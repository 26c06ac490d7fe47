/*
 * Shows the fields of a dialog as an editable form and carries out what the dialog is for when it
 * is saved. The dialog can be a search, store, info, stamp, decision or workflow dialog. Load
 * picks the account and the dialog from intent extras and the local Realm data. LoadFields then
 * refreshes the definitions from the server, after a cancellable delay, when the account is online
 * and current; otherwise ShowFields builds the views from cached data. On save, SaveIDialog writes
 * each view's value into the Realm object in a background transaction and then follows dialogType:
 * it stores, searches, updates index data or returns a stamp or decision id. The lifecycle methods
 * cancel and restart pending work and keep the offline bar and the open select list in step with
 * connection and layout changes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using Mobile4.Connect;
using DebugInfoBackend;
using DocuWare.Platform.ServerClient;
using Mobile4.AccountsList;
using Mobile4.Droid.Generic;
using Mobile4.Droid.Localization;
using Mobile4.Droid.ResultList;
using Mobile4.Droid.Util;
using Mobile4.ErrorHandling;
using Mobile4.PlatformWrappers;
using Realms;

namespace Mobile4.Droid.DialogFields
{
    /// <summary>
    /// Because orientation and screen size are declared as handled, a rotation calls
    /// OnConfigurationChanged instead of recreating the activity, so the loaded form and pending
    /// tasks survive it. The two ViewTreeObserver interfaces let the activity react to window
    /// resizes and scrolling while a select list is open.
    /// </summary>
    [Activity(Theme = "@style/Mobile4Theme.Fields", Label = "DialogFieldsActivity", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class DialogFieldsActivity : BaseActivity, ViewTreeObserver.IOnGlobalLayoutListener, ViewTreeObserver.IOnScrollChangedListener
    {
        /// <summary>
        /// Position in the organization's SavedStoreDialogs, read from the Dialog_Index extra; -1
        /// when the form was not opened from a saved store dialog. SaveIDialog clones a store
        /// dialog into a new saved entry only while this is below zero.
        /// </summary>
        int index = -1;
        /// <summary>
        /// The dialog whose fields are shown and saved. Load resets it and then sets it from
        /// exactly one source; if it is still null at the end of Load, the activity finishes.
        /// </summary>
        IDialog iDialog;
        /// <summary>
        /// The cached document for the Document_Id extra, passed to DocumentDialogProxy; it stays
        /// null when the cache has no matching item.
        /// </summary>
        DocumentWrapper document = null;
        /// <summary>
        /// Chooses which view FieldViewFactory builds for each field, the label of the action item,
        /// and the branch SaveIDialog takes after writing.
        /// </summary>
        ExtendedDialogTypes dialogType;
        /// <summary>
        /// Saved store dialogs that share the opened store dialog's Id. After a successful refresh,
        /// their field lists are updated to the server's visible fields.
        /// </summary>
        List<DialogWrapper> savedStoreDialogs;

        /// <summary>
        /// The account the form belongs to. It is compared with the connector's current account to
        /// decide whether to load online or to show cached fields behind the offline bar.
        /// </summary>
        Mobile4.AccountsList.Account account;

        string fileCabinetId = null;

        /// <summary>
        /// Bar with the offline text and a login action. Its visibility doubles as the offline
        /// state: OnSelectListClick refuses to open lists while it is visible, and the field views
        /// adapt their layout to it.
        /// </summary>
        View offlineLayout;
        ScrollView scrollView;
        LinearLayout fieldContainer;
        /// <summary>
        /// DBFieldNames of the views that currently report an error, each held at most once, as
        /// maintained by OnPropertyChanged. The action item stays disabled while it is not empty.
        /// </summary>
        List<string> fieldsWithError;

        /// <summary>
        /// The field view whose select list is open, or null. Every path that opens a list
        /// dismisses the previous one first, so at most one list is tracked.
        /// </summary>
        AbsSelectableFieldView itemShowingSelectList;
        /// <summary>
        /// Filter conditions built by ShowSelectList from the other fields' values. The list is
        /// created in ShowFields, which has to run before any select list can be opened.
        /// </summary>
        List<DialogExpressionCondition> conditions;

        /// <summary>
        /// Null until OnCreateOptionsMenu runs; UpdateMenuItemSave does nothing while it is null.
        /// </summary>
        IMenuItem menuItemSave;

        /// <summary>
        /// Height of the offline bar before the collapse animation, used afterwards to give it its
        /// full height back.
        /// </summary>
        int snackbarHeight;
        /// <summary>
        /// Bottom edge of the visible window frame last seen by OnGlobalLayout; 0 means no layout
        /// has been measured yet.
        /// </summary>
        int scrollViewBottom = 0;

        ResizeAnimation resizeAnimation;

        /// <summary>
        /// Cancels the pending delay and refresh in LoadFields. OnStop cancels it but keeps the
        /// instance, so OnResume can see IsCancellationRequested and load again. A successful
        /// refresh sets it back to null.
        /// </summary>
        CancellationTokenSource loadFieldsCts;
        /// <summary>
        /// Cancels a running index data save or document transfer when OnStop is called.
        /// </summary>
        CancellationTokenSource queryCts;

        /// <summary>
        /// Whether the dialog may be saved, as computed in ShowFields. It gates the action item
        /// together with the error list.
        /// </summary>
        bool hasUpdateRight;

        /// <summary>
        /// Number of fields that had a value at the last save, counted in AssignValuesToFields and
        /// sent with the search analytics event.
        /// </summary>
        int fieldsCount = 0;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.DialogFieldsActivityLayout);

            // Init looks up views in the layout, so the content view has to be set before it runs.
            Init();
        }

        /// <summary>
        /// The first extra found in the order Dialog, Document_Title, Stamp, Decision gives the
        /// toolbar title. It is null if none of them is present.
        /// </summary>
        string TitleKey()
        {
            string[] keys = { "Dialog", "Document_Title", "Stamp", "Decision" };

            Intent intent = Intent;
            foreach (var key in keys)
            {
                if (intent.HasExtra(key))
                    return key;
            }

            return null;
        }

        /// <summary>
        /// The value of the first present title extra. For example, an intent with both Stamp and
        /// Decision extras takes its title from Stamp; with none of the four, the title is null.
        /// </summary>
        string TitleCalculated => TitleKey() is { } key ? Intent.GetStringExtra(key) : null;

        protected override void Init()
        {
            base.Init();

            // The indicator is added before Load runs, because Load can switch it on through
            // LoadFields.
            AddProgressIndicator();

            SetupToolbar(TitleCalculated, Resource.Drawable.back_arrow_white);

            toolbar.SetTitleTextColor(Color.White);

            offlineLayout = FindViewById<View>(Resource.Id.snackbar_layout);
            scrollView = FindViewById<ScrollView>(Resource.Id.fields_scrollview);
            fieldContainer = FindViewById<LinearLayout>(Resource.Id.fields_container);

            fieldsWithError = new List<string>();

            TextView offlineText = FindViewById<TextView>(Resource.Id.snackbar_text);
            offlineText.Text = StringResources.offline;
            TextView connectText = FindViewById<TextView>(Resource.Id.snackbar_action);
            connectText.Text = StringResources.login_button;

            // Both listeners are removed again in OnDestroy. OnGlobalLayout redraws an open select
            // list when the visible frame changes, and OnScrollChanged closes single-select lists.
            scrollView.ViewTreeObserver.AddOnGlobalLayoutListener(this);
            scrollView.ViewTreeObserver.AddOnScrollChangedListener(this);

            Load();

            // The login action ignores taps while progress is shown or a connection is already in
            // progress, so repeated taps do not start a second connect. Setting the progress first
            // also blocks taps that arrive while Connect runs.
            connectText.Click += (sender, e) => {

                if (IsIndicatingProgress || BaseActivity.isConnecting)
                    return;

                if (account != null )
                {
                    IsIndicatingProgress = true;
                    Connect(account);
                }
            };

        }

        /// <summary>
        /// Looks for a dialog source in this order of extras: Dialog_Index, Document_Id (with
        /// Dialog_Id or Workflow_Id), Dialog_Id, Stamp_Id, Decision_Id. If no local account record
        /// matches, the method returns without showing anything or finishing. If a file cabinet
        /// lacks rights or stamps, only that file cabinet is refreshed and the method returns; the
        /// refresh then calls Load again.
        /// </summary>
        void Load()
        {
            // Clearing iDialog lets repeated runs (from OnResume, SynchronizeUI or LoadFields)
            // start over. It is also how LoadFields' completion tells a file cabinet refresh
            // (iDialog still null) from a dialog refresh.
            iDialog = null;
            // An account is built from the extras only when all three are present; otherwise the
            // connector's current account is used, or the one stored on the device.
            if (Intent.HasExtra("Server_Url") && Intent.HasExtra("Organization_Name") && Intent.HasExtra("Username"))
            {
                account = AccountsManager.Instance.CreateAccount(serverHost: Intent.GetStringExtra("Server_Url"), 
                                                                 organizationName: Intent.GetStringExtra("Organization_Name"), 
                                                                 username: Intent.GetStringExtra("Username"), 
                                                                 password: "password placeholder", 
                                                                 id: null, 
                                                                 sessionExpires: System.DateTime.MinValue
                                                                );
            }
            else
                account = Connector.Instance.CurrentAccount ?? Mobile4.Droid.Connect.ConnectorHelper.LoadCurrentAccount(this);

            var realmAccounts = RealmHelper.Instance.Realm.All<RealmAccount>().ToList();
            // The local account record carries the organization whose cached dialogs, file
            // cabinets and workflows are searched below.
            RealmAccount acc = realmAccounts.FirstOrDefault(r => r.IsEqualToAccount(account));

            if (acc != null)
            {

                index = Intent.GetIntExtra("Dialog_Index", -1);
                fileCabinetId = Intent.GetStringExtra("FileCabinet_Id");
                if (index >= 0)
                {
                    // A non-negative index must lie within SavedStoreDialogs; the saved entry is
                    // edited in place when saving.
                    iDialog = acc.Organization.SavedStoreDialogs[index];
                }
                else if (Intent.HasExtra("Document_Id"))
                {
                    // A MissingDialogException finishes the activity. Any other exception is
                    // reported; iDialog then stays null, so the check at the end finishes the
                    // activity as well.
                    try
                    {    
                        if (Intent.HasExtra("Dialog_Id"))
                        {
                            DialogWrapper dialog = acc.Organization.Dialogs.FirstOrDefault(d => d.Id == Intent.GetStringExtra("Dialog_Id"));
                            if (dialog != null)
                            {
                                // With a FileCabinet_Id extra the document is looked up in that
                                // file cabinet's cache; otherwise it is looked up in the dialog's
                                // own cache.
                                if (Intent.HasExtra("FileCabinet_Id"))
                                {
                                    FileCabinetWrapper fc = acc.Organization.FileCabinets.FirstOrDefault(f => f.Id == Intent.GetStringExtra("FileCabinet_Id"));
                                    document = fc.CachedDocuments.Items.FirstOrDefault(i => i.Id == Intent.GetStringExtra("Document_Id"));
                                }
                                else
                                {
                                    document = dialog.CachedDocuments.Items.FirstOrDefault(i => i.Id == Intent.GetStringExtra("Document_Id"));
                                }

                                // With no rights on the file cabinet, the file cabinet itself is
                                // refreshed through LoadFields. On success iDialog is still null
                                // there, so Load runs again and reaches this check with the
                                // refreshed rights. dialogType is set first because Load returns
                                // before its usual assignment.
                                if (dialog.FileCabinet.Rights.Count == 0)
                                {
                                    dialogType = dialog.DialogType;
                                    LoadFields(dialog.FileCabinet);
                                    return;
                                }

                                iDialog = new DocumentDialogProxy(dialog, document);
                            }
                        }
                        else if (Intent.HasExtra("Workflow_Id"))
                        {
                            WorkflowWrapper workflow = acc.Organization.Workflows.FirstOrDefault(w => w.Id == Intent.GetStringExtra("Workflow_Id"));
                            WorkflowTaskWrapper task = workflow.Tasks.FirstOrDefault(t => t.Document.Id == Intent.GetStringExtra("Document_Id"));

                            // A task with a request task uses that task's file cabinet; otherwise
                            // the workflow's file cabinet is used.
                            var fc = (task.RequestTask != null) ? task.RequestTask.FileCabinet : workflow.FileCabinet;
                            if (fc.Rights.Count == 0)
                            {
                                LoadFields(fc);
                                return;
                            }

                            // Same refresh-and-reload rule as for dialogs; only when rights exist
                            // is the task wrapped as the dialog to edit.
                            iDialog = new DocumentDialogProxy(workflow, task);
                        }
                    }
                    catch (MissingDialogException)
                    {
                        Finish();
                    }
                    catch (System.Exception exception)
                    {
                        ExceptionHandler.Handle(exception);
                    }
                    
                }
                else if (Intent.HasExtra("Dialog_Id"))
                {
                    iDialog = acc.Organization.Dialogs.FirstOrDefault(d => d.Id == Intent.GetStringExtra("Dialog_Id"));
                    // For a store dialog, the saved copies with the same Id are kept so that
                    // LoadFields can update their fields after a refresh.
                    if(iDialog?.DialogType == ExtendedDialogTypes.Store)
                    {
                        savedStoreDialogs = acc.Organization.SavedStoreDialogs.Where(d => d.Id == ((Wrappable)iDialog).Id).ToList();
                    }   
                }
                else if (Intent.HasExtra("Stamp_Id"))
                {
                    // The file cabinet comes from the FileCabinet_Id extra read above. If it has
                    // no stamps yet, it is refreshed and Load runs again, as with rights. If it is
                    // not found, iDialog stays null and the activity finishes.
                    FileCabinetWrapper fc = acc.Organization.FileCabinets.FirstOrDefault(f => f.Id == fileCabinetId);
                    if (fc != null)
                    {
                        if (fc.Stamps.Count == 0)
                        {
                            LoadFields(fc);
                            return;
                        }
                        else
                        {
                            iDialog = fc.Stamps.FirstOrDefault(d => d.Id == Intent.GetStringExtra("Stamp_Id"));
                        }
                    }
                }
                else if (Intent.HasExtra("Decision_Id"))
                {
                    // The stamp and decision lookups need the whole chain: a missing workflow,
                    // task or decision leaves iDialog null, and the activity finishes.
                    WorkflowWrapper workflow = acc.Organization.Workflows.FirstOrDefault(w => w.Id == Intent.GetStringExtra("Workflow_Id"));
                    if (workflow != null)
                    {
                        WorkflowTaskWrapper task = workflow.Tasks.FirstOrDefault(t => t.Id == Intent.GetStringExtra("Workflow_Task_Id"));
                        if (task != null)
                        {
                            iDialog = task.Decisions.FirstOrDefault(d => d.Id == Intent.GetStringExtra("Decision_Id"));
                        }
                    }
                }

                if (iDialog != null)
                {
                    dialogType = iDialog.DialogType;

                    // The field definitions are refreshed from the server only when online with
                    // this same account; otherwise the cached fields are shown straight away.
                    if (Connector.Instance.IsLoggedIn && account.IsEqual(Connector.Instance.CurrentAccount))
                        LoadFields((Wrappable)iDialog);
                    else
                        ShowFields();
                }
                else
                    Finish();
            }
        }

        /// <summary>
        /// Logs the event, reloads after an interrupted load, then shows or hides the offline bar
        /// for the current connection and tells each selectable field view which layout to use.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            UILogger.Instance.LogUIEvent(System.DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("DialogFieldsActivity.OnResume"));

            // A load that OnStop cancelled before it finished left its progress on; it runs again.
            if (loadFieldsCts != null && loadFieldsCts.IsCancellationRequested && IsIndicatingProgress)
            {
                IsIndicatingProgress = false;
                Load();
            }

            // The form counts as offline while a connection is in progress, when nobody is logged
            // in, or when another account is current.
            if (isConnecting || !Connector.Instance.IsLoggedIn || !account.IsEqual(Connector.Instance.CurrentAccount))
            {
                offlineLayout.Visibility = ViewStates.Visible;

                // For stamps with this account current, progress is shown while the bar is
                // visible; LoadFields' completion hides both once the fields arrive.
                if (Intent.HasExtra("Stamp_Id") && account.IsEqual(Connector.Instance.CurrentAccount))
                {
                    IsIndicatingProgress = true;
                }
            }
            else
            {
                offlineLayout.Visibility = ViewStates.Gone;
            }

            for (int i = 0; i < fieldContainer.ChildCount; i++)
            {
                if (fieldContainer.GetChildAt(i) is AbsSelectableFieldView)
                {
                    AbsSelectableFieldView view = fieldContainer.GetChildAt(i) as AbsSelectableFieldView;
                    view.UpdateLayout(offlineLayout.Visibility == ViewStates.Visible);
                }
            }
     
        }

        /// <summary>
        /// Runs only when online with this account; otherwise it does nothing and the caller's
        /// state stays as it is. It waits 500 ms, then refreshes the wrapper's platform properties
        /// with the same token, so OnStop can cancel either step. The wrapper is either iDialog or
        /// a file cabinet that Load needs refreshed. Continuations registered through OnCompleted
        /// resume on the calling synchronization context, and GetResult rethrows each step's
        /// exception, cancellation included.
        /// </summary>
        void LoadFields(Wrappable wrapper)
        {
            if (Connector.Instance.IsLoggedIn && account.IsEqual(Connector.Instance.CurrentAccount))
            {
                IsIndicatingProgress = true;
                loadFieldsCts = new CancellationTokenSource();
                var token = loadFieldsCts.Token;
                // When the token is cancelled during the delay, GetResult in the continuation
                // throws, and the outer catch disables the action item and reports the exception.
                var delayAwaiter = Task.Delay(500, token).GetAwaiter();
                delayAwaiter.OnCompleted(() =>
                {
                    try
                    {
                        delayAwaiter.GetResult();
                        var fieldsAwaiter = wrapper.UpdatePlatformPropertiesAsync(token).GetAwaiter();
                        fieldsAwaiter.OnCompleted(() =>
                        {
                            try
                            {
                                fieldsAwaiter.GetResult();
                                // The load has finished, so OnStop has nothing left to cancel.
                                loadFieldsCts = null;
                                // A null iDialog means a file cabinet was refreshed for Load,
                                // which now runs again with the refreshed data.
                                if (iDialog == null)
                                {
                                    Load();
                                }
                                else
                                {

                                    if (savedStoreDialogs is { } storeDialogs)
                                    {
                                        // The lambda passed to ForEach is async void, so
                                        // ShowFields runs before these saved store dialog updates
                                        // finish. The surrounding try does not see the lambda's
                                        // exceptions, including the cancellation check, so the
                                        // lambda handles them itself.
                                        storeDialogs.ForEach(async savedStoreDialog =>
                                        {
                                            try
                                            {
                                                // Realm objects are bound to the thread of their
                                                // realm, so the saved dialog is passed to the
                                                // PerformAsync callback as a thread-safe reference
                                                // and resolved in that callback's realm.
                                                var storeDialogReference = ThreadSafeReference.Create<DialogWrapper>(savedStoreDialog);
                                                // The dialog downloaded by the refresh is taken from
                                                // the connector's cache by the wrapper's Id. Only
                                                // its visible fields are copied into each saved
                                                // store dialog, matched by DBFieldName.
                                                var dialog = Connector.Instance.GetCachedObject(wrapper.Id, DialogWrapper.Dialog_Platform_ClassName) as DocuWare.Platform.ServerClient.Dialog;
                                                var visibleDialogFields = dialog.Fields.Where(f => f.Visible == true).ToList();

                                                await DB.Instance.PerformAsync(realm =>
                                                {
                                                    DialogWrapper storeDialog = realm.ResolveReference<DialogWrapper>(storeDialogReference);
                                                    using (Transaction transaction = realm.BeginWrite())
                                                    {
                                                        storeDialog.DialogFields.UpdateList(visibleDialogFields, remoteItem => remoteItem.DBFieldName, realm, WrappableFactory.Create<DialogFieldWrapper>);
                                                        transaction.Commit();
                                                    }
                                                });

                                                token.ThrowIfCancellationRequested();
                                            }
                                            catch (System.Exception exception)
                                            {
                                                ExceptionHandler.Handle(exception);
                                            }
                                        });
                                    }

                                    // The views are rebuilt from the refreshed fields before
                                    // progress is switched off.
                                    ShowFields();
                                    IsIndicatingProgress = false;

                                    // Pairs with OnResume, which switched progress on for stamps
                                    // while the bar was visible: once a stamp's fields are loaded
                                    // online, the bar is collapsed.
                                    if (Intent.HasExtra("Stamp_Id") && offlineLayout.Visibility == ViewStates.Visible && Connector.Instance.IsLoggedIn && account.IsEqual(Connector.Instance.CurrentAccount))
                                        HideConnectionSnackBar();
                                }
                            }
                            catch (System.Exception exception)
                            {
                                UpdateMenuItemSave(false);
                                // The handler call reports the exception.
                                ExceptionHandler.Handle(exception);
                                // After a failure, the offline bar is shown only if the session
                                // has been lost. An error dialog stops the progress indicator; a
                                // load cancelled by OnStop leaves it running until OnResume loads
                                // again.
                                if (!Connector.Instance.IsLoggedIn)
                                {
                                    IsIndicatingProgress = false;
                                    offlineLayout.Visibility = ViewStates.Visible;
                                }
                            }
                        });
                    }
                    catch (System.Exception exception)
                    {
                        UpdateMenuItemSave(false);
                        ExceptionHandler.Handle(exception);
                    }
                });
            }
        }

        /// <summary>
        /// Rebuilds the form from iDialog.Fields: each visible field gets a view, and in search
        /// dialogs the store date field gets one even when hidden. Each view is wired for error
        /// tracking and select lists. It then decides whether saving is allowed: store dialogs may
        /// be saved even offline, the other types need an online session without a pending connect,
        /// and an info dialog also needs at least one editable field. For example, an online info
        /// dialog whose fields are all read-only cannot be saved.
        /// </summary>
        void ShowFields()
        {
            if (iDialog != null)
            {
                IList<IDialogField> fields = iDialog.Fields;

                // Load can run several times, so the old views are removed before adding new ones;
                // otherwise fields would appear twice.
                fieldContainer.RemoveAllViews();

                foreach (IDialogField field in fields)
                {
                    if (field.Visible || (field.Name == DialogWrapper.Store_Date_Field && dialogType == ExtendedDialogTypes.Search))
                    {
                        AbsFieldView view = FieldViewFactory.Create(field, dialogType);

                        view.PropertyChanged += OnPropertyChanged;

                        SetSelectListHandlers(view);

                        fieldContainer.AddView(view);
                    }
                }

                fieldContainer.RequestFocus();

                // A fresh list each time the form is built; ShowSelectList clears and refills it.
                conditions = new List<DialogExpressionCondition>();

                hasUpdateRight = (iDialog.DialogType == ExtendedDialogTypes.Store || (!isConnecting && Connector.Instance.IsLoggedIn))
                                      &&
                                      (  iDialog.DialogType != ExtendedDialogTypes.InfoDialog 
                                                    || 
                                         iDialog.Fields.Any(field => !field.ReadOnly)
                                      );
                UpdateMenuItemSave(hasUpdateRight);
            }
        }

        /// <summary>
        /// A range field gets its handlers on its two inner views, not on itself. The sender of a
        /// select list event is therefore the inner view, which is why ShowSelectList compares the
        /// item with ViewFrom.
        /// </summary>
        void SetSelectListHandlers(AbsFieldView view)
        {
            if (view is RangeFieldView)
            {
                RangeFieldView rangeView = view as RangeFieldView;
                SetSelectListHandlers(rangeView.ViewFrom);
                SetSelectListHandlers(rangeView.ViewTo);
            }
            else
            {
                view.Touched += OnItemTouched;
                
                if (view is AbsSelectableFieldView)
                {
                    AbsSelectableFieldView selectableView = view as AbsSelectableFieldView;
                    selectableView.SelectListClick += OnSelectListClick;
                    selectableView.SelectListEntrySelected += OnSelectListEntrySelected;
                }
            }
        }

        /// <summary>
        /// The first item of the menu resource is used as the action item. A search dialog shows an
        /// icon; the other types show a label for their action.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            this.MenuInflater.Inflate(Resource.Menu.activity_dialog_fields, menu);
            menuItemSave = menu.GetItem(0);

            switch (dialogType)
            {
                case ExtendedDialogTypes.InfoDialog:
                    menuItemSave.SetTitle(Localization.StringResources.save_button);
                    break;
                case ExtendedDialogTypes.Search:
                    menuItemSave.SetIcon(Resource.Drawable.icon_menu_search);
                    break;
                case ExtendedDialogTypes.Store:
                    menuItemSave.SetTitle(Localization.StringResources.store);
                    break;
                default:
                    menuItemSave.SetTitle(StringResources.continue_button);
                    break;
            }

            // The save item starts enabled only when at least one field view exists and ShowFields
            // found the right to save. The menu may be built after ShowFields, which cannot enable
            // an item that does not exist yet.
            UpdateMenuItemSave(fieldContainer.ChildCount > 0 && hasUpdateRight);
            return true;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The base handler runs first; this override then reports whether the item was
            // handled, returning false for items it does not know.
            base.OnOptionsItemSelected(item);

            UILogger.Instance.LogUIEvent(System.DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("DialogFieldsActivity.OnOptionsItemSelected"));

            CloseKeyboard();

            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    UILogger.Instance.LogUIEvent(System.DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("DialogFieldsActivity.HomeButtonPressed"));
                    // Leaving with Home stops a pending select list update in the open field
                    // before the activity finishes.
                    if (itemShowingSelectList != null) itemShowingSelectList.CancelUpdate();
                    Finish();
                    return true;
                case Resource.Id.menu_action:
                    OnMenuItemActionClick();
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Only the Error property matters: a view that starts reporting an error is added once
        /// under its DBFieldName, and one that stops is removed.
        /// </summary>
        void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName.Equals("Error"))
            {
                AbsFieldView view = sender as AbsFieldView;
                if (view.Error)
                {
                    if (!fieldsWithError.Contains(view.DBFieldName))
                        fieldsWithError.Add(view.DBFieldName);
                }
                else
                {
                    if (fieldsWithError.Contains(view.DBFieldName))
                        fieldsWithError.Remove(view.DBFieldName);
                }

                // The save item is enabled exactly when no field reports an error and ShowFields
                // found the right to save. fieldsWithError holds each DBFieldName at most once.
                UpdateMenuItemSave(fieldsWithError.Count == 0 && hasUpdateRight);
            }
        }

        /// <summary>
        /// Toggles select lists while the offline bar is hidden. A tap on the field whose list is
        /// open closes it. A tap on another field closes the open list and opens the new one. For
        /// example, tapping A opens A's list, tapping B closes A's and opens B's, and tapping B
        /// again leaves no list open.
        /// </summary>
        void OnSelectListClick(object sender, System.EventArgs args)
        {
            UILogger.Instance.LogUIEvent(System.DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("DialogFieldsActivity.OnSelectListClick"));

            if (offlineLayout.Visibility == ViewStates.Visible)
                return;

            AbsSelectableFieldView item = sender as AbsSelectableFieldView;

            if (itemShowingSelectList == null)
                ShowSelectList(item);
            else
            {
                itemShowingSelectList.DismissSelectList();

                if (item == itemShowingSelectList)
                    itemShowingSelectList = null;
                else
                    ShowSelectList(item);
            }
        }

        /// <summary>
        /// Choosing an entry ends the open list, so nothing is tracked any longer.
        /// </summary>
        void OnSelectListEntrySelected(object sender, System.EventArgs e)
        {
            itemShowingSelectList = null;
        }

        /// <summary>
        /// Filters the item's list by the values of the other fields that hold a value which is not
        /// dynamic. A keyword field adds one condition per keyword, a range field a from/to pair,
        /// and a text field its value encoded for search. A multi-select item gets no conditions.
        /// For a range, the opposite bound of the item's own range is used. For example, with To
        /// set to 100 and the From list opened, the condition is the field name with an empty from
        /// and 100 as to.
        /// </summary>
        void ShowSelectList(AbsSelectableFieldView item)
        {
            conditions.Clear();

            itemShowingSelectList = item;

            if (item.GetType() != typeof(MultiSelectFieldView))
            {
                for (int i = 0; i < fieldContainer.ChildCount; i++)
                {
                    // Each child of the container is expected to be a field view, as ShowFields
                    // adds them.
                    AbsFieldView view = fieldContainer.GetChildAt(i) as AbsFieldView;

                    // Equal names mean the child is the item's own field; then only a range field
                    // contributes, through its other bound.
                    if (item.DBFieldName != view.DBFieldName)
                    {
                        if (view.HasValue() && !view.IsDynamicValue)
                        {
                            if (view is KeywordFieldView)
                            {
                                KeywordFieldView keywordView = view as KeywordFieldView;
                                foreach (string value in keywordView.Keywords)
                                {
                                    conditions.Add(DialogExpressionCondition.Create(view.DBFieldName, value));
                                }
                            }
                            else if (view is RangeFieldView)
                            {
                                RangeFieldView rangeView = view as RangeFieldView;

                                string value = rangeView.ViewFrom.StringValue;
                                string value2 = rangeView.ViewTo.StringValue;

                                conditions.Add(DialogExpressionCondition.Create(view.DBFieldName, value, value2));
                            }
                            else
                            {
                                // Text values pass through EncodeForSearch; other field types pass
                                // their string value as it is.
                                string value = (view is TextFieldView) ? view.StringValue.EncodeForSearch() : view.StringValue;
                                conditions.Add(DialogExpressionCondition.Create(view.DBFieldName, value));
                            }
                        }
                    }
                    else if (view is RangeFieldView)
                    {
                        RangeFieldView rangeView = view as RangeFieldView;

                        if (item == rangeView.ViewFrom)
                        {
                            if (rangeView.ViewTo.HasValue())
                                conditions.Add(DialogExpressionCondition.Create(view.DBFieldName, string.Empty, rangeView.ViewTo.StringValue));
                        }
                        else
                        {
                            if (rangeView.ViewFrom.HasValue())
                                conditions.Add(DialogExpressionCondition.Create(view.DBFieldName, rangeView.ViewFrom.StringValue, string.Empty));
                        }
                    }
                }
            }

            itemShowingSelectList.ShowSelectList(conditions);
        }
        
        /// <summary>
        /// Touching any field closes the select list that is open.
        /// </summary>
        void OnItemTouched(object sender, System.EventArgs e)
        {
            UILogger.Instance.LogUIEvent(System.DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("DialogFieldsActivity.OnItemTouched.AbsFieldView"));
            AbsFieldView view = sender as AbsFieldView;

            if (itemShowingSelectList != null)
            {
                itemShowingSelectList.DismissSelectList();
                itemShowingSelectList = null;
            }
        }

        /// <summary>
        /// Checks the fields and saves. The locked flag stops a second tap while this method runs,
        /// and IsIndicatingProgress stops taps while a save is still in progress. Errors already
        /// known stop the save at once. Otherwise every view is checked, and the errors this
        /// reports are tested again. The flag is cleared when SaveIDialog returns, which happens
        /// before its background write completes.
        /// </summary>
        void OnMenuItemActionClick()
        {
            UILogger.Instance.LogUIEvent(System.DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("DialogFieldsActivity.OnMenuItemActionClick.Save"));
            if (locked || IsIndicatingProgress)
                return;

            locked = true;

            if (itemShowingSelectList != null)
            {
                itemShowingSelectList.DismissSelectList();
                itemShowingSelectList = null;
            }

            if (fieldsWithError.Count > 0)
            {
                ScrollToFirstError();
                locked = false;
                return;
            }

            for (int i = 0; i < fieldContainer.ChildCount; i++)
            {
                AbsFieldView view = fieldContainer.GetChildAt(i) as AbsFieldView;
                // Check can set a view's Error, which reaches fieldsWithError through
                // OnPropertyChanged before the second test below.
                view.Check();
            }

            if (fieldsWithError.Count > 0)
            {
                ScrollToFirstError();
                locked = false;
                return;
            }

            SaveIDialog();

            locked = false;
        }

        /// <summary>
        /// Scrolls to the first view in container order that reports an error, using its Y position
        /// within the container.
        /// </summary>
        void ScrollToFirstError()
        {
            for (int i = 0; i < fieldContainer.ChildCount; i++)
            {
                AbsFieldView view = fieldContainer.GetChildAt(i) as AbsFieldView;
                if (view.Error)
                {
                    scrollView.SmoothScrollTo(0, (int)view.GetY());
                    return;
                }
            }
        }

        /// <summary>
        /// Writes the entered values to Realm in a background transaction and then acts on
        /// dialogType. A store dialog opened from the dialog list itself (index below zero, no
        /// FileCabinet_Id) is cloned into a new saved store dialog, and the values go into the
        /// clone, so the listed dialog keeps its fields. Search saves show no progress indicator;
        /// the other types keep it on until their follow-up finishes or fails.
        /// </summary>
        void SaveIDialog()
        {
            if (dialogType != ExtendedDialogTypes.Search)
                IsIndicatingProgress = true;

            // The live Realm object cannot be used on the background realm, so it is passed as a
            // thread-safe reference.
            var iDialogReference = ThreadSafeReference.Create(iDialog.RealmObject);

            var awaiter = DB.Instance.PerformAsync(realm =>
            {
                RealmObject realmIDialog = realm.ResolveReference(iDialogReference);
                using (Transaction transaction = realm.BeginWrite())
                {
                    IDialog dialog;

                    if (dialogType == ExtendedDialogTypes.Store && index < 0 && !Intent.HasExtra("FileCabinet_Id"))
                    {
                        var realmAccounts = realm.All<RealmAccount>().ToList();
                        // this.account distinguishes the field from the local variable that holds
                        // the matching account record.
                        var account = realmAccounts.FirstOrDefault(r => r.IsEqualToAccount(this.account));

                        dialog = DialogWrapper.Clone((DialogWrapper)realmIDialog);
                        account.Organization.SavedStoreDialogs.Add((DialogWrapper)dialog);
                    }
                    else
                        dialog = (IDialog)realmIDialog;

                    AssignValuesToFields(realm, dialog);

                    transaction.Commit();
                }
            }).GetAwaiter();
            // Runs after the transaction has committed; any exception from the write or from the
            // follow-up below switches progress off and is reported.
            awaiter.OnCompleted(() =>
            {
                try
                {
                    awaiter.GetResult();

                    switch (dialogType)
                    {
                        case ExtendedDialogTypes.Store:
                            // With a FileCabinet_Id extra the stored values are used to transfer
                            // the document; otherwise the caller is told the store dialog was
                            // saved.
                            if (Intent.HasExtra("FileCabinet_Id"))
                                TransferDocument();
                            else
                            {
                                SetResult(Result.Ok);
                                Finish();
                            }
                            break;
                        case ExtendedDialogTypes.Search:
                            // fieldsCount was set by AssignValuesToFields during the write just
                            // completed.
                            var properties = new Dictionary<string, string>
                            {
                                {"Count of filled fields", this.fieldsCount.ToString()}
                            };
                            AppCenterAnalytics.TrackEventReleaseOnly("Search", properties);
                            Query();
                            break;
                        case ExtendedDialogTypes.InfoDialog:
                            UpdateIndexData();
                            break;
                        case ExtendedDialogTypes.Stamp:
                            Intent intent = new Intent();
                            intent.PutExtra("Stamp_Id", Intent.GetStringExtra("Stamp_Id"));
                            SetResult(Result.Ok, intent);
                            Finish();
                            break;
                        case ExtendedDialogTypes.Decision:
                            Intent decisionIntent = new Intent();
                            decisionIntent.PutExtra("Decision_Id", Intent.GetStringExtra("Decision_Id"));
                            SetResult(Result.Ok, decisionIntent);
                            Finish();
                            break;
                    }
                }
                catch (System.Exception exception)
                {
                    IsIndicatingProgress = false;
                    ExceptionHandler.Handle(exception);
                }
            });
        }

        /// <summary>
        /// Copies each container child into fields[i] by the same position, choosing the branch by
        /// the view's exact type, so a subclass does not match its base class. Empty views store
        /// null. fieldsCount counts the fields that ended up with a value, and a range counts once
        /// when either bound is set. For example, a numeric range with From 5 and To empty stores
        /// Value 5 and Value2 null and adds one.
        /// </summary>
        void AssignValuesToFields(Realm realm, IDialog iDialog)
        {
            fieldsCount = 0;
            IList<IDialogField> fields = iDialog.Fields;

            for (int i = 0; i < fieldContainer.ChildCount; i++)
            {
                AbsFieldView view = fieldContainer.GetChildAt(i) as AbsFieldView;
                System.Type viewType = view.GetType();
                if (viewType == typeof(TextFieldView))
                {
                    TextFieldView textView = view as TextFieldView;
                    fields[i].TextField.Text = textView.Text;
                    if (!string.IsNullOrEmpty(fields[i].TextField.Text))
                        fieldsCount++;
                }
                else if (viewType == typeof(NumericFieldView))
                {
                    NumericFieldView numericView = view as NumericFieldView;
                    if (numericView.HasValue())
                    {
                        fieldsCount++;
                        // The view's value is converted to double for the numeric field.
                        fields[i].NumericField.Value = System.Convert.ToDouble(numericView.Value);
                    }
                    else
                    {
                        fields[i].NumericField.Value = null;
                    }
                }
                else if (viewType == typeof(MemoFieldView))
                {
                    MemoFieldView memoView = view as MemoFieldView;
                    fields[i].MemoField.Memo = memoView.Memo;
                    if (!string.IsNullOrEmpty(fields[i].MemoField.Memo))
                        fieldsCount++;
                }
                else if (viewType == typeof(DateFieldView))
                {
                    DateFieldView dateView = view as DateFieldView;
                    if (dateView.HasValue())
                    {
                        fieldsCount++;
                        fields[i].DateField.Date = (System.DateTimeOffset)dateView.Date;
                    }
                    else
                    {
                        fields[i].DateField.Date = null;
                    }
                }
                else if (viewType == typeof(DateTimeFieldView))
                {
                    DateTimeFieldView dateTimeView = view as DateTimeFieldView;
                    if (dateTimeView.HasValue())
                    {
                        fieldsCount++;
                        fields[i].DateTimeField.DateTime = (System.DateTimeOffset)dateTimeView.DateTime;
                    }
                    else
                    {
                        fields[i].DateTimeField.DateTime = null;
                    }
                }
                else if (viewType == typeof(KeywordFieldView))
                {
                    KeywordFieldView keywordView = view as KeywordFieldView;
                    // The stored keywords are replaced by the entered ones, which the form
                    // loaded from them.
                    var keywordsToRemove = fields[i].KeywordField.Keywords.ToList();
                    fields[i].KeywordField.Keywords.Clear();
                    // The old keyword objects are deleted from the realm after being taken out of
                    // the list, so none stay behind without an owner.
                    keywordsToRemove.ForEach(realm.Remove);
                    foreach(string keyword in keywordView.Keywords)
                    {
                        var dialogKeyword = new KeywordWrapper { Keyword = keyword };
                        // Each entered keyword becomes a new object, added with update set to
                        // false and then linked to the field.
                        realm.Add(dialogKeyword, update: false);
                        fields[i].KeywordField.Keywords.Add(dialogKeyword);
                    }
                    if (fields[i].KeywordField.Keywords.Count > 0)
                        fieldsCount++;
                }
                else if (viewType == typeof(MultiSelectFieldView))
                {
                    MultiSelectFieldView multiSelectView = view as MultiSelectFieldView;
                    // Multi-select values are replaced the same way as keywords, using the same
                    // wrapper type.
                    var valuesToRemove = fields[i].DecisionMultiSelectField.Values.ToList();
                    fields[i].DecisionMultiSelectField.Values.Clear();
                    valuesToRemove.ForEach(realm.Remove);
                    foreach (string value in multiSelectView.Values)
                    {
                        var dialogKeyword = new KeywordWrapper { Keyword = value };
                        realm.Add(dialogKeyword, update: false);
                        fields[i].DecisionMultiSelectField.Values.Add(dialogKeyword);
                    }
                    if (fields[i].DecisionMultiSelectField.Values.Count > 0)
                        fieldsCount++;
                }
                else if (viewType == typeof(RangeFieldView))
                {
                    RangeFieldView rangeView = view as RangeFieldView;

                    // The bound type is taken from ViewFrom; ViewTo is cast to the same type.
                    if (rangeView.ViewFrom.GetType() == typeof(NumericFieldView))
                    {
                        NumericFieldView numericViewFrom = rangeView.ViewFrom as NumericFieldView;
                        NumericFieldView numericViewTo = rangeView.ViewTo as NumericFieldView;

                        if (numericViewFrom.HasValue())
                        {
                            fields[i].NumericField.Value = System.Convert.ToDouble(numericViewFrom.Value);
                        }
                        else
                        {
                            fields[i].NumericField.Value = null;
                        }

                        if (numericViewTo.HasValue())
                        {
                            fields[i].NumericField.Value2 = System.Convert.ToDouble(numericViewTo.Value);
                        }
                        else
                        {
                            fields[i].NumericField.Value2 = null;
                        }

                        if (numericViewFrom.HasValue() || numericViewTo.HasValue())
                            fieldsCount++;
                    }
                    else if (rangeView.ViewFrom.GetType() == typeof(DateFieldView))
                    {
                        DateFieldView dateViewFrom = rangeView.ViewFrom as DateFieldView;
                        DateFieldView dateViewTo = rangeView.ViewTo as DateFieldView;

                        if (dateViewFrom.HasValue())
                        {
                            fields[i].DateField.Date = (System.DateTimeOffset)dateViewFrom.Date;
                        }
                        else
                        {
                            fields[i].DateField.Date = null;
                        }

                        if (dateViewTo.HasValue())
                        {
                            fields[i].DateField.Date2 = (System.DateTimeOffset)dateViewTo.Date;
                        }
                        else
                        {
                            fields[i].DateField.Date2 = null;
                        }

                        if (dateViewFrom.HasValue() || dateViewTo.HasValue())
                            fieldsCount++;
                    }
                    else if (rangeView.ViewFrom.GetType() == typeof(VerticalDateTimeFieldView))
                    {
                        VerticalDateTimeFieldView dateViewFrom = rangeView.ViewFrom as VerticalDateTimeFieldView;
                        VerticalDateTimeFieldView dateViewTo = rangeView.ViewTo as VerticalDateTimeFieldView;

                        if (dateViewFrom.HasValue())
                        {
                            fields[i].DateTimeField.DateTime = (System.DateTimeOffset)dateViewFrom.DateTime;
                        }
                        else
                        {
                            fields[i].DateTimeField.DateTime = null;
                        }

                        if (dateViewTo.HasValue())
                        {
                            fields[i].DateTimeField.DateTime2 = (System.DateTimeOffset)dateViewTo.DateTime;
                        }
                        else
                        {
                            fields[i].DateTimeField.DateTime2 = null;
                        }

                        if (dateViewFrom.HasValue() || dateViewTo.HasValue())
                            fieldsCount++;
                    }
                }
            }
        }

        /// <summary>
        /// When logged in, opens the result list for this search dialog for a result;
        /// OnActivityResult handles what it returns.
        /// </summary>
        void Query()
        {
            if (Connector.Instance.IsLoggedIn)
            {
                DialogWrapper dialog = iDialog as DialogWrapper;

                Intent intent = new Intent(this, typeof(ResultListActivity));
                intent.PutExtra("Dialog", Title);
                intent.PutExtra("Dialog_Id", dialog.Id);
                StartActivityForResult(intent, 0);
            }
        }

        /// <summary>
        /// When logged in, uploads the info dialog's values through the document proxy, which Load
        /// creates for the Document_Id path. On success the caller receives the document title and
        /// the activity finishes. On failure progress stops and the error is reported.
        /// </summary>
        void UpdateIndexData()
        {
            if (Connector.Instance.IsLoggedIn)
            {
                queryCts = new CancellationTokenSource();
                DocumentDialogProxy documentDialogProxy = iDialog as DocumentDialogProxy;
                var awaiter = documentDialogProxy.SaveIndexDataAsync(queryCts.Token).GetAwaiter();
                awaiter.OnCompleted(() =>
                {
                    try
                    {
                        // A result that arrives after OnStop has cancelled the token is taken as
                        // well; an upload that the cancellation stopped throws here instead.
                        queryCts = null;

                        IsIndicatingProgress = false;

                        awaiter.GetResult();

                        Intent intent = new Intent();
                        intent.PutExtra("Document_Title", documentDialogProxy.DocumentTitle);
                        SetResult(Result.Ok, intent);
                        Finish();
                    }
                    catch (System.Exception exception)
                    {
                        IsIndicatingProgress = false;
                        ExceptionHandler.Handle(exception);
                    }
                });
            }
        }

        /// <summary>
        /// When logged in, transfers the document with the stored values through the proxy under a
        /// cancellable token. On success it returns Ok and finishes; on failure it stops progress
        /// and reports the error.
        /// </summary>
        void TransferDocument()
        {
            if (Connector.Instance.IsLoggedIn)
            {
                queryCts = new CancellationTokenSource();
                DocumentDialogProxy documentDialogProxy = iDialog as DocumentDialogProxy;
                var awaiter = documentDialogProxy.TransferDocumentAsync(false, queryCts.Token).GetAwaiter();
                awaiter.OnCompleted(() =>
                {
                    try
                    {
                        queryCts = null;

                        IsIndicatingProgress = false;

                        awaiter.GetResult();

                        SetResult(Result.Ok);
                        Finish();
                    }
                    catch (System.Exception exception)
                    {
                        IsIndicatingProgress = false;
                        ExceptionHandler.Handle(exception);
                    }
                });
            }
        }

        /// <summary>
        /// After a 500 ms delay, the form reloads and the offline bar collapses, but only if this
        /// activity's account is the current one; otherwise nothing changes.
        /// </summary>
        public override void SynchronizeUI()
        {
            Task.Delay(500).GetAwaiter().OnCompleted(() =>
            {
                if (account.IsEqual(Connector.Instance.CurrentAccount))
                {
                    Load();
                    HideConnectionSnackBar();
                }
            });
        }

        /// <summary>
        /// Does nothing unless the bar is visible. It switches the selectable views back to their
        /// online layout and animates the bar's height from its current value to 0 over 250 ms.
        /// OnResizeAnimationEnd completes the hiding.
        /// </summary>
        void HideConnectionSnackBar()
        {
            if (offlineLayout.Visibility == ViewStates.Visible)
            {
                for (int i = 0; i < fieldContainer.ChildCount; i++)
                {
                    if (fieldContainer.GetChildAt(i) is AbsSelectableFieldView)
                    {
                        AbsSelectableFieldView view = fieldContainer.GetChildAt(i) as AbsSelectableFieldView;
                        view.UpdateLayout(false);
                    }
                }    

                resizeAnimation = new ResizeAnimation(offlineLayout);
                snackbarHeight = offlineLayout.Height;
                resizeAnimation.SetParams(snackbarHeight, 0);
                resizeAnimation.Duration = 250;
                resizeAnimation.AnimationEnd += OnResizeAnimationEnd;
                offlineLayout.StartAnimation(resizeAnimation);
            }
        }

        /// <summary>
        /// Shows the bar and the offline layout of the selectable views only once if it is not yet
        /// visible, and disables the action item on every call.
        /// </summary>
        protected override void OnOffline()
        {
            base.OnOffline();

            if (offlineLayout.Visibility != ViewStates.Visible)
            {
                offlineLayout.Visibility = ViewStates.Visible;

                for (int i = 0; i < fieldContainer.ChildCount; i++)
                {
                    if (fieldContainer.GetChildAt(i) is AbsSelectableFieldView)
                    {
                        AbsSelectableFieldView view = fieldContainer.GetChildAt(i) as AbsSelectableFieldView;
                        view.UpdateLayout(true);
                    }
                }
            }

            UpdateMenuItemSave(false);
        }

        /// <summary>
        /// The item is enabled as asked, but a search is also disabled while logged out. Only the
        /// search icon is dimmed: alpha 130 when disabled, 255 when enabled.
        /// </summary>
        void UpdateMenuItemSave(bool enabled)
        {
            if (menuItemSave == null)
                return;

            menuItemSave.SetEnabled(enabled);

            if (dialogType == ExtendedDialogTypes.Search)
            {
                if (!Connector.Instance.IsLoggedIn)
                    menuItemSave.SetEnabled(false);

                menuItemSave.Icon.Alpha = menuItemSave.IsEnabled ? 255 : 130;
            }
        }

        /// <summary>
        /// After the collapse the bar is set to Gone, and a zero-length animation gives it back its
        /// saved height. The next time it is made visible it shows at full size, and the handler is
        /// detached so it does not run for that reset.
        /// </summary>
        void OnResizeAnimationEnd(object sender, Animation.AnimationEndEventArgs e)
        {
            offlineLayout.Visibility = ViewStates.Gone;
            resizeAnimation.AnimationEnd -= OnResizeAnimationEnd;
            resizeAnimation.SetParams(0, snackbarHeight);
            resizeAnimation.Duration = 0;
            offlineLayout.StartAnimation(resizeAnimation);
        }

        /// <summary>
        /// A first back press closes an open select list; only a press with no list open leaves the
        /// activity.
        /// </summary>
        public override void OnBackPressed()
        {
            UILogger.Instance.LogUIEvent(System.DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("DialogFieldsActivity.OnBackPressed"));
            if (itemShowingSelectList != null)
            {
                itemShowingSelectList.DismissSelectList();
                itemShowingSelectList = null;
            }
            else
                base.OnBackPressed();
        }

        /// <summary>
        /// Cancels the field refresh and any upload. The field refresh source is kept so OnResume
        /// can tell that a load was interrupted.
        /// </summary>
        protected override void OnStop()
        {
            base.OnStop();

            UILogger.Instance.LogUIEvent(System.DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("DialogFieldsActivity.OnStop"));

            if (loadFieldsCts != null)
                loadFieldsCts.Cancel();

            if (queryCts != null)
                queryCts.Cancel();

            CloseKeyboard();
        }

        protected override void OnDestroy()
        {
            // The listener removal method was renamed in API level 16, so older devices use the
            // earlier name.
            if (Util.Util.Android_Sdk >= 16)
                scrollView.ViewTreeObserver.RemoveOnGlobalLayoutListener(this);
            else
                scrollView.ViewTreeObserver.RemoveGlobalOnLayoutListener(this);

            scrollView.ViewTreeObserver.RemoveOnScrollChangedListener(this);

            base.OnDestroy();
        }

        public override void OnConfigurationChanged(Configuration newConfig)
        {
            // The activity is not recreated on rotation, so an open select list would keep a
            // position computed for the old layout; it is dismissed.
            if (itemShowingSelectList != null)
            {
                itemShowingSelectList.DismissSelectList();
            }

            base.OnConfigurationChanged(newConfig);
        }

        /// <summary>
        /// The first layout only records the bottom of the visible frame. A later change of that
        /// bottom while a list is open, such as the keyboard showing, records the new value and
        /// redraws the list. For example, a bottom of 1920 that drops to 1100 leads to one redraw.
        /// </summary>
        public void OnGlobalLayout()
        {
            Rect r = new Rect();
            scrollView.GetWindowVisibleDisplayFrame(r);

            if (scrollViewBottom == 0)
                scrollViewBottom = r.Bottom;
            else if (itemShowingSelectList != null && scrollViewBottom != r.Bottom)
            {
                scrollViewBottom = r.Bottom;

                itemShowingSelectList.RedrawSelectList();
            }
        }

        public void OnScrollChanged()
        {
            // Scrolling closes single-select lists, while a multi-select list stays open.
            if (itemShowingSelectList != null && itemShowingSelectList.GetType() != typeof(MultiSelectFieldView))
            {
                itemShowingSelectList.DismissSelectList();
                itemShowingSelectList = null;
            }
        }

        /// <summary>
        /// A nonzero Error_404 from the result list is passed on to this activity's caller, which
        /// then finishes, unless it is the hidden workflow dialog code. Missing data or a zero code
        /// is ignored.
        /// </summary>
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (resultCode == Result.Ok)
            {
                if ((data?.GetIntExtra("Error_404", 0) ?? 0) != 0 && data.GetIntExtra("Error_404", 0) != (int)ErrorCode.WorkflowHiddenDialogError)
                {
                    Intent intent = new Intent();
                    intent.PutExtra("Error_404", data.GetIntExtra("Error_404", 0));
                    SetResult(Result.Ok, intent);
                    Finish();
                }
            }
        }

        /// <summary>
        /// After the base handler, a hidden workflow or file cabinet is reported to the caller at
        /// once. For a removed dialog of any listed kind, the local dialog is first deleted from
        /// its organization and from Realm, then reported. A changed store model clears the cached
        /// dialog and returns Ok. Other codes leave the activity open.
        /// </summary>
        public override void OnPlatformObjectRemoved(int objectCode)
        {
            base.OnPlatformObjectRemoved(objectCode);

            if (objectCode == (int)ErrorCode.WorkflowHiddenDialogError)
            {
                Intent intent = new Intent();
                intent.PutExtra("Error_404", objectCode);
                SetResult(Result.Ok, intent);
                Finish();
            }
            else if (objectCode == (int)ErrorCode.FileCabinetHiddenError)
            {
                Intent intent = new Intent();
                intent.PutExtra("Error_404", objectCode);
                SetResult(Result.Ok, intent);
                Finish();
            }
            else if (objectCode == (int)ErrorCode.StoreDialogRemoved ||
                     objectCode == (int)ErrorCode.SearchDialogRemoved ||
                     objectCode == (int)ErrorCode.InfoDialogRemoved ||
                     objectCode == (int)ErrorCode.WorkflowStepDialogRemoved ||
                     objectCode == (int)ErrorCode.StampDialogDeleted ||
                     objectCode == (int)ErrorCode.DecisionDialogRemoved)
            {
                // Only a dialog backed by a DialogWrapper is deleted; for other objects the cast
                // gives null and the activity stays open.
                DialogWrapper dialog = iDialog.RealmObject as DialogWrapper;
                if (dialog != null)
                {
                    var dialogReference = ThreadSafeReference.Create(dialog);
                    var awaiter = DB.Instance.PerformAsync(realm =>
                    {
                        DialogWrapper _dialogWrapper = realm.ResolveReference<DialogWrapper>(dialogReference);
                        using (Transaction transaction = realm.BeginWrite())
                        {
                            // First throws when no organization holds the dialog; the exception
                            // comes back through GetResult and is reported, and the activity then
                            // stays open.
                            OrganizationWrapper realmOrganizationWrapper = realm.All<OrganizationWrapper>()
                                                                                .ToList()
                                                                                .First(o => o.Dialogs != null && 
                                                                                       o.Dialogs.Any(d => d.Equals(_dialogWrapper)));
                            
                            realmOrganizationWrapper.Dialogs.Remove(_dialogWrapper);
                            _dialogWrapper.Remove();

                            transaction.Commit();
                        }
                    }).GetAwaiter();
                    awaiter.OnCompleted(() =>
                    {
                        try
                        {
                            awaiter.GetResult();
                            Intent intent = new Intent();
                            intent.PutExtra("Error_404", objectCode);
                            SetResult(Result.Ok, intent);
                            Finish();
                        }
                        catch (System.Exception exception)
                        {
                            ExceptionHandler.Handle(exception);
                        }
                    });
                }
            }
            else if (objectCode == (int)ErrorCode.StoreModel)
            {
                // The cached copy of the dialog is dropped so that the next load fetches it again.
                Connector.Instance.ClearFromCache(DialogWrapper.Dialog_Platform_ClassName, (iDialog as Wrappable).Id);

                SetResult(Result.Ok);
                Finish();
            }
        }
    }
}
