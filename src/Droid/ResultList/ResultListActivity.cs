/*
 * Shows the results of one dialog, workflow or file cabinet chosen by intent extras and opens
 * documents from them in ViewerActivity. Init finds the entity in the current account's
 * organization and wraps it in a FileCabinetQueryProxy for integration links. OnResume binds to a
 * running UploadService or deletes leftover upload records, then calls Load. Load queries through
 * LoadRightsAndQueryAsync, displays results and may open the first document or a workflow task
 * named in the intent. uploadSemaphore keeps a query and upload-record edits from overlapping,
 * while the locked flag blocks document opening and menu actions. A failed reload after a sort
 * change restores the previous order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using AndroidX.SwipeRefreshLayout.Widget;
using Mobile4.Connect;
using Mobile4.Droid.Localization;
using Mobile4.Droid.MyTasks;
using Mobile4.Droid.Share;
using Mobile4.Droid.Util;
using Mobile4.Droid.Viewer;
using Mobile4.ErrorHandling;
using Mobile4.PlatformWrappers;
using DocuWare.Platform.ServerClient;
using Realms;

namespace Mobile4.Droid.ResultList
{
    /// <summary>
    /// Passed to UploadServiceReceiver as its IUploadProgress target. As its own global-layout
    /// listener, it releases uploadSemaphore once the list has laid out after an upload status
    /// change.
    /// </summary>
    [Activity(Label = "ResultListActivity")]
    public class ResultListActivity : BaseActivity, IUploadProgress, ViewTreeObserver.IOnGlobalLayoutListener
    {
        /// <summary>
        /// Compared with DialogWrapper.Type in ActivityOrigin: a match labels the viewer's origin
        /// as search results, and any other value as list results.
        /// </summary>
        private const int SearchDialogType = 1;

        private RecyclerView recyclerView;
        private ResultListAdapter adapter;
        private LinearLayoutManager layoutManager;
        private ResultDisplay format;

        /// <summary>
        /// Each source is replaced when its operation starts and cancelled in OnStop, so a query, a
        /// sort or a post-upload refresh stops when the activity leaves the screen.
        /// </summary>
        private CancellationTokenSource loadResultsCts;
        private CancellationTokenSource sortResultsCts;
        private CancellationTokenSource uploadCompletedCts;

        /// <summary>
        /// Each value maps to a title extra key and an id extra key. The id key present in the
        /// intent decides which kind of list is shown.
        /// </summary>
        private enum EntityType
        {
            Dialog,
            Workflow,
            FileCabinet
        }
        /// <summary>
        /// Null when the intent carries none of the id keys. The key helpers then return null and
        /// NotifyErrorOccurred does nothing.
        /// </summary>
        private EntityType? entityType;
        private string entityId;
        /// <summary>
        /// The entity found by entityId in the organization, or a FileCabinetQueryProxy wrapping it
        /// for integration links. It stays null without a current account.
        /// </summary>
        private Mobile4.PlatformWrappers.IResultList resultList;

        /// <summary>
        /// When false, Load shows what is already cached instead of querying. It is cleared as a
        /// query starts and set by pull-to-refresh, a sort change and SynchronizeUI. A restored
        /// instance starts with false because OnSaveInstanceState always writes false.
        /// </summary>
        private bool load;
        /// <summary>
        /// Read from saved state. DisplayResults reopens the sort popup once, after results first
        /// appear.
        /// </summary>
        private bool openPopupSortAfterLoad;
        /// <summary>
        /// Set by integration links. After each completed Load, the first result is opened instead
        /// of looking for a workflow task.
        /// </summary>
        private bool displayFirstDoc;
        /// <summary>
        /// Marks an integration-link list. It only changes the message built in
        /// NotifyErrorOccurred.
        /// </summary>
        private bool isQueryProxy;

        /// <summary>
        /// Built on first use in ShowPopupSort and kept, together with its screen position, for
        /// later openings.
        /// </summary>
        private PopupWindow popupSort;
        private int popupSortPosX;
        private int popupSortPosY;
        /// <summary>
        /// Set by DispatchTouchEvent when a touch down dismissed the popup, so the sort menu tap
        /// that caused it does not reopen the popup at once.
        /// </summary>
        private bool popupClosed;
        /// <summary>
        /// Once set, OnResume skips upload handling and loading, and OnCreateOptionsMenu leaves the
        /// view icon alone, since resultList may be null or no longer valid.
        /// </summary>
        private bool showingError;

        private IMenuItem menuItemSort;
        private IMenuItem menuItemView;

        /// <summary>
        /// Sort fields of the loaded list; Item2 is the text measured to size the popup. A null or
        /// empty list keeps the sort menu item disabled.
        /// </summary>
        private List<Tuple<string, string>> sortItems;
        private SortListAdapter sortListAdapter;
        /// <summary>
        /// The first sort field and direction before the last sort change, or an empty list when
        /// none was set. RestoreSortOrder applies it after a failed reload.
        /// </summary>
        private List<Tuple<string, int>> prevSortOrder;

        private SwipeRefreshLayout refresher;
        private UploadServiceReceiver receiver;
        private UploadServiceConnection serviceConnection;

        /// <summary>
        /// Reads both flags from saved state before Init, because the later Load in OnResume
        /// depends on load.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            format = Util.Util.GetFormat(this);

            SetContentView(Resource.Layout.activity_resultlist);

            openPopupSortAfterLoad = savedInstanceState != null && savedInstanceState.GetBoolean("popupSort", false);
            // A fresh start queries the server. A recreated instance gets false from
            // OnSaveInstanceState and shows cached results instead.
            load = savedInstanceState == null || savedInstanceState.GetBoolean("load", true);

            Init();
            // Clears the popup reference so ShowPopupSort builds a new one for this instance,
            // sized and placed for the current configuration.
            if (openPopupSortAfterLoad)
            {
                popupSort = null;
            }
        }

        /// <summary>
        /// Key of the extra carrying the list's display title; null for an unknown value.
        /// </summary>
        private static string EntityTitleKey(EntityType entityType)
        {
            switch (entityType)
            {
                case EntityType.Dialog:
                    return "Dialog";
                case EntityType.Workflow:
                    return "Workflow";
                case EntityType.FileCabinet:
                    return "FileCabinet";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Key of the extra carrying the entity id. ExtractEntityType detects the list kind by
        /// which of these keys is present, and DisplayDocument passes the id on to the viewer under
        /// the same key.
        /// </summary>
        private static string EntityIdKey(EntityType entityType)
        {
            switch (entityType)
            {
                case EntityType.Dialog:
                    return "Dialog_Id";
                case EntityType.Workflow:
                    return "Workflow_Id";
                case EntityType.FileCabinet:
                    return "FileCabinet_Id";
                default:
                    return null;
            }
        }

        private string EntityIdKey()
        {
            return entityType.HasValue ? EntityIdKey(entityType.Value) : null;
        }

        /// <summary>
        /// Returns the first type, in the order Util.Util.EnumValues yields them, whose id key is
        /// in the intent, or null when none is. An intent with several id keys resolves to the
        /// earliest one.
        /// </summary>
        private EntityType? ExtractEntityType()
        {
            Intent intent = Intent;
            foreach (EntityType entityType in Util.Util.EnumValues<EntityType>())
            {
                if (intent.HasExtra(EntityIdKey(entityType)))
                {
                    return entityType;
                }
            }
            return null;
        }

        /// <summary>
        /// Null when no entity type was found or the title extra is absent; SetupToolbar then
        /// leaves the toolbar alone.
        /// </summary>
        private string ExtractEntityTitle()
        {
            return entityType.HasValue ? Intent.GetStringExtra(EntityTitleKey(entityType.Value)) : null;
        }

        /// <summary>
        /// Depends on entityType, so Init calls it right after ExtractEntityType.
        /// </summary>
        private string ExtractEntityId()
        {
            return entityType.HasValue ? Intent.GetStringExtra(EntityIdKey()) : null;
        }

        /// <summary>
        /// Finds the entity whose Id equals entityId in the matching organization collection. It
        /// returns null when no type was found or nothing matches, which Init reports through
        /// NotifyErrorOccurred.
        /// </summary>
        private Mobile4.PlatformWrappers.IResultList CreateResultList(RealmAccount realmAccount)
        {
            if (!entityType.HasValue)
            {
                return null;
            }
            OrganizationWrapper organization = realmAccount.Organization;
            switch (entityType.Value)
            {
                case EntityType.Dialog:
                    return organization.Dialogs.FirstOrDefault((DialogWrapper dialog) => dialog.Id == entityId);
                case EntityType.Workflow:
                    return organization.Workflows.FirstOrDefault((WorkflowWrapper workflow) => workflow.Id == entityId);
                case EntityType.FileCabinet:
                    return organization.FileCabinets.FirstOrDefault((FileCabinetWrapper fileCabinet) => fileCabinet.Id == entityId);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Sets the toolbar title only when the intent carries one. Integration links set it again
        /// later from the cabinet or dialog name.
        /// </summary>
        private void SetupToolbar()
        {
            string entityTitle = ExtractEntityTitle();
            if (entityTitle == null)
            {
                return;
            }
            SetupToolbar(entityTitle, Resource.Drawable.ic_up_grey_24dp, true);
        }

        /// <summary>
        /// Order matters here. entityType must be known before entityId, the title and the list are
        /// read, and the adapter is created only once a valid list exists. Error paths return
        /// before the adapter, the refresher and the upload receiver are created.
        /// </summary>
        protected override void Init()
        {
            base.Init();

            entityType = ExtractEntityType();
            entityId = ExtractEntityId();

            AddProgressIndicator();
            SetupToolbar();

            recyclerView = FindViewById<RecyclerView>(Resource.Id.rvResultList);
            layoutManager = new LinearLayoutManager(this);
            recyclerView.SetLayoutManager(layoutManager);

            // Without a current account, resultList and adapter stay null and the refresher is
            // never wired.
            RealmAccount realmAccount = Util.AccountExtras.CurrentRealmAccount();
            if (realmAccount != null)
            {
                resultList = CreateResultList(realmAccount);

                Intent intent = Intent;
                // View integration link: it needs a valid file cabinet. It builds a proxy from the
                // cabinet and the Document_Id extra, and always opens the first result.
                if (intent.HasExtra("IntegrationViewerFileCabinet"))
                {
                    isQueryProxy = true;
                    displayFirstDoc = true;
                    if ((resultList?.IsValid ?? false) && resultList is FileCabinetWrapper cabinet)
                    {
                        SetupToolbar(cabinet.Name, Resource.Drawable.ic_up_grey_24dp, true);
                        resultList = new FileCabinetQueryProxy(cabinet, intent.GetStringExtra("Document_Id"), null, false);
                    }
                    else
                    {
                        NotifyErrorOccurred();
                        return;
                    }
                }
                else if (intent.HasExtra("IntegrationResultListAndViewer"))
                {
                    // Result-list-and-viewer integration link: it needs a valid dialog. The proxy
                    // gets an optional search dialog, the query text and whether that text is in
                    // invariant culture. IntegrationDisplayOneDoc decides whether the first result
                    // opens.
                    isQueryProxy = true;
                    displayFirstDoc = Intent.GetBooleanExtra("IntegrationDisplayOneDoc", false);
                    if ((resultList?.IsValid ?? false) && resultList is DialogWrapper dialog)
                    {
                        SetupToolbar(dialog.DisplayName, Resource.Drawable.ic_up_grey_24dp, true);
                        DialogWrapper searchDialog = null;
                        if (intent.HasExtra("IntegrationSearchDialogGuid"))
                        {
					        // Only a valid dialog with the given GUID counts; otherwise
					        // searchDialog stays null.
					        searchDialog = realmAccount.Organization.Dialogs.FirstOrDefault(d => d.IsValid &&
                                d.Id == intent.GetStringExtra("IntegrationSearchDialogGuid"));
                        }
                        resultList = new FileCabinetQueryProxy(dialog,
							searchDialog,
                            null,
                            intent.GetStringExtra("IntegrationQuery"),
                            intent.GetBooleanExtra("IntegrationQueryInInvariantCulture", false));
                    }
                    else
                    {
                        NotifyErrorOccurred();
                        return;
                    }
				}
                else if (!resultList?.IsValid ?? true)
                {
                    // A null resultList also reaches this point, because the null-conditional
                    // yields null and the ?? turns it into true.
                    NotifyErrorOccurred();
                    return;
                }
                // Tapping a result calls DisplayDocument with its document and position.
                adapter = new ResultListAdapter(format, resultList)
                {
                    ResultClick = DisplayDocument
                };
			}

            if (adapter != null)
            {
                recyclerView.SetAdapter(adapter);

                refresher = FindViewById<SwipeRefreshLayout>(Resource.Id.swipe_refresh_layout);
                refresher.SetColorSchemeResources(Resource.Color.dw_red_color);
                // Pull-to-refresh always queries the server, even when load was false.
                refresher.Refresh += delegate
                {
                    load = true;
                    Load();
                };
            }

            // Created here, but only registered or bound in OnResume or when
            // LoadRightsAndQueryAsync starts an upload; OnPause undoes both.
            receiver = new UploadServiceReceiver(this);
            serviceConnection = new UploadServiceConnection();
        }

        /// <summary>
        /// Reports a missing or invalid entity. File cabinets and dialogs raise an
        /// ObjectGoneException with Missing_FileCabinet or Missing_Dialog, both codes
        /// OnPlatformObjectRemoved reacts to. Workflows get an error dialog that finishes the
        /// activity. showingError stops OnResume from loading afterwards.
        /// </summary>
        private void NotifyErrorOccurred()
        {
            if (!entityType.HasValue)
            {
                return;
            }
            showingError = true;
            switch (entityType.Value)
            {
                case EntityType.FileCabinet:
                case EntityType.Dialog:
                    // For a proxy, the message names the integration link kind; otherwise it names
                    // the entity kind and id. For example, a plain file cabinet with id abc gives:
                    // File cabinet having ID="abc" not available.
                    ObjectGoneException exception =
                        new ObjectGoneException(entityType == EntityType.FileCabinet ?
                            ObjectGoneExceptionCode.Missing_FileCabinet :
                            ObjectGoneExceptionCode.Missing_Dialog,
                            (isQueryProxy ?
                                (entityType == EntityType.FileCabinet ?
                                    "Open an Integration Link of type V but the filecabinet is not available" :
                                    "Open an Integration Link of type RLV but the resultlist is not available") :
                                    (entityType == EntityType.FileCabinet ? "File cabinet" : "Dialog") + 
                                    " having ID=\"" + entityId + "\" not available"));
                    ExceptionHandler.Handle(exception);
                    break;
                case EntityType.Workflow:
                    ShowErrorDialog(StringResources.workflow_doesnt_exist, false, () => Finish());
                    break;
            }
        }

        /// <summary>
        /// Resets locked, which DisplayDocument set before opening the viewer. It then shows upload
        /// errors passed in the intent, hooks workflow updates and settles upload state before
        /// loading. None of this runs while migrating or after an error.
        /// </summary>
        protected override void OnResume()
        {
            locked = false;
            base.OnResume();

            DebugInfoBackend.UILogger logger = DebugInfoBackend.UILogger.Instance;
            logger.LogUIEvent(DateTime.Now, logger.GetMappingTable().getByUIEvent("ResultListActivity.OnResume"));
            if (!migrate && !showingError)
            {
                if (Intent.HasExtra("Upload_Error"))
                {
                    IList<string> errors = Intent.GetStringArrayListExtra("Upload_Error");
                    // Removed after reading, so these errors appear once rather than on every
                    // resume.
                    Intent.RemoveExtra("Upload_Error");
                    foreach (string error in errors)
                    {
                        // Each error comes serialized with its type; it is rebuilt and shown as the error it is.
                        ExceptionHandler.Handle(Dashboard.DashboardActivity.ReadException(error));
                    }
                }

                if (resultList is WorkflowWrapper)
                {
                    // Unsubscribed in OnStop. OnWorkflowUpdated finishes the activity if the
                    // workflow stops being valid.
                    TimerTask.Instance.WorkflowUpdated += OnWorkflowUpdated;
                }

                // Starts as an already completed awaiter, so Load follows without waiting unless
                // upload records must be cleared first.
                TaskAwaiter awaiter = Task.CompletedTask.GetAwaiter();

                if (resultList is FileCabinetWrapper fileCabinetWrapper)
                {
                    // While an upload runs, this activity follows its progress for this cabinet
                    // through the receiver and the service connection.
                    if (UploadService.IsRunning)
                    {
                        RegisterReceiver(receiver, new IntentFilter("Upload"));
                        serviceConnection.FileCabinetId = fileCabinetWrapper.Id;
                        BindService(new Intent(this, typeof(UploadService)), serviceConnection, Bind.None);
                    }
                    else if (fileCabinetWrapper.Uploads.Count > 0)
                    {
                        // No upload is running, so any upload records left in the cabinet are
                        // deleted before Load runs.
                        awaiter = ClearAllUploadsAsync().GetAwaiter();
                    }
                }

                awaiter.OnCompleted(delegate
                {
                    Load();
                });
            }
        }

        /// <summary>
        /// Unbinding or unregistering throws when OnResume did not bind or register, as when no
        /// upload runs; the empty catch absorbs that.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            
            try
            {
                UnbindService(serviceConnection);
                UnregisterReceiver(receiver);
            }
            catch { }
        }

        /// <summary>
        /// Either shows cached results or starts a server query, depending on connection state and
        /// load. The query's outcome decides whether the list is shown, emptied, or the activity
        /// finishes.
        /// </summary>
        private void Load()
        {
            // A list that is no longer valid closes the activity.
            if (!resultList.IsValid)
            {
                Finish();
                return;
            }
            // No query runs while connecting, offline or when load is false. An empty cached list
            // finishes the activity; otherwise the cached results are shown without scrolling.
            if (isConnecting || !Connector.Instance.IsLoggedIn || !load)
            {
                if (resultList.ResultsCount == 0)
                {
                    Finish();
                }
                else
                {
                    DisplayResults(false);
                }
                return;
            }
            load = false;
            // The pull-to-refresh spinner already shows progress, so the activity's own indicator
            // is only turned on for other loads.
            if (!refresher.Refreshing)
            {
                IsIndicatingProgress = true;
            }
            loadResultsCts = new CancellationTokenSource();
            // An asynchronous wait that does not block the calling thread. It is released in the
            // finally block below, so upload progress handling never changes the uploads while a
            // query runs.
            TaskAwaiter awaiter = WaitAndLoadRightsAndQueryAsync(loadResultsCts.Token).GetAwaiter();
            awaiter.OnCompleted(delegate
            {
                try
                {
                    awaiter.GetResult();
                    // An empty file cabinet stays open as an empty tray with sorting disabled. Any
                    // other empty list finishes, with a toast first for search dialogs.
                    if (resultList.ResultsCount == 0)
                    {
                        if (resultList is FileCabinetWrapper)
                        {
                            // The adapter is refreshed only when it still shows rows, which clears
                            // results left from a previous load.
                            if (adapter.ItemCount > 0)
                            {
                                adapter.Update();
                            }
                            sortItems = null;
                            // The empty-tray toast is skipped while ShareHelper holds files.
                            if (ShareHelper.Instance.Files.Count == 0)
                            {
                                ShowToastMessage(StringResources.document_tray_empty);
                            }
                        }
                        else
                        {
                            DialogWrapper dialogWrapper = resultList as DialogWrapper;
                            if (dialogWrapper != null && dialogWrapper.DialogType == ExtendedDialogTypes.Search)
                            {
                                ShowToastMessage(StringResources.search_dialog_results_empty);
                            }
                            Finish();
                        }
                    }
                    else
                    {
                        DisplayResults(true);
                    }
                }
                catch (Exception exception)
                {
                    // A failed load after a sort change puts the previous sort order back.
                    RestoreSortOrder();
                    DialogWrapper dialog = resultList as DialogWrapper;
                    // A dialog with a negative ListsCount gets a blocking error dialog that
                    // finishes the activity; other failures go to ExceptionHandler.
                    if (dialog != null && dialog.ListsCount < 0)
                    {
					    ShowErrorDialog(exception.Message, false, () => Finish());
                    }
                    else
                    {
                        ExceptionHandler.Handle(exception);
                        // Offline with cached results, the adapter is refreshed so it shows them.
                        if (!Connector.Instance.IsLoggedIn && resultList.ResultsCount > 0)
                        {
                            adapter.Update();
                        }
                    }
                }
                finally
                {
                    // Runs on success and failure alike. The progress flags are cleared before any
                    // document opens, because DisplayDocument does nothing while they are set.
                    UpdateMenuItemSort();
                    IsIndicatingProgress = false;
                    refresher.Refreshing = false;
                    // Releases the semaphore taken in WaitAndLoadRightsAndQueryAsync, letting a
                    // pending upload update proceed.
                    uploadSemaphore.Release();
                    // displayFirstDoc stays set, so the first result opens after every completed
                    // load, refreshes and sort changes included. An empty or invalid list raises
                    // Missing_Document instead.
                    if (displayFirstDoc)
                    {
                        if (resultList.IsValid && resultList.ResultsCount > 0)
                        {
                            DisplayDocument(resultList.Results[0].Document, 0);
                        }
                        else
                        {
                            ExceptionHandler.Handle(new ObjectGoneException(ObjectGoneExceptionCode.Missing_Document,
                                "No Document for Integration Link"));
                        }
                    }
                    else
                    {
                        // Otherwise a workflow task named in the intent may be opened.
                        DisplayWorkflowTaskIfNeeded();
                    }
                }
            });
        }

        /// <summary>
        /// Refreshes the adapter and sortItems from resultList. It scrolls to the top only after a
        /// fresh query (true), not when showing cached results. For an empty list it does nothing
        /// and leaves sortItems as it was.
        /// </summary>
        private void DisplayResults(bool shouldScrollToTop)
        {
            if (resultList.ResultsCount == 0)
            {
                return;
            }
            adapter.Update();
            sortItems = resultList.SortFields.ToList();
            if (shouldScrollToTop)
            {
                layoutManager.ScrollToPosition(0);
            }
            if (openPopupSortAfterLoad)
            {
                openPopupSortAfterLoad = false;
                // Posted so ShowPopupSort runs on a later pass of the UI thread, after the adapter
                // update above. It relies on the sortItems just assigned.
                recyclerView.Post(delegate
                {
                    ShowPopupSort();
                });
            }
        }

        /// <summary>
        /// Opens the workflow task given by WorkflowTaskParameters in the intent. Without a task
        /// id, the first task of the given instance is taken. With tasks (instance 7, id 1) and
        /// (instance 7, id 2), instance 7 alone gives position 0, and task id 2 gives position 1.
        /// </summary>
        private void DisplayWorkflowTaskIfNeeded()
        {
            WorkflowWrapper myTask = resultList as WorkflowWrapper;
            if (myTask == null)
            {
                return;
            }

            // Nothing happens unless the parameters are valid and name a workflow instance.
            WorkflowTaskParameters parameters = WorkflowTaskParameters.GetAndRemoveFrom(Intent);
            if (parameters?.IsValid != true || !parameters.IsWorkflowInstanceIdSpecified)
            {
                return;
            }

            bool shouldUseFirstTask = !parameters.IsWorkflowTaskIdSpecified;
            List<WorkflowTaskWrapper> workflowTasks = myTask.Tasks.ToList();
            int position = workflowTasks.FindIndex(workflowTask =>
                workflowTask.InstanceId == parameters.workflowInstanceId &&
                (shouldUseFirstTask || workflowTask.Id == parameters.workflowTaskId));
            // A missing task shows an error dialog and sets showingError, so later resumes do not
            // load again.
            if (position < 0)
            {
                showingError = true;
                ShowErrorDialog(StringResources.task_dont_exist, false);
            }
            else
            {
                DisplayDocument(workflowTasks[position].Document, position);
            }
        }

        /// <summary>
        /// Takes uploadSemaphore before querying and never releases it here. Load's finally block
        /// releases it, whether the query succeeds or throws.
        /// </summary>
        private async Task WaitAndLoadRightsAndQueryAsync(CancellationToken token)
        {
            await uploadSemaphore.WaitAsync();
            await LoadRightsAndQueryAsync(token);
        }

        /// <summary>
        /// Runs in phases. It loads file cabinet rights when none are cached, refreshes the
        /// platform properties the list kind needs, and queries documents for dialogs, file
        /// cabinets and proxies. Last, it starts an upload carried in the intent.
        /// </summary>
        private async Task LoadRightsAndQueryAsync(CancellationToken token)
        {
            // The cabinet is the list itself or the one behind a dialog; workflows and proxies
            // leave it null.
            FileCabinetWrapper fileCabinet =
                resultList is FileCabinetWrapper ? (FileCabinetWrapper)resultList :
                resultList is DialogWrapper dialog ? dialog.FileCabinet : null;
            if (fileCabinet != null && fileCabinet.Rights.Count == 0)
            {
                await fileCabinet.UpdatePlatformPropertiesAsync(token);
            }

            // Search dialogs refresh their assigned dialog. File cabinets refresh their Intellix
            // dialog only when it has no fields yet. Proxies refresh themselves. Any other list,
            // such as a list dialog or a workflow, refreshes through Wrappable.
            if (resultList is DialogWrapper dialog1 && dialog1.DialogType == ExtendedDialogTypes.Search)
            {
                await dialog1.AssignedDialog.UpdatePlatformPropertiesAsync(token);
            }
            else if (resultList is FileCabinetWrapper)
            {
                // A null IntellixDialog makes the comparison false, so nothing is refreshed.
                if (fileCabinet.IntellixDialog?.DialogFields.Count == 0)
                {
                    await fileCabinet.IntellixDialog.UpdatePlatformPropertiesAsync(token);
                }
            }
            else if (resultList is FileCabinetQueryProxy fileCabinetQueryProxy)
            {
                await fileCabinetQueryProxy.UpdatePlatformPropertiesAsync(token);
            }
            else
            {
                await (resultList as Wrappable).UpdatePlatformPropertiesAsync(token);
            }

            if (resultList is DialogWrapper)
            {
                await (resultList as DialogWrapper).QueryForDocumentsAsync(token);
            }
            else if (resultList is WorkflowWrapper workflow)
            {
                // Workflows are not queried here; only the rights of their file cabinets are
                // loaded. For these two ids each task's request cabinet is checked; any other
                // workflow has only its own cabinet checked.
                if (workflow.Id == "SimpleTasks_Id" || workflow.Id == "WorkflowRequests_Id")
                {
                    foreach (WorkflowTaskWrapper workflowTask in workflow.Tasks)
                    {
                        if (workflowTask.RequestTask.FileCabinet?.Rights.Count == 0)
                        {
                            await workflowTask.RequestTask.FileCabinet.UpdatePlatformPropertiesAsync(token);
                        }
                    }
                }
                else if (workflow.FileCabinet?.Rights.Count == 0)
                {
                    await workflow.FileCabinet.UpdatePlatformPropertiesAsync(token);
                }
            }
            else if (resultList is FileCabinetWrapper)
            {
                await fileCabinet.QueryForDocumentsAsync(token);
            }
            else if (resultList is FileCabinetQueryProxy)
            {
                await (resultList as FileCabinetQueryProxy).QueryForDocumentsAsync(token);
            }

            // An upload passed in the intent starts once, because the extra is removed after
            // reading. It uses fileCabinet from above, so it applies to file cabinet and dialog
            // lists.
            if (Intent.HasExtra("Upload"))
            {
                IList<string> documentUris = Intent.GetStringArrayListExtra("Upload");
                Intent.RemoveExtra("Upload");

                Intent intent = new Intent(this, typeof(UploadService));
                intent.PutExtra("FileCabinet_Id", fileCabinet.Id);

                intent.PutStringArrayListExtra("Upload", documentUris);

                bool fromPaperScan = Intent.GetBooleanExtra("com.docuware.android.paperscan", false);
                Log.Debug("ResultListActivity", "upload from paperscan = " + fromPaperScan);
                // Paper-scan uploads also forward their documentIds extra to the service.
                if (fromPaperScan)
                {
                    intent.PutExtra("com.docuware.android.paperscan", fromPaperScan);
                    intent.PutIntegerArrayListExtra("documentIds", Intent.GetIntegerArrayListExtra("documentIds"));
                }

                ISharedPreferences preferences = PreferenceManager.GetDefaultSharedPreferences(this);
                bool showUploadDialog = preferences.GetBoolean("Upload_Dialog", true);
                // The confirmation dialog appears unless it was turned off through its checkbox;
                // see OnCheckboxClicked.
                if (showUploadDialog)
                {
                    ShowUploadDialog();
                }

                // The receiver is registered before the service starts, so it is already listening
                // when progress broadcasts begin.
                RegisterReceiver(receiver, new IntentFilter("Upload"));
                // From Android O on, a service started this way must run as a foreground service,
                // hence StartForegroundService.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    StartForegroundService(intent);
                }
                else
                {
                    StartService(intent);
                }
                serviceConnection.FileCabinetId = fileCabinet.Id;
                // Bind.None does not create the service; the connection attaches to the one just
                // started, for this cabinet.
                BindService(intent, serviceConnection, Bind.None);
            }
		}

        /// <summary>
        /// Non-cancelable choice shown after an upload starts. Go back finishes the activity and
        /// removes its task. Stay restarts this activity with ClearTop and NewTask, carrying only
        /// the file cabinet title and id, so the new instance does not start the upload again.
        /// </summary>
        private void ShowUploadDialog()
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(this, Resource.Style.Theme_AppCompat_Light_Dialog_Alert);
            builder.SetTitle(StringResources.upload_dialog_title);
            builder.SetMessage(StringResources.upload_dialog_message);
            builder.SetView(Resource.Layout.done_verify_dialog_checkbox);
            builder.SetNegativeButton(StringResources.go_back_button, delegate
            {
                FinishAndRemoveTask();
            });
            builder.SetPositiveButton(StringResources.stay_button, delegate
            {
                Intent intent = new Intent(this, typeof(ResultListActivity));
                intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.NewTask);
                if (Intent.HasExtra("FileCabinet"))
                {
                    intent.PutExtra("FileCabinet", Intent.GetStringExtra("FileCabinet"));
                }
                if (Intent.HasExtra("FileCabinet_Id"))
                {
                    intent.PutExtra("FileCabinet_Id", Intent.GetStringExtra("FileCabinet_Id"));
                }
                StartActivity(intent);
                FinishAndRemoveTask();
            });
            AlertDialog uploadDialog = builder.Create();
            // The buttons exist only once the dialog is shown, so their color is set in ShowEvent.
            uploadDialog.ShowEvent += delegate
            {
                var negativeButton = uploadDialog.GetButton((int)DialogButtonType.Negative);
                negativeButton.SetTextColor(new Android.Graphics.Color(ContextCompat.GetColor(this, Resource.Color.dwRedColor)));
                var positiveButton = uploadDialog.GetButton((int)DialogButtonType.Positive);
                positiveButton.SetTextColor(new Android.Graphics.Color(ContextCompat.GetColor(this, Resource.Color.dwRedColor)));
            };
            uploadDialog.SetCancelable(false);
            uploadDialog.Show();
        }

        /// <summary>
        /// Exported to Java under this name so a layout onClick attribute can call it. A checked
        /// box stores Upload_Dialog as false, which hides the upload dialog on later uploads.
        /// </summary>
        [Java.Interop.Export("OnCheckboxClicked")]
        public void OnCheckboxClicked(View view)
        {
            CheckBox checkBox = view as CheckBox;
            if (checkBox != null)
            {
                ISharedPreferences sharedPrefs = PreferenceManager.GetDefaultSharedPreferences(this);
                ISharedPreferencesEditor editor = sharedPrefs.Edit();
                editor.PutBoolean("Upload_Dialog", !checkBox.Checked);
                editor.Apply();
            }
        }

        /// <summary>
        /// Reapplies the sort order saved by OnSortListClick; an empty saved list passes a null
        /// field and direction 0. CancellationToken.None keeps OnStop from cancelling it. When
        /// done, it clears prevSortOrder and updates the popup selection if the popup was built.
        /// </summary>
        private void RestoreSortOrder()
        {
            if (prevSortOrder != null)
            {
                string prevSortField = prevSortOrder.Count > 0 ? prevSortOrder[0].Item1 : null;
                int prevSortDirection = prevSortOrder.Count > 0 ? prevSortOrder[0].Item2 : 0;
                resultList.UpdateSortDirectionForFieldAsync(
                    prevSortField, (SortDirection)prevSortDirection, CancellationToken.None)
                    .GetAwaiter().OnCompleted(delegate
                {
                    prevSortOrder = null;
                    if (sortListAdapter != null)
                    {
                        sortListAdapter.SelectedSortField = prevSortField;
                        sortListAdapter.SelectedSortDirection = prevSortDirection;
                        sortListAdapter.NotifyDataSetChanged();
                    }
                });
            }
        }

        /// <summary>
        /// Keeps the sort item for UpdateMenuItemSort, which returns early until this has run.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
		{
            MenuInflater.Inflate(Resource.Menu.resultlist_activity_menu, menu);

            menuItemSort = menu.FindItem(Resource.Id.menuitemSort);
            UpdateMenuItemSort();

            menuItemView = menu.FindItem(Resource.Id.menuitemView);
            // The view icon offers the other presentation: type 0 gets the grid icon, any other
            // type the list icon. It is skipped after an error because resultList may be unusable.
            if (!showingError)
            {
                menuItemView.SetIcon(resultList.PresentationType == 0 ?
                    Resource.Drawable.ic_view_grid_white_24dp : Resource.Drawable.ic_view_list_white_24dp);
            }
            return true;
        }

        /// <summary>
        /// Before the menu exists, this does nothing. The item is enabled only when logged in with
        /// sort fields; otherwise it is dimmed to alpha 130 out of 255.
        /// </summary>
        private void UpdateMenuItemSort()
        {
            if (menuItemSort == null)
            {
                return;
            }
            if (Connector.Instance.IsLoggedIn && sortItems != null && sortItems.Count > 0)
            {
                menuItemSort.SetEnabled(true);
                menuItemSort.Icon.Alpha = 255;
            }
            else
            {
                menuItemSort.SetEnabled(false);
                menuItemSort.Icon.Alpha = 130;
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
		{
            base.OnOptionsItemSelected(item);
            DebugInfoBackend.UILogger logger = DebugInfoBackend.UILogger.Instance;
            logger.LogUIEvent(DateTime.Now, logger.GetMappingTable().getByUIEvent("ResultListActivity.OnOptionsItemSelected"));

            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    logger.LogUIEvent(DateTime.Now, logger.GetMappingTable().getByUIEvent("ResultListActivity.HomeButtonPressed"));
                    Finish();
                    return true;
			    case Resource.Id.menuitemSort:
                    // Sort and view changes are ignored during a load, a refresh, or while a
                    // document is opening, so they cannot overlap a query.
                    if (!IsIndicatingProgress && !refresher.Refreshing && !locked)
                    {
                        ShowPopupSort();
                    }
                    return true;
                case Resource.Id.menuitemView:
                    if (!IsIndicatingProgress && !refresher.Refreshing && !locked)
                    {
                        // The adapter switches first and the icon follows it. The new type is then
                        // saved through resultList; a failure is only reported, and the display
                        // stays switched.
                        adapter.SwitchPresentationType();
                        menuItemView.SetIcon((int)adapter.PresentationType == 0 ? 
                            Resource.Drawable.ic_view_grid_white_24dp : Resource.Drawable.ic_view_list_white_24dp);
                        TaskAwaiter awaiter = resultList.UpdatePresentationTypeAsync(adapter.PresentationType).GetAwaiter();
                        awaiter.OnCompleted(delegate
                        {
                            try
                            {
                                awaiter.GetResult();
                            }
                            catch (Exception exception)
                            {
                                ExceptionHandler.Handle(exception);
                            }
                        });
                    }
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Shows the sort popup below the toolbar, building it on the first call. Width is the
        /// longer of the longest sort label and the reset label, measured at 14sp and doubled,
        /// bounded to 80–248dp, plus three 16dp insets. At density 2, a 100 px label gives 200,
        /// within 160–496, so the width is 200 + 96 = 296 px. First throws on empty sortItems; the
        /// sort item is disabled then.
        /// </summary>
        private void ShowPopupSort()
        {
            // After a touch dismissed the popup, one call is swallowed, so the tap on the sort
            // item does not reopen it.
            if (popupClosed)
            {
                popupClosed = false;
                return;
            }
            if (popupSort == null)
            {
                const int minWidth = 80;
                const int maxWidth = 248;
                const int additionalSpace = 16;

                int width = (int)Util.Util.PxFromDp(this, minWidth);
                int maxPopupWidth = (int)Util.Util.PxFromDp(this, maxWidth);
                int offset = (int)Util.Util.PxFromDp(this, additionalSpace);

                TextView textView = new TextView(this);
                textView.SetTextSize(Android.Util.ComplexUnitType.Sp, 14F);
                string sortText = sortItems
                    .OrderByDescending(s => s.Item2.Length)
                    .First().Item2;
                if (StringResources.reset_sorting.Length > sortText.Length)
                {
                    sortText = StringResources.reset_sorting;
                }
                int textWidth = (int)textView.Paint.MeasureText(sortText, 0, sortText.Length) * 2;

                if (textWidth > width)
                {
                    width = textWidth > maxPopupWidth ? maxPopupWidth : textWidth;
                }
                width += offset * 3;
                textView = null;

                popupSort = new PopupWindow
                {
                    Touchable = true,
                    Focusable = false,
                    OutsideTouchable = false,
                    Width = width
                };

                // Each row is 48dp high; more than six rows scroll inside a six-row window.
                if (sortItems.Count < 6)
                {
                    popupSort.Height = (int)Util.Util.PxFromDp(this, 48) * sortItems.Count;
                }
                else
                {
                    popupSort.Height = (int)Util.Util.PxFromDp(this, 48) * 6;
                }

                TypedArray styledAttributes = Theme.ObtainStyledAttributes(new int[] { Android.Resource.Attribute.ActionBarSize });
                int actionBarHeight = (int)styledAttributes.GetDimension(0, 0);
                styledAttributes.Recycle();

                int[] location = new int[2];
                toolbar.GetLocationOnScreen(location);
                // The popup's top sits one action bar height below the toolbar's top on screen.
                popupSortPosY = location[1] + actionBarHeight;
                // Right-aligned to the screen; in portrait it keeps an extra action bar height of
                // margin from the right edge.
                if (Resources.Configuration.Orientation == Android.Content.Res.Orientation.Portrait)
                {
                    popupSortPosX = (int)Util.Util.GetScreenWidth(this) - popupSort.Width - actionBarHeight;
                }
                else
                {
                    popupSortPosX = (int)Util.Util.GetScreenWidth(this) - popupSort.Width;
                }
                LayoutInflater layoutInflater = (LayoutInflater)GetSystemService(LayoutInflaterService);
                View popupView = layoutInflater.Inflate(Resource.Layout.layout_popup_sort, null);

                sortListAdapter = new SortListAdapter(sortItems);
                // The list's current first sort field and direction are preselected when it has a
                // sort order.
                if (resultList.ResultListSortOrder != null && resultList.ResultListSortOrder.Count > 0)
                {
                    sortListAdapter.SelectedSortField = resultList.ResultListSortOrder[0].Field;
                    sortListAdapter.SelectedSortDirection = resultList.ResultListSortOrder[0].SortDirection;
                }
                sortListAdapter.ItemClick += OnSortListClick;
                RecyclerView rvSortList = popupView.FindViewById<RecyclerView>(Resource.Id.rvSortList);
                rvSortList.LayoutParameters.Width = popupSort.Width;
                rvSortList.SetLayoutManager(new LinearLayoutManager(this));
                rvSortList.SetAdapter(sortListAdapter);
                rvSortList.ScrollbarFadingEnabled = true;

                popupSort.ContentView = popupView;
                popupSort.SetBackgroundDrawable(new Android.Graphics.Drawables.ColorDrawable(Android.Graphics.Color.Transparent));
                popupSort.AnimationStyle = Android.Resource.Style.AnimationDialog;
            }
            popupSort.ShowAtLocation(recyclerView, GravityFlags.NoGravity, popupSortPosX, popupSortPosY);
        }

        /// <summary>
        /// Applies a chosen sort field and direction, then reloads. A null field means reset, which
        /// is ignored when no sort, or only a reset, is in effect. The prior first sort entry is
        /// saved so Load can undo the change if the reload fails.
        /// </summary>
        private void OnSortListClick(object sender, SortEventArgs args)
        {
            DebugInfoBackend.UILogger logger = DebugInfoBackend.UILogger.Instance;
            logger.LogUIEvent(DateTime.Now, logger.GetMappingTable().getByUIEvent("ResultListActivity.OnSortListClick"));
            popupSort?.Dismiss();

            IList<SortOrderWrapper> sortOrder = resultList.ResultListSortOrder;
            if (args.Field == null)
            {
                if (sortOrder == null || sortOrder.Count == 0 ||
                    (sortOrder.Count == 1 && sortOrder[0].Field == null))
                {
                    return;
                }
            }
            sortResultsCts = new CancellationTokenSource();
            prevSortOrder = new List<Tuple<string, int>>();
            if (sortOrder != null && sortOrder.Count > 0)
            {
                prevSortOrder.Add(new Tuple<string, int>(sortOrder[0].Field, sortOrder[0].SortDirection));
            }

            TaskAwaiter awaiter = resultList.UpdateSortDirectionForFieldAsync(
                args.Field, args.Direction, sortResultsCts.Token).GetAwaiter();
            awaiter.OnCompleted(delegate
            {
                try
                {
                    awaiter.GetResult();

                    // After the update, the popup mirrors resultList's own first sort entry, and
                    // load is set so Load queries the server.
                    sortListAdapter.SelectedSortField = resultList.ResultListSortOrder[0].Field;
                    sortListAdapter.SelectedSortDirection = resultList.ResultListSortOrder[0].SortDirection;
                    sortListAdapter.NotifyDataSetChanged();

                    load = true;
                    Load();
                }
                catch (Exception exception)
                {
                    ExceptionHandler.Handle(exception);
                }
            });
        }

        /// <summary>
        /// Going offline disables sorting, since UpdateMenuItemSort requires a login.
        /// </summary>
        protected override void OnOffline()
        {
            base.OnOffline();
            UpdateMenuItemSort();
        }

        /// <summary>
        /// Opens a result's document in ViewerActivity. It is ignored while loading, refreshing,
        /// connecting, or while a document is already opening. An invalid document reports
        /// NoRightToDisplayException, and an invalid list goes to NotifyErrorOccurred.
        /// </summary>
        public void DisplayDocument(DocumentWrapper documentWrapper, int index)
        {
            if (refresher.Refreshing || IsIndicatingProgress || isConnecting || locked)
            {
                return;
            }
            if (!(documentWrapper?.IsValid ?? false))
            {
                ExceptionHandler.Handle(new NoRightToDisplayException());
                return;
            }
            if (!resultList.IsValid)
            {
                NotifyErrorOccurred();
                return;
            }
            // Blocks further taps until the viewer returns and OnResume resets it.
            locked = true;

            DebugInfoBackend.UILogger logger = DebugInfoBackend.UILogger.Instance;
            logger.LogUIEvent(DateTime.Now, logger.GetMappingTable().getByUIEvent("ResultListActivity.OnResultItemClick"));

            Connector connector = Connector.Instance;
            // Offline, a document opens only if its first section has cached pages.
            if (!connector.IsLoggedIn)
            {
                if (documentWrapper.Sections.Count == 0 || documentWrapper.Sections[0].Pages.Count == 0)
                {
                    // locked is undone here because no viewer opens, so OnResume would not reset
                    // it.
                    locked = false;
                    return;
                }
            }

            Intent intent = new Intent(this, typeof(ViewerActivity));
            intent.PutExtra("Document_Index", index);
            intent.PutExtra("Document_Title", documentWrapper.Title);
            // Passes the entity id under its kind's key, the same key this activity was started
            // with.
            intent.PutExtra(EntityIdKey(), entityId);
            // For proxies, the viewer gets the integration flag plus the values the proxy was
            // built from: document id, search dialog, query text and culture flag.
            if (resultList is FileCabinetQueryProxy fileCabinetQueryProxy)
            {
                intent.PutExtra("IntegrationViewerKey", true);
                if (fileCabinetQueryProxy.DocumentId.HasValue)
                {
                    intent.PutExtra("Document_Id", fileCabinetQueryProxy.DocumentId.ToString());
                }
                if (fileCabinetQueryProxy.SearchDialog != null)
                {
                    intent.PutExtra("IntegrationSearchDialogGuid", fileCabinetQueryProxy.SearchDialog.Id);
                }
                intent.PutExtra("IntegrationQuery", fileCabinetQueryProxy.Query);
                intent.PutExtra("IntegrationQueryInInvariantCulture", fileCabinetQueryProxy.QueryInvariantCulture);
            }
            else
            {
                intent.PutExtra("Activity_Origin", ActivityOrigin());
            }
            // Request code 0; the viewer's answer arrives in OnActivityResult.
            StartActivityForResult(intent, 0);
        }

        /// <summary>
        /// Label passed to the viewer as Activity_Origin. Dialogs are told apart by comparing their
        /// Type with SearchDialogType.
        /// </summary>
        private string ActivityOrigin()
        {
            if (!entityType.HasValue)
            {
                return null;
            }
            switch (entityType.Value)
            {
                case EntityType.Dialog:
                    {
                        if ((resultList as DialogWrapper).Type == SearchDialogType)
                        {
                            return "Searches results";
                        }
                        else
                        {
                            return "Lists results";
                        }
                    }
                case EntityType.Workflow:
                    return "MyTasks results";
                case EntityType.FileCabinet:
                    return "DocumentTrays results";
                default:
                    return null;
            }
        }

        /// <summary>
        /// The popup is neither focusable nor outside-touchable, so touches still reach the
        /// activity. A touch down while it shows dismisses it and sets popupClosed; any other touch
        /// down clears the flag. A tap on the sort item while the popup is open therefore only
        /// closes it.
        /// </summary>
        public override bool DispatchTouchEvent(MotionEvent ev)
        {
            if (ev.Action == MotionEventActions.Down)
            {
                if (popupSort != null && popupSort.IsShowing)
                {
                    popupClosed = true;
                    popupSort.Dismiss();
                }
                else
                {
                    popupClosed = false;
                }
            }
            return base.DispatchTouchEvent(ev);
        }

        /// <summary>
        /// Cancels any pending query, sort or post-upload refresh and the adapter's Intellix work,
        /// and drops the workflow subscription made in OnResume.
        /// </summary>
        protected override void OnStop()
        {
            DebugInfoBackend.UILogger logger = DebugInfoBackend.UILogger.Instance;
            logger.LogUIEvent(DateTime.Now, logger.GetMappingTable().getByUIEvent("ResultListActivity.OnStop"));
            if (resultList is WorkflowWrapper)
            {
                TimerTask.Instance.WorkflowUpdated -= OnWorkflowUpdated;
            }
            base.OnStop();
            loadResultsCts?.Cancel();
            sortResultsCts?.Cancel();
            uploadCompletedCts?.Cancel();
            adapter?.CancelIntellixInProgress();
        }

        /// <summary>
        /// load is saved as false, so a recreated activity shows cached results instead of
        /// querying. The popup state lets DisplayResults reopen the popup.
        /// </summary>
        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            outState.PutBoolean("popupSort", popupSort != null && popupSort.IsShowing);
            outState.PutBoolean("load", false);
        }

        /// <summary>
        /// Only when results are shown, it forces a server query.
        /// </summary>
        public override void SynchronizeUI()
        {
            if (adapter != null && adapter.ItemCount > 0)
            {
                locked = true;
                load = true;
                Load();
                locked = false;
            }
        }

        /// <summary>
        /// Handles TimerTask's WorkflowUpdated while subscribed; a workflow that is no longer valid
        /// closes the activity.
        /// </summary>
        private void OnWorkflowUpdated(object sender)
        {
            if (!resultList.IsValid)
            {
                Finish();
            }
        }


        /// <summary>
        /// Starts the async handler without blocking the caller. Failures that escape it go to
        /// ExceptionHandler once it completes.
        /// </summary>
        public void OnUploadProgress(string uploadId, UploadStatusEnum uploadStatus)
        {
            TaskAwaiter awaiter = OnUploadProgressAsync(uploadId, uploadStatus).GetAwaiter();
            awaiter.OnCompleted(delegate {
                try
                {
                    awaiter.GetResult();
                }
                catch (Exception exception)
                {
                    ExceptionHandler.Handle(exception);
                }
            });
        }

        /// <summary>
        /// Lets one holder at a time touch the list and its upload records: a running query
        /// (released in Load's finally), an upload status update (released in OnGlobalLayout), and
        /// ClearAllUploadsAsync (released at its end).
        /// </summary>
        private SemaphoreSlim uploadSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Acts for file cabinet lists only. Any status other than Progress deletes the upload
        /// record with this id in a write transaction, and Completed also re-queries the cabinet's
        /// documents. The adapter then gets the status, and the semaphore stays held until the next
        /// layout pass calls OnGlobalLayout.
        /// </summary>
        private async Task OnUploadProgressAsync(string uploadId, UploadStatusEnum uploadStatus)
        {
            // Read once, so the whole update works on the same list.
            Mobile4.PlatformWrappers.IResultList resultList = this.resultList;
            FileCabinetWrapper fileCabinetWrapper = resultList as FileCabinetWrapper;
            if (fileCabinetWrapper != null)
            {
                await uploadSemaphore.WaitAsync();
                try
                {
                    if (uploadStatus != UploadStatusEnum.Progress)
                    {
                        locked = true;
                        // Realm objects are bound to the thread that read them, so the cabinet
                        // crosses into PerformAsync as a ThreadSafeReference and is resolved in
                        // that realm.
                        var fileCabinetReference = ThreadSafeReference.Create(fileCabinetWrapper);
                        await DB.Instance.PerformAsync(realm =>
                        {
                            FileCabinetWrapper _fileCabinetWrapper = realm.ResolveReference(fileCabinetReference);
                            IList<DocumentWrapper> uploads = _fileCabinetWrapper.Uploads;
                            DocumentWrapper document = uploads.FirstOrDefault(u => u.UploadTaskID == uploadId);
                            if (document != null)
                            {
                                using (var trans = realm.BeginWrite())
                                {
                                    _fileCabinetWrapper.Uploads.Remove(document);
                                    document.Remove();
                                    trans.Commit();
                                }
                            }
                        });

                        if (uploadStatus == UploadStatusEnum.Completed)
                        {
                            uploadCompletedCts = new CancellationTokenSource();
                            await fileCabinetWrapper.QueryForDocumentsAsync(uploadCompletedCts.Token);
                            // Cleared once done, so OnStop only cancels a refresh that is still
                            // running.
                            uploadCompletedCts = null;
                        }
                    }
                    // The listener fires after the adapter update has been laid out, and releases
                    // the semaphore there.
                    recyclerView.ViewTreeObserver.AddOnGlobalLayoutListener(this);
                    adapter.OnProgressUpdate(uploadId, uploadStatus);
                }
                catch
                {
                    // On any failure, the semaphore and locked are released at once instead of
                    // waiting for a layout, and the error is not rethrown.
                    OnGlobalLayout();
                }
            }
        }

        /// <summary>
        /// Deletes every upload record of the cabinet in one write transaction, holding the
        /// semaphore and locked meanwhile.
        /// </summary>
        private async Task ClearAllUploadsAsync()
        {
            Mobile4.PlatformWrappers.IResultList resultList = this.resultList;
            FileCabinetWrapper fileCabinetWrapper = resultList as FileCabinetWrapper;
            if (fileCabinetWrapper != null)
            {
                await uploadSemaphore.WaitAsync();

                locked = true;
                var fileCabinetReference = ThreadSafeReference.Create(fileCabinetWrapper);
                await DB.Instance.PerformAsync(realm =>
                {
                    FileCabinetWrapper _fileCabinetWrapper = realm.ResolveReference(fileCabinetReference);

                    using (var trans = realm.BeginWrite())
                    {
                        // Copied before Clear, since the emptied list would leave nothing to
                        // iterate when removing the records themselves.
                        var documents = _fileCabinetWrapper.Uploads.ToList();
                        _fileCabinetWrapper.Uploads.Clear();

                        foreach (var document in documents)
                        {
                            document.Remove();
                        }

                        trans.Commit();
                    }
                });

                locked = false;
                uploadSemaphore.Release();
            }
        }

        /// <summary>
        /// Runs once per upload update. It removes itself right away, so a later layout does not
        /// release the semaphore a second time.
        /// </summary>
        public void OnGlobalLayout()
        {
            locked = false;
            recyclerView.ViewTreeObserver.RemoveOnGlobalLayoutListener(this);
            uploadSemaphore.Release();
        }

		/// <summary>
		/// When the viewer finishes Ok with a nonzero Error_404 code, this list closes too and
		/// passes the code on. A null data intent counts as 0.
		/// </summary>
		protected override void OnActivityResult(int requestCode, [Android.Runtime.GeneratedEnum] Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);
            if(resultCode == Result.Ok)
			{
                int error404 = data?.GetIntExtra("Error_404", 0)??0;
                if (error404 != 0)
                {
                    IntentResultToList(error404);
                }
			}
		}

        /// <summary>
        /// Hands the code to the activity that opened this list, then closes it.
        /// </summary>
        private void IntentResultToList(int error404)
        {
            Intent intent = new Intent();
            intent.PutExtra("Error_404", error404);
            SetResult(Result.Ok, intent);
            Finish();
        }

        /// <summary>
        /// Reacts to a removed platform object by its code. A missing query or cabinet closes the
        /// list with the code. For dialog lists, missing document-level objects or a missing dialog
        /// first delete the dialog from its organization in the database. An invalid search query
        /// drops the dialog from the connector cache and closes with Ok and no code.
        /// </summary>
        public override void OnPlatformObjectRemoved(int objectCode)
        {
            base.OnPlatformObjectRemoved(objectCode);
            if (objectCode == (int)ObjectGoneExceptionCode.Missing_FileCabinetQuery)
            {
                IntentResultToList(objectCode);
            }
            else if (objectCode == (int)ObjectGoneExceptionCode.Missing_FileCabinet)
            {
                IntentResultToList(objectCode);
            }
            else if (objectCode == (int)ObjectGoneExceptionCode.Missing_Document ||
                objectCode == (int)ObjectGoneExceptionCode.Missing_NoRightToDisplay ||
                objectCode == (int)ObjectGoneExceptionCode.Missing_Section ||
                objectCode == (int)ObjectGoneExceptionCode.Missing_Page ||
                objectCode == (int)ObjectGoneExceptionCode.Missing_IntellixDialog ||
                objectCode == (int)ObjectGoneExceptionCode.Missing_Dialog)
            {
                DialogWrapper dialog = resultList as DialogWrapper;
                if (dialog != null)
                {
                    var dialogReference = ThreadSafeReference.Create(dialog);
                    TaskAwaiter awaiter = DB.Instance.PerformAsync(realm =>
                    {
                        DialogWrapper _dialogWrapper = realm.ResolveReference(dialogReference);

                        using (var trans = realm.BeginWrite())
                        {
                            // First needs an organization whose Dialogs contain this dialog; the
                            // lookup and the removal run in one transaction.
                            OrganizationWrapper organization = realm.All<OrganizationWrapper>().ToList()
                                .First(o => o.Dialogs != null && o.Dialogs.Any(d => d.Equals(_dialogWrapper)));
                            organization.Dialogs.Remove(_dialogWrapper);
                            _dialogWrapper.Remove();

                            trans.Commit();
                        }
                    }).GetAwaiter();
                    awaiter.OnCompleted(delegate
                    {
                        try
                        {
                            awaiter.GetResult();
                            // The code is passed on only after the deletion finished without
                            // error.
                            IntentResultToList(objectCode);
                        }
                        catch (Exception exception)
                        {
                            ExceptionHandler.Handle(exception);
                        }
                    });
                }
            }
            else if (objectCode == (int)ObjectGoneExceptionCode.Missing_InvalidSearchQuery)
            {
                Connector.Instance.ClearFromCache(DialogWrapper.Dialog_Platform_ClassName,
                    (resultList as Wrappable).Id);
                SetResult(Result.Ok);
                Finish();
            }
        }
    }
}
