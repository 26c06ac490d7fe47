/*
 * Shows one document at a time as a swipeable set of sections and lets the user step through a
 * list of documents taken from a cached search dialog, a workflow task list, a file cabinet tray
 * or an integration query. Realm-backed wrappers supply the data, and server refreshes run as
 * awaiters whose continuations update the UI. Each refresh has its own CancellationTokenSource,
 * and OnStop cancels them all. Picking a stamp or decision enters a placement mode: an SVG is
 * loaded and rendered into a bitmap that the page adapters draw, the user can tap to move it, and
 * applying it ends the mode through CloseStampMode. Saved instance state carries the position and
 * the stamp placement across recreation, and OnPlatformObjectRemoved deletes vanished server
 * objects locally before finishing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;

using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using AndroidX.ViewPager.Widget;

using Java.IO;

using Newtonsoft.Json;

using NGraphics;

using DocuWare.Platform.ServerClient;
using DocuWare.Services.Http.Client;

using Realms;

using Mobile4.Connect;
using Mobile4.ErrorHandling;
using Mobile4.PlatformWrappers;
using Mobile4.Upload;

using DebugInfoBackend;
using Mobile4.Droid.DialogFields;
using Mobile4.Droid.Localization;
using Mobile4.Droid.Util;

using Point = Android.Graphics.Point;

namespace Mobile4.Droid.Viewer
{
    /// <summary>
    /// Acts as the IStampReceiver that page views query for the stamp bitmap and position and
    /// report taps to. It is also the IProgress sink that receives byte counts while a document is
    /// downloaded for sharing.
    /// </summary>
    [Activity(Label = "ViewerActivity", Theme = "@style/Mobile4Theme.Viewer")]
    public class ViewerActivity : BaseActivity, IStampReceiver, IProgress<FileProgress>
    {
        // TASKS

        CancellationTokenSource updateDocumentCts;
        /// <summary>
        /// Cancels the page-chunk fetch of the selected section. It is replaced each time a section
        /// without cached pages is selected, so only the latest selection's fetch stays live.
        /// </summary>
        CancellationTokenSource updateSectionsCts;
        /// <summary>
        /// Cancels a pending fetch of the next block of list entries. A new fetch cancels the
        /// previous one, and the field stays non-null after a fetch that ends with an end-of-list
        /// response.
        /// </summary>
        CancellationTokenSource nextDocumentChunkCts;
        /// <summary>
        /// Also acts as an in-flight marker. SynchronizeUI starts no second stamps-and-rights
        /// refresh while this is non-null, and the continuation clears it before reading the
        /// result, so a failed refresh can be retried.
        /// </summary>
        CancellationTokenSource loadStampsCts;
        /// <summary>
        /// Marks a running decisions refresh for the current workflow task. The continuation sets
        /// it back to null.
        /// </summary>
        CancellationTokenSource loadDecisionsCts;

        /// <summary>
        /// The token that stamp or decision loading and applying run under. It is created when a
        /// stamp or decision is selected, and again in OnResume after recreation so that apply
        /// calls have a token. ClearStamp drops it without cancelling it.
        /// </summary>
        CancellationTokenSource stampCts;
        /// <summary>
        /// Records whether the user repositioned the stamp by tapping. It is reported with the
        /// stamp and decision analytics events and reset before each new stamp or decision load.
        /// </summary>
        bool stampManuallyMoved;

        /// <summary>
        /// The document being shown. Load reassigns it from whichever source the intent selected,
        /// each time the activity opens or the user steps to another document.
        /// </summary>
        DocumentWrapper document;
        FileCabinetWrapper fileCabinet;
        FileCabinetQueryProxy queryProxy;
        DialogWrapper dialog;
        WorkflowWrapper workflow;
        WorkflowTaskWrapper workflowTask;
        StampWrapper stamp;
        DecisionWrapper decision;
        DocumentDialogProxy documentDialogProxy;
        /// <summary>
        /// Stays null except for the file cabinet source. It is refreshed after a child activity
        /// reports code 1006, and SynchronizeUI uses it to enable the store entry of the bottom
        /// sheet.
        /// </summary>
        List<DialogWrapper> storeDialogs;

        /// <summary>
        /// At most one of these three ids is set. Init checks the dialog extra first, then the
        /// workflow extra, then the file cabinet extra.
        /// </summary>
        string dialogId;
        string workflowId;
        string fileCabinetId;

        // LAYOUT

        static readonly string FragmentTag = "ViewerDialogFragment";

        /// <summary>
        /// The pager position, and the index into document.Sections. OnPageSelected keeps it in
        /// step with the pager.
        /// </summary>
        int currentSection;
        /// <summary>
        /// Index into the source's cached list of documents. It can run one past the cached items
        /// while the next block is being fetched.
        /// </summary>
        int currentDocument;
        /// <summary>
        /// The total shown after the slash in the document counter. Where a source reports a total,
        /// that total is used instead of the number of items cached so far.
        /// </summary>
        int documentsCount;
        /// <summary>
        /// The last block index requested by LoadOrFetchNextChunk. The -1 start value matches no
        /// real block, so the first overflow always triggers a fetch.
        /// </summary>
        int requestedBlockIndex = -1;

        ViewPager pager;
        ViewerPagerAdapter pagerAdapter;
        FastScrollerView fastScrollerView;

        View documentsLayout;
        ImageButton prevDocumentButton;
        ImageButton nextDocumentButton;
        TextView documentsCounter;

        View sectionsLayout;
        ImageButton prevSectionButton;
        ImageButton nextSectionButton;
        TextView sectionsCounter;

        View pageCounterLayout;
        TextView pageCounter;

        /// <summary>
        /// Shown in place of page images when the document is a database record without sections.
        /// </summary>
        View dataRecordLayout;
        TextView dataRecordText;

        /// <summary>
        /// Restores state before SetContentView and Init. Init reads activityRecreated to decide
        /// whether to take the document index from the intent, and Load needs currentDocument
        /// already restored.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            if (savedInstanceState != null)
            {
                currentSection = savedInstanceState.GetInt("section", 0);
                currentDocument = savedInstanceState.GetInt("document", 0);

                // These keys are written only while a stamp or a decision was displayed, so their
                // presence means there is a placement to restore.
                if (savedInstanceState.ContainsKey("stampIdToDisplay") || savedInstanceState.ContainsKey("decisionIdToDisplay"))
                {
                    sectionWithStamp = savedInstanceState.GetInt("sectionWithStamp");
                    pageWithStamp = savedInstanceState.GetInt("pageWithStamp");

                    if (savedInstanceState.ContainsKey("stampIdToDisplay"))
                    {
                        stampIdToDisplay = savedInstanceState.GetString("stampIdToDisplay");
                    }
                    else
                    {
                        decisionIdToDisplay = savedInstanceState.GetString("decisionIdToDisplay");
                    }

                    // False for a decision that draws no stamp. In that case only the ids, section
                    // and page are restored, and the bitmap and position stay null.
                    bool hasStamp = savedInstanceState.GetBoolean("hasStamp", false);

                    passwordDialogShown = savedInstanceState.GetBoolean("passwordDialogShown", false);

                    if (hasStamp)
                    {
                        double stampDWPointX = savedInstanceState.GetDouble("stampDWPointX");
                        double stampDWPointY = savedInstanceState.GetDouble("stampDWPointY");

                        int stampPagePositionLandscapeX = savedInstanceState.GetInt("stampPagePositionLandscapeX");
                        int stampPagePositionLandscapeY = savedInstanceState.GetInt("stampPagePositionLandscapeY");

                        int stampPagePositionPortraitX = savedInstanceState.GetInt("stampPagePositionPortraitX");
                        int stampPagePositionPortraitY = savedInstanceState.GetInt("stampPagePositionPortraitY");

                        stampDWPoint = new DWPoint() { X = stampDWPointX, Y = stampDWPointY };

                        stampPagePositionLandscape = new Point(stampPagePositionLandscapeX, stampPagePositionLandscapeY);
                        stampPagePositionPortrait = new Point(stampPagePositionPortraitX, stampPagePositionPortraitY);

                        // The PNG bytes written by OnSaveInstanceState decode to a bitmap at the
                        // size it had in the previous orientation.
                        var stampBitmapByteArray = savedInstanceState.GetByteArray("stampBitmap");
                        stampBitmap = BitmapFactory.DecodeByteArray(stampBitmapByteArray, 0, stampBitmapByteArray.Length);

                        bitmapScale = savedInstanceState.GetFloat("bitmapScale");

                        // bitmapScale was recorded by SetStampPagePosition. The bitmap is
                        // multiplied by it when the new orientation is landscape and divided by it
                        // for portrait. For example, with a scale of 1.5 a 200-pixel-wide bitmap
                        // becomes 300 wide in landscape, or 133 in portrait (200 / 1.5 truncated).
                        if (Resources.Configuration.Orientation == Android.Content.Res.Orientation.Landscape)
                        {
                            stampPagePosition = stampPagePositionLandscape;
                            stampBitmap = Bitmap.CreateScaledBitmap(stampBitmap, (int)(stampBitmap.Width * bitmapScale), (int)(stampBitmap.Height * bitmapScale), false);
                        }
                        else
                        {
                            stampPagePosition = stampPagePositionPortrait;
                            stampBitmap = Bitmap.CreateScaledBitmap(stampBitmap, (int)(stampBitmap.Width / bitmapScale), (int)(stampBitmap.Height / bitmapScale), false);
                        }
                    }
                }

                // Makes ShowDocument reuse cached content instead of refreshing from the server,
                // and sends OnResume down its restore path. OnResume clears it again at the end.
                activityRecreated = true;
            }

            SetContentView(Resource.Layout.Viewer);

            // Deletes files left in the share folder by an earlier share.
            ClearSharedFiles();

            Init();

            base.OnCreate(savedInstanceState);
        }

        protected override void Init()
        {
            base.Init();

            // The title comes from the intent at first. ShowDocument later replaces it with the
            // loaded document's title.
            SetupToolbar(Intent.GetStringExtra("Document_Title"), Resource.Drawable.Close_Black, true);

            var rootLayout = FindViewById<ViewGroup>(Resource.Id.root_view);

            // Turns off the appearing animation, so that views switched to Visible, such as the
            // counters, show up at once.
            rootLayout.LayoutTransition.DisableTransitionType(Android.Animation.LayoutTransitionType.Appearing);

            AddProgressIndicator(rootLayout, false);

            documentsLayout = FindViewById<View>(Resource.Id.indexing_layout);
            prevDocumentButton = FindViewById<ImageButton>(Resource.Id.prev_document_button);
            nextDocumentButton = FindViewById<ImageButton>(Resource.Id.next_document_button);
            documentsCounter = FindViewById<TextView>(Resource.Id.documents_counter);

            prevDocumentButton.Click += OnPrevDocumentClick;
            nextDocumentButton.Click += OnNextDocumentClick;

            // All four bars start hidden. UpdateDocumentsLayout and UpdateSectionsLayout make the
            // counters visible once a section is selected.
            documentsLayout.Visibility = ViewStates.Gone;

            sectionsLayout = FindViewById<View>(Resource.Id.sections_layout);
            prevSectionButton = FindViewById<ImageButton>(Resource.Id.prev_section_button);
            nextSectionButton = FindViewById<ImageButton>(Resource.Id.next_section_button);
            sectionsCounter = FindViewById<TextView>(Resource.Id.sections_counter);

            prevSectionButton.Click += OnPrevSectionClick;
            nextSectionButton.Click += OnNextSectionClick;

            sectionsLayout.Visibility = ViewStates.Gone;

            pageCounterLayout = FindViewById<View>(Resource.Id.page_counter_layout);
            pageCounter = FindViewById<TextView>(Resource.Id.page_counter);

            pageCounterLayout.Visibility = ViewStates.Gone;

            dataRecordLayout = FindViewById<View>(Resource.Id.data_record_layout);
            dataRecordText = FindViewById<TextView>(Resource.Id.data_record_text);

            dataRecordText.Text = StringResources.data_record_placeholder;

            dataRecordLayout.Visibility = ViewStates.Gone;

            // Only the first matching extra is kept. This decides which of Load's branches runs,
            // unless an integration key is present, which takes priority in Load.
            if (Intent.HasExtra("Dialog_Id"))
            {
                dialogId = Intent.GetStringExtra("Dialog_Id");
            }
            else if (Intent.HasExtra("Workflow_Id"))
            {
                workflowId = Intent.GetStringExtra("Workflow_Id");
            }
            else if (Intent.HasExtra("FileCabinet_Id"))
            {
                fileCabinetId = Intent.GetStringExtra("FileCabinet_Id");
            }

            // After recreation currentDocument came from the saved bundle, so the intent's index
            // is used only on first creation.
            if (!activityRecreated)
                currentDocument = Intent.GetIntExtra("Document_Index", -1);

            pager = FindViewById<ViewPager>(Resource.Id.pages_pager);
            fastScrollerView = FindViewById<FastScrollerView>(Resource.Id.fast_scroller_view);
            fastScrollerView.OnFastScrollEvent += OnFastScroll;
            fastScrollerView.Visibility = ViewStates.Gone;

            // The adapter must exist before Load, because Load ends in ShowDocument, which fills
            // the pager through UpdatePager.
            pagerAdapter = new ViewerPagerAdapter(this);

            pager.Adapter = pagerAdapter;
            pager.PageSelected += OnPageSelected;

            Load();

            // Sends the calling screen, read from the intent, with the viewer analytics event.
            var reportDictionary = new Dictionary<string, string> { { "From", Intent.GetStringExtra("Activity_Origin") } };

            AppCenterAnalytics.TrackEventReleaseOnly("Viewer", reportDictionary);
        }

        protected override void OnResume()
        {
            base.OnResume();

            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("ViewerActivity.OnResume"));  

            // Subscribes only for the workflow source and only while started. OnStop removes the
            // handler.
            if (workflowId != null)
                TimerTask.Instance.WorkflowUpdated += OnWorkflowUpdated;

            ViewerBottomSheetFragment bottomSheet = null;
            // Not recreated means the user came back from another activity, for example the fields
            // activity. A bottom sheet that is still open is refreshed rather than rebuilt.
            if (!activityRecreated)
            {
                // Remove stamps/decisions dialog if present when the activity is not recreated
                bottomSheet = (ViewerBottomSheetFragment)SupportFragmentManager.FindFragmentByTag(FragmentTag);
                if (bottomSheet != null)
                {
                    // When logged out, every server action in the sheet is disabled. Index data
                    // stays available only if locally cached dialog fields exist.
                    if (!Connector.Instance.IsLoggedIn)
                    {
                        bottomSheet.StampsEnabled = false;
                        bottomSheet.DecisionsEnabled = false;
                        bottomSheet.StoreEnabled = false;
                        bottomSheet.ShareEnabled = false;
                        if (documentDialogProxy == null || documentDialogProxy.Fields.Count == 0)
                            bottomSheet.IndexDataEnabled = false;
                    }
                    else if ((bottomSheet.PagerAdapter.DataToDisplay == BottomSheetData.Stamps) && (fileCabinet.Stamps.Count == 0))
                    {
                        bottomSheet.Dismiss();
                    }
                    else
                    {
                        bottomSheet.Reload();
                    }
                }
            }
            else
            {
                // If the activity is recreated, make sure the stamp or decision is loaded (refreshed)
                if (stampCts == null)
                {
                    if (stampIdToDisplay != null || decisionIdToDisplay != null)
                        stampCts = new CancellationTokenSource();
                }

                if (stampIdToDisplay != null && fileCabinet != null)
                {
                    stamp = fileCabinet.Stamps.FirstOrDefault(s => s.Id == stampIdToDisplay);
                }

                if (decisionIdToDisplay != null && workflowTask != null)
                {
                    decision = workflowTask.Decisions.FirstOrDefault(d => d.Id == decisionIdToDisplay);
                }

                // Reopens the password prompt that was visible when the activity was destroyed.
                if (passwordDialogShown)
                {
                    ShowPasswordDialog();
                }
            }

            // stampIdToDisplay set without recreation comes from OnActivityResult. If a stamp is
            // already being shown, stamp mode is left. Otherwise the sheet is closed and the
            // chosen stamp is loaded onto the visible page.
            if (!activityRecreated && stampIdToDisplay != null)
            {
                if (stamp != null)
                {
                    CloseStampMode();
                }
                else
                {
                    stampManuallyMoved = false;

                    bottomSheet?.Dismiss();

                    LoadSelectedStamp();
                }
            }

            // Does the same as the stamp case above, for a decision chosen through the fields
            // activity.
            if (!activityRecreated && decisionIdToDisplay != null)
            {
                if (decision != null)
                {
                    CloseStampMode();
                }
                else
                {
                    stampManuallyMoved = false;

                    bottomSheet?.Dismiss();

                    LoadSelectedDecision();
                }
            }

            // Set by OnActivityResult after index data was edited. The sheet is dismissed. On the
            // recreated path the local variable is still null, so the sheet is looked up here
            // first.
            if (indexDataUpdated)
            {
                indexDataUpdated = false;

                if (activityRecreated)
                    bottomSheet = (ViewerBottomSheetFragment)SupportFragmentManager.FindFragmentByTag(FragmentTag);

                bottomSheet?.Dismiss();
            }

            // Both flags are reset so that later resumes take the normal path and a new 401 error
            // has to set the flag again.
            activityRecreated = false;
            passwordErrorDialogShown = false;
        }

        /// <summary>
        /// Finds the Realm account that matches the current connection and reads its license. It
        /// then picks the document at currentDocument from the source chosen by the intent.
        /// Indexing a cached list beyond its items throws ArgumentOutOfRangeException, which
        /// escapes to LoadOrFetchNextChunk or LoadAfterChunkFetch. If no account matches, nothing
        /// is loaded at all.
        /// </summary>
        void Load()
        {
            var realmAccounts = RealmHelper.Instance.Realm.All<RealmAccount>().ToList();
            RealmAccount realmAccount = realmAccounts.FirstOrDefault(r => r.IsValid && r.IsEqualToAccount(Connector.Instance.CurrentAccount));

            if (realmAccount != null)
            {
                license = (DWProductTypes)realmAccount.Organization.BookedLicense;

                // Integration links carry either a file cabinet id or a dialog id, plus a query
                // that FileCabinetQueryProxy runs to produce the result list.
                if (Intent.HasExtra("IntegrationViewerKey"))
                {
                    if (Intent.HasExtra("FileCabinet_Id"))
                    {
                        fileCabinet = realmAccount.Organization.FileCabinets.ToList().FirstOrDefault(fc => fc.IsValid && fc.Id == Intent.GetStringExtra("FileCabinet_Id"));
                        if (fileCabinet?.IsValid == true)
                        {
                            queryProxy = new FileCabinetQueryProxy(fileCabinet, Intent.GetStringExtra("Document_Id"), Intent.GetStringExtra("IntegrationQuery"), Intent.GetBooleanExtra("IntegrationQueryInInvariantCulture", false));
                            location = "IntegrationLinkFileCabinetAndViewer";
                        }
                    }
                    else
                    {
                        DialogWrapper dialogWrapper = realmAccount.Organization.Dialogs.ToList().FirstOrDefault(d => d.IsValid && d.Id == Intent.GetStringExtra("Dialog_Id"));
                        if (dialogWrapper?.IsValid == true)
                        {
                            fileCabinet = dialogWrapper.FileCabinet;
                            location = "IntegrationLinkResultListAndViewer";


                            DialogWrapper searchDialog = null;
                            if (Intent.HasExtra("IntegrationSearchDialogGuid"))
                            {
                                // An optional search dialog, looked up by id, is passed to the
                                // proxy along with the result-list dialog.
                                searchDialog = realmAccount.Organization.Dialogs.FirstOrDefault(d => d.IsValid && d.Id == Intent.GetStringExtra("IntegrationSearchDialogGuid"));
                            }

                            queryProxy = new FileCabinetQueryProxy(dialogWrapper, searchDialog, Intent.GetStringExtra("Document_Id"), Intent.GetStringExtra("IntegrationQuery"), Intent.GetBooleanExtra("IntegrationQueryInInvariantCulture", false));
                        }
                    }

                    // The document is shown only when the query produced results, and the counter
                    // total becomes the result count.
                    if (queryProxy != null && queryProxy.ResultsCount > 0)
                    {
                        documentsCount = queryProxy.ResultsCount;
                        document = queryProxy.Results[currentDocument].Document;
                        ShowDocument();
                    }
                }
                else if (dialogId != null)
                {
                    dialog = realmAccount.Organization.Dialogs.FirstOrDefault(dg => dg.IsValid && dg.Id == dialogId);

                    if (dialog != null)
                    {
                        fileCabinet = dialog.FileCabinet;
                        // Prefers the server-reported total and falls back to the number of cached
                        // items when the total is 0. Example: a total of 230 with 50 items cached
                        // shows "/230", and Next stays enabled. Stepping to index 50 then throws,
                        // which starts a fetch of the next block.
                        documentsCount = dialog.CachedDocuments.Count > 0 ? dialog.CachedDocuments.Count : dialog.CachedDocuments.Items.Count;
                        document = dialog.CachedDocuments.Items[currentDocument];
                        // location is only a label sent with the analytics events for previous and
                        // next navigation.
                        location = (dialog.Type == (int)ExtendedDialogTypes.TaskList) ? "List" : "Search";

                        ShowDocument();
                    }
                }
                else if (workflowId != null)
                {
                    workflow = realmAccount.Organization.Workflows.FirstOrDefault(w => w.IsValid && w.Id == workflowId);

                    if (workflow != null)
                    {
                        // A workflow without its own cabinet takes the cabinet from the request
                        // task of the current entry.
                        if (workflow.FileCabinet != null)
                            fileCabinet = workflow.FileCabinet;
                        else
                            fileCabinet = workflow.Tasks[currentDocument].RequestTask.FileCabinet;

                        // Uses the same rule as for dialogs: the reported TasksCount if it is
                        // non-zero, otherwise the number of cached tasks.
                        documentsCount = workflow.TasksCount > 0 ? workflow.TasksCount : workflow.Tasks.Count;
                        workflowTask = workflow.Tasks[currentDocument];
                        document = workflowTask.Document;
                        location = (workflowTask.WorkflowTask != null) ? "Workflow" : "Request";

                        ShowDocument();
                    }
                }
                else if (fileCabinetId != null)
                {
                    fileCabinet = realmAccount.Organization.FileCabinets.FirstOrDefault(fc => fc.IsValid && fc.Id == fileCabinetId);
                    // Keeps only visible dialogs of type 2 for the store action of the bottom
                    // sheet.
                    storeDialogs = realmAccount.Organization.Dialogs.Where(dg => dg.Type == 2 && dg.IsVisible).ToList();

                    if (fileCabinet != null)
                    {
                        documentsCount = fileCabinet.CachedDocuments.Count > 0 ? fileCabinet.CachedDocuments.Count : fileCabinet.CachedDocuments.Items.Count;
                        document = fileCabinet.CachedDocuments.Items[currentDocument];
                        location = "DocumentTray";

                        ShowDocument();
                    }
                }

                // These run after every Load, including document navigation. Each one returns
                // early when its data is already cached or the user is offline.
                LoadStampsAndRights();
                LoadDecisions();
                LoadInfoDialog();
            }
        }

        /// <summary>
        /// Refreshes the cabinet's stamps and rights from the server only when either list is empty
        /// and the document is not a database record. When it finishes, the stamps entry of an open
        /// bottom sheet is re-evaluated.
        /// </summary>
        void LoadStampsAndRights()
        {
            if (Connector.Instance.IsLoggedIn && fileCabinet != null)
            {
                if (fileCabinet.Stamps.Count == 0 || fileCabinet.Rights.Count == 0)
                {
                    if (!document.IsDBRecord)
                    {
                        loadStampsCts = new CancellationTokenSource();
                        var fieldsAwaiter = fileCabinet.UpdatePlatformPropertiesAsync(loadStampsCts.Token).GetAwaiter();
                        fieldsAwaiter.OnCompleted(() =>
                        {
                            try
                            {
                                // Cleared before GetResult, so the marker is released even if the
                                // refresh threw.
                                loadStampsCts = null;

                                fieldsAwaiter.GetResult();

                                var bottomSheet = (ViewerBottomSheetFragment)SupportFragmentManager.FindFragmentByTag(FragmentTag);
                                if (bottomSheet != null)
                                {
                                    // Stamps are offered only if the cabinet is still valid, has
                                    // at least one stamp, the license is not BasicService, and the
                                    // stamps right is granted.
                                    bottomSheet.StampsEnabled = fileCabinet != null && fileCabinet.IsValid && fileCabinet.Stamps.Count > 0 && license != DWProductTypes.BasicService && fileCabinet.Rights.Contains((int)Right.StampsInFileCabinet);
                                }
                            }
                            catch (Exception e)
                            {
                                ExceptionHandler.Handle(e);
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Fetches the decisions of the current workflow task when none are cached. On success it
        /// turns on the decisions entry of an open sheet without checking the count; SynchronizeUI
        /// later applies the count check.
        /// </summary>
        void LoadDecisions()
        {
            if (Connector.Instance.IsLoggedIn && workflowTask != null)
            {
                if ((workflowTask.Decisions == null) || (workflowTask.Decisions.Count == 0))
                {
                    loadDecisionsCts = new CancellationTokenSource();
                    var decisionsAwaiter = workflowTask.UpdatePlatformPropertiesAsync(loadDecisionsCts.Token).GetAwaiter();
                    decisionsAwaiter.OnCompleted(() =>
                    {
                        try
                        {
                            loadDecisionsCts = null;

                            decisionsAwaiter.GetResult();

                            var bottomSheet = (ViewerBottomSheetFragment)SupportFragmentManager.FindFragmentByTag(FragmentTag);
                            if (bottomSheet != null)
                            {
                                bottomSheet.DecisionsEnabled = true;
                            }
                        }
                        catch (Exception e)
                        {
                            ExceptionHandler.Handle(e);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Builds the proxy behind the index data entry for dialog and workflow sources. Other
        /// sources get null. A MissingDialogException also yields null, which OnResume uses to
        /// disable index data while logged out.
        /// </summary>
        void LoadInfoDialog()
        {
            try
            {
                if (dialog != null)
                    documentDialogProxy = new DocumentDialogProxy(dialog, document);
                else if (workflow != null)
                    documentDialogProxy = new DocumentDialogProxy(workflow, workflowTask);
                else
                    documentDialogProxy = null;
            }
            catch (MissingDialogException)
            {
                documentDialogProxy = null;
            }
        }

        /// <summary>
        /// With the show right, a login and no recreation, it refreshes the document from the
        /// server first. Otherwise it shows the cached sections at once. A missing show right is
        /// reported only after the pager and counters have been updated.
        /// </summary>
        void ShowDocument()
        {
            if (document != null)
            {
                Title = document.Title;

                if (fileCabinet.Rights.Contains((int)Right.ShowDocument) && Connector.Instance.IsLoggedIn && !activityRecreated)
                {
                    LoadDocument();
                }
                else
                {
                    UpdatePager();

                    if (!fileCabinet.Rights.Contains((int)Right.ShowDocument))
                    {
                        ExceptionHandler.Handle(new NoRightToDisplayException());
                    }
                }
            }
        }

        /// <summary>
        /// Any earlier refresh is cancelled first, so only the newest document's result drives the
        /// pager. Database records skip the server call by awaiting an already completed task.
        /// </summary>
        void LoadDocument()
        {
            if (updateDocumentCts != null)
                updateDocumentCts.Cancel();

            if (Connector.Instance.IsLoggedIn)
            {
                IsIndicatingProgress = true;

                updateDocumentCts = new CancellationTokenSource();
                var token = updateDocumentCts.Token;
                var documentAwaiter = document.IsDBRecord ? Task.CompletedTask.GetAwaiter() : document.UpdatePlatformPropertiesAsync(token).GetAwaiter();
                documentAwaiter.OnCompleted(() =>
                {
                    try
                    {
                        documentAwaiter.GetResult();
                    }
                    catch (Exception e)
                    {
                        ExceptionHandler.Handle(e);
                        // Progress is turned off here only on failure. On success OnPageSelected,
                        // reached through UpdatePager, turns it off once pages are known.
                        IsIndicatingProgress = false;
                    }
                    finally
                    {
                        // Runs on success, failure or cancellation, so the pager always reflects
                        // the current document.
                        UpdatePager();
                    }
                });
            }
            else
            {
                UpdatePager();
            }
        }

        /// <summary>
        /// Rebuilds the pager pages for the current document and then calls OnPageSelected directly
        /// with currentSection. This runs the counter, progress and page-fetch logic even though
        /// the pager position may not have changed.
        /// </summary>
        void UpdatePager(bool resetScroll = false)
        {
            pagerAdapter.Update(pager, document, currentSection);
            OnPageSelected(pager, new ViewPager.PageSelectedEventArgs(currentSection));
        }

        /// <summary>
        /// Handles three cases: a database record shows the record layout; a document with no
        /// sections only updates the counters; a normal section has its pages shown, fetching the
        /// first chunk from the server if none are cached.
        /// </summary>
        void OnPageSelected(object sender, ViewPager.PageSelectedEventArgs args)
        {
            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("ViewerActivity.OnPageSelected")); 

            // currentSection follows the pager here, so every other method that reads it sees the
            // selected section.
            currentSection = args.Position;

            fastScrollerView.Visibility = ViewStates.Gone;

            if (document.IsDBRecord)
            {
                dataRecordLayout.Visibility = ViewStates.Visible;

                IsIndicatingProgress = false;

                UpdateDocumentsLayout();
                UpdateSectionsLayout();
            }
            else if (document.Sections.Count == 0)
            {
                IsIndicatingProgress = false;

                UpdateDocumentsLayout();
                UpdateSectionsLayout();
            }
            else
            {
                var section = document.Sections[currentSection];
                bool currentAllowStamps = section.AllowStamps;
                bool currentAllowSignatureStamps = section.AllowSignatureStamps;
                var currentSectionView = pagerAdapter.GetRecyclerView(currentSection);

                // The static bundle saved in OnDestroy restores the scroll state once, for the
                // first section shown after recreation, and is then dropped.
                if (bundleRecyclerViewState != null)
                {
                    IParcelable recyclerViewLayoutState = bundleRecyclerViewState.GetParcelable("recyclerViewLayoutState");
                    currentSectionView.GetLayoutManager().OnRestoreInstanceState(recyclerViewLayoutState);
                    bundleRecyclerViewState = null;
                }

                // In stamp mode the apply item is disabled when the section does not allow this
                // kind of stamp: ordinary stamps need AllowStamps and signature stamps need
                // AllowSignatureStamps. && binds tighter than ||, so each half is a complete test.
                // Decision mode leaves the item unchanged.
                if (stampIdToDisplay != null)
                {
                    if (menuItemApplyStamp != null)
                    {
                        if (!currentAllowStamps && stamp != null && !stamp.Signature || !currentAllowSignatureStamps && stamp != null && stamp.Signature)
                        {
                            menuItemApplyStamp.SetEnabled(false);
                        }
                        else
                        {
                            menuItemApplyStamp.SetEnabled(true);
                        }
                    }
                }

                // The view and adapter are captured before the async fetch, so its continuation
                // updates the section that was selected when the fetch started.
                var currentSectionAdapter = pagerAdapter.GetAdapter(currentSection);

                if (updateSectionsCts != null)
                    updateSectionsCts.Cancel();

                // Pages are fetched only when logged in and none are cached. Offline, an empty
                // section is shown as it is.
                if (Connector.Instance.IsLoggedIn && section.Pages.Count == 0)
                {
                    IsIndicatingProgress = true;

                    updateSectionsCts = new CancellationTokenSource();
                    var token = updateSectionsCts.Token;
                    var sectionAwaiter = section.FetchDocumentPageChunkAsync(token).GetAwaiter();
                    sectionAwaiter.OnCompleted(() =>
                    {
                        try
                        {
                            sectionAwaiter.GetResult();

                            IsIndicatingProgress = false;
                        }
                        catch (Exception e)
                        {
                            ExceptionHandler.Handle(e);
                            IsIndicatingProgress = false;
                        }
                        finally
                        {
                            // Runs even after a failed fetch, so the counters and the adapter are
                            // still refreshed.
                            UpdateSection(currentSectionView, currentSectionAdapter, section);
                        }
                    });
                }
                else
                {
                    IsIndicatingProgress = false;

                    UpdateSection(currentSectionView, currentSectionAdapter, section);
                }
            }
        }

        /// <summary>
        /// Updates both counters, hides the record layout and hands the section to its adapter. The
        /// fast scroller and the pending scroll reset apply only to sections with more than one
        /// page.
        /// </summary>
        void UpdateSection(RecyclerView view, ViewerAdapter adapter, DocumentSectionWrapper section)
        {
            UpdateSectionsLayout();
            UpdateDocumentsLayout();

            if (dataRecordLayout.Visibility == ViewStates.Visible)
            {
                dataRecordLayout.Visibility = ViewStates.Gone;
            }

            adapter.Update(section);

            if (section.Pages.Count > 1)
            {
                // Posted, so that the scroller attaches after the recycler view has processed the
                // update.
                view.Post(() =>
                {
                    fastScrollerView.SetRecyclerView(view, section);
                    fastScrollerView.Visibility = ViewStates.Visible;
                });

                // The flag is set by document navigation and consumed only here. If the next
                // section has one page or fewer, it stays set until a later multi-page section is
                // shown.
                if (resetScroll)
                {
                    resetScroll = false;
                    pagerAdapter.ResetScroll(currentSection);
                }
            }
        }

        /// <summary>
        /// The scroller reports a negative position to hide the counter. Otherwise the position is
        /// zero-based: position 4 in a 12-page section shows the localized "page" word followed by
        /// "5/12".
        /// </summary>
        void OnFastScroll(object sender, int position)
        {
            if (position < 0)
            {
                pageCounterLayout.Visibility = ViewStates.Gone;
                return;
            }

            pageCounter.Text = StringResources.page + " " + (position + 1) + "/" + document.Sections[currentSection].PageCount;
            pageCounterLayout.Visibility = ViewStates.Visible;
        }

        /// <summary>
        /// Places the chosen stamp on the page the fast scroller currently shows in the current
        /// section. Orientation is locked while the SVG and position load and set back to the
        /// sensor once the stamp is shown. On failure the stamp state is cleared and the bars are
        /// refreshed. An id with no matching stamp just clears the stamp state.
        /// </summary>
        void LoadSelectedStamp()
        {
            stamp = fileCabinet.Stamps.FirstOrDefault(s => s.Id == stampIdToDisplay);

            if (stamp != null)
            {
                RequestedOrientation = ScreenOrientation.Locked;

                // Rebuilding the menu and the buttons now shows the apply item and disables
                // document navigation, because stampIdToDisplay is already set.
                RefreshActivityBars();

                IsIndicatingProgress = true;

                stampCts = new CancellationTokenSource();

                sectionWithStamp = currentSection;
                pageWithStamp = fastScrollerView.CurrentPage;

                var pageWrapper = document.Sections[currentSection].Pages[pageWithStamp];

                var stampAwaiter = LoadStampAsync(pageWrapper, stampCts.Token).GetAwaiter();
                stampAwaiter.OnCompleted(() =>
                {
                    try
                    {
                        IsIndicatingProgress = false;

                        stampAwaiter.GetResult();

                        ShowStamp(pageWrapper);

                        RequestedOrientation = ScreenOrientation.Sensor;
                    }
                    catch(Exception e)
                    {
                        ClearStamp();
                        RefreshActivityBars();
                        ExceptionHandler.Handle(e);
                    }
                });
            }
            else
            {
                ClearStamp();
            }
        }

        /// <summary>
        /// Enters decision mode for the chosen decision. A stamp graphic is loaded only when the
        /// decision is taken by stamp, the document is not a database record and the stamps right
        /// is granted. Otherwise the mode has no bitmap, and only the confirm item is offered.
        /// </summary>
        void LoadSelectedDecision()
        {
            decision = workflowTask.Decisions.FirstOrDefault(d => d.Id == decisionIdToDisplay);

            if (decision != null)
            {
                RefreshActivityBars();

                stampCts = new CancellationTokenSource();

                sectionWithStamp = currentSection;
                pageWithStamp = fastScrollerView.CurrentPage;

                if (decision.TakenByStamp && !document.IsDBRecord && fileCabinet.Rights.Contains((int)Right.StampsInFileCabinet))
                {
                    IsIndicatingProgress = true;

                    var pageWrapper = document.Sections[currentSection].Pages[pageWithStamp];

                    var decisionAwaiter = LoadDecisionAsync(stampCts.Token).GetAwaiter();
                    decisionAwaiter.OnCompleted(() =>
                        {
                            try
                            {
                                IsIndicatingProgress = false;

                                decisionAwaiter.GetResult();

                                ShowStamp(pageWrapper);
                            }
                            catch (Exception e)
                            {
                                ClearStamp();
                                RefreshActivityBars();
                                ExceptionHandler.Handle(e);
                            }
                        });
                }
            }
            else
            {
                ClearStamp();
            }
        }

        /// <summary>
        /// Runs three steps in order: download the stamp SVG, replace its form fields with the
        /// width limited to one fifth of the page width, and ask for the best position on the page.
        /// For a page 2480 units wide, MaxWidth is 496. The token is checked between steps, so a
        /// cancelled load stops early.
        /// </summary>
        async Task LoadStampAsync(DocumentPageWrapper page, CancellationToken token)
        {
            stampSVGStream = await stamp.GetSVGForStampAsync(token);
            token.ThrowIfCancellationRequested();
            var svgFieldReplacer = new StampSVGFieldReplacer(stampSVGStream, stamp);
            svgFieldReplacer.MaxWidth = page.Width / 5d;
            stampSVGStream = await svgFieldReplacer.GetConvertedStream();
            token.ThrowIfCancellationRequested();
            stampDWPoint = await page.GetBestPositionForStampAsync(stamp, token);
        }

        /// <summary>
        /// The decision SVG is rendered locally from the task's stamp settings. Only the position
        /// is requested from the server, for the current section and the page recorded in
        /// pageWithStamp.
        /// </summary>
        async Task LoadDecisionAsync(CancellationToken token)
        {
            var svgRenderer = new DecisionSVGRenderer(workflowTask.DecisionStampSettings, decision);
            string svgString = svgRenderer.RenderSVG();
            byte[] byteArray = Encoding.UTF8.GetBytes(svgString);
            stampSVGStream = new MemoryStream(byteArray);

            if (decision.TakenByStamp)
            {
                stampDWPoint = await decision.GetBestPositionForStampAsync(document.Sections[currentSection].Id, pageWithStamp, token);
            }
        }

        /// <summary>
        /// Renders the loaded SVG into stampBitmap scaled to the page as displayed. Example: a
        /// graphic 100 wide on a page 2000 wide shown 1000 pixels wide gives 100/2000 = 0.05, then
        /// 0.05 × 1000 × 20 = 1000 pixels, a zoom of 10. An empty graphic leaves the previous
        /// bitmap in place.
        /// </summary>
        void ShowStamp(DocumentPageWrapper pageWrapper)
        {
            if (stampSVGStream != null)
            {
                var reader = new SvgReader(new StreamReader(stampSVGStream), 160); // displayDensity
                Graphic graphic = reader.Graphic;

                var documentRecyclerView = (ZoomableRecyclerView)pagerAdapter.GetRecyclerView(currentSection);

                if (graphic.Size.Width > 0 && graphic.Size.Height > 0)
                {
                    var documentSize = documentRecyclerView.GetPageSize(pageWithStamp);

                    double numberOfRealPixels = graphic.Size.Width / pageWrapper.Width; // How bigger is the width of the graphic related to pixels on the mobile device screen?
                    double newStampWidth = numberOfRealPixels * documentSize.Width * 20; // Multiply by 20
                    var zoomRatio = newStampWidth / graphic.Size.Width;
                    var canvas = new AndroidPlatform().CreateImageCanvas(graphic.Size, zoomRatio);
                    graphic.Draw(canvas);
                    var bitmapImage = (BitmapImage)canvas.GetImage();
                    stampBitmap = bitmapImage.Bitmap;
                }

                // The zoom is reset and the section adapter notified, so the pages redraw with the
                // new bitmap at normal scale.
                documentRecyclerView?.ResetScale();

                RefreshCurrentSection();
            }
        }

        /// <summary>
        /// Builds a modal prompt using the edit-field layout of the new-organization dialog. Cancel
        /// leaves stamp mode; OK applies the stamp with the typed password. passwordDialogShown
        /// stays true until a button is pressed, so a recreation in between reopens the prompt.
        /// </summary>
        void ShowPasswordDialog()
        {
            passwordErrorDialogShown = false;

            var passwordDialogBuilder = new AlertDialog.Builder(this, Resource.Style.Mobile4Theme_AlertDialog);
            passwordDialogBuilder.SetTitle(StringResources.authentication);
            passwordDialogBuilder.SetMessage(StringResources.password_stamp_dialog_text);

            var layoutInflater = (LayoutInflater)GetSystemService(Context.LayoutInflaterService);
            var view = layoutInflater.Inflate(Resource.Layout.DialogNewOrganization, null);
            var passwordEdit = view.FindViewById<EditText>(Resource.Id.edit);
            passwordEdit.Hint = StringResources.password;

            passwordDialogBuilder.SetView(view);

            passwordDialogBuilder.SetNegativeButton(StringResources.cancel_button, (o, e) => {
                passwordDialogShown = false;
                CloseStampMode();
            });

            passwordDialogBuilder.SetPositiveButton(StringResources.ok_button, (o, e) => {
                passwordDialogShown = false;
                ApplyStamp(passwordEdit.Text);
            });

            passwordDialogBuilder.SetCancelable(false);

            var passwordDialog = passwordDialogBuilder.Create();
            // The buttons exist only once the dialog is shown, which is why they are coloured in
            // ShowEvent.
            passwordDialog.ShowEvent += (sender, e) =>
            {
                var positive = passwordDialog.GetButton((int)DialogButtonType.Positive);

                if (positive != null)
                    positive.SetTextColor(new Android.Graphics.Color(ContextCompat.GetColor(this, Resource.Color.accent)));

                var negative = passwordDialog.GetButton((int)DialogButtonType.Negative);

                if (negative != null)
                    negative.SetTextColor(new Android.Graphics.Color(ContextCompat.GetColor(this, Resource.Color.accent)));
            };

            passwordDialog.Show();

            passwordDialogShown = true;
        }

        /// <summary>
        /// Applies the stamp at stampDWPoint on the section and page recorded in sectionWithStamp
        /// and pageWithStamp, which a tap may have moved away from the visible section. The close
        /// and open-next flags are read first, because CloseStampMode nulls stamp before they are
        /// used.
        /// </summary>
        void ApplyStamp(string password = null)
        {
            IsIndicatingProgress = true;

            bool closeAfterStampSet = stamp.CloseAfterStampSet;
            bool openNextDocument = stamp.AutomaticallyOpenNextDocument;

            var pageWrapper = document.Sections[sectionWithStamp].Pages[pageWithStamp];

            var awaiter = pageWrapper.ApplyStampAsync(stamp, stampDWPoint, password, stampCts.Token).GetAwaiter();
            Exception exception = null;
            awaiter.OnCompleted(() =>
            {
                try
                {
                    awaiter.GetResult();

                    var reportDictionary = new Dictionary<string, string>();
                    reportDictionary.Add("Moved by the user", stampManuallyMoved.ToString());
                    if (stamp.StampType == (int)StampTypes.TextStamp)
                        reportDictionary.Add("Type", "TextStamp");
                    else if (stamp.StampType == (int)StampTypes.BitmapStamp)
                        reportDictionary.Add("Type", "BitmapStamp");
                    else
                        reportDictionary.Add("Type", "StrokeStamp");
                    reportDictionary.Add("Dialog", (stamp.FormFields.Count > 0).ToString());
                    reportDictionary.Add("Password", stamp.PasswordProtected.ToString());
                    AppCenterAnalytics.TrackEventReleaseOnly("Stamp", reportDictionary);

                    // Must run before the open-next check: the next button is disabled during
                    // stamp mode and is re-enabled only by the refresh inside CloseStampMode.
                    CloseStampMode();

                    IsIndicatingProgress = false;

                    if (closeAfterStampSet)
                    {
                        Finish();
                    }
                    else if (openNextDocument && nextDocumentButton.Enabled)
                    {
                        OnNextDocumentClick(null, EventArgs.Empty);
                    }
                }
                catch (Exception e)
                {
                    IsIndicatingProgress = false;
                    exception = e;
                    HttpClientRequestException hcrException = e as HttpClientRequestException;
                    // Only an exception of exactly this type with status 401 keeps stamp mode and
                    // shows the error, followed by the password prompt again. The flag makes
                    // OnSaveInstanceState leave stamp mode if the activity is recreated meanwhile.
                    // Any other error ends stamp mode.
                    if (e.GetType().Equals(typeof(HttpClientRequestException)) && (int)hcrException.StatusCode == 401)
                    {
                        passwordErrorDialogShown = true;
                        (BaseActivity.CurrentActivity as BaseActivity).ShowErrorDialog(StringResources.Http401, false, () => {
                            ShowPasswordDialog();
                        });
                    }
                    else
                    {
                        CloseStampMode();
                        ExceptionHandler.Handle(e);
                    }
                }
            });
        }

        /// <summary>
        /// Confirms the decision in one of three ways. If it is taken by stamp, the stamp goes at
        /// the chosen point. If it has an automatic stamp, the position is passed as null.
        /// Otherwise the decision is confirmed without a stamp. After a successful confirmation
        /// each path deletes the task locally and finishes the activity.
        /// </summary>
        void ApplyDecision()
        {
            IsIndicatingProgress = true;

            // The same checks as in LoadSelectedDecision, so this path runs exactly when a stamp
            // graphic was loaded and placed.
            if (decision.TakenByStamp && !document.IsDBRecord && fileCabinet.Rights.Contains((int)Right.StampsInFileCabinet))
            {
                var pageWrapper = document.Sections[sectionWithStamp].Pages[pageWithStamp];

                var awaiter = pageWrapper.ConfirmDecisionWithStampAsync(decision, stampDWPoint, stampCts.Token).GetAwaiter();
                awaiter.OnCompleted(async () =>
                {
                    try
                    {
                        awaiter.GetResult();

                        var reportDictionary = new Dictionary<string, string>();
                        reportDictionary.Add("Moved by the user", stampManuallyMoved.ToString());
                        reportDictionary.Add("Dialog", (decision.FormFields.Count > 0).ToString());
                        reportDictionary.Add("Automatic stamp", decision.AutoStamp.ToString());
                        reportDictionary.Add("Decision can be taken by stamp", decision.TakenByStamp.ToString());
                        AppCenterAnalytics.TrackEventReleaseOnly("Decision", reportDictionary);

                        CloseStampMode();

                        // Realm objects belong to the thread they were read on. Thread-safe
                        // references let the task and workflow be resolved in the realm that
                        // PerformAsync passes in.
                        var workflowReference = ThreadSafeReference.Create(workflow);
                        var workflowTaskReference = ThreadSafeReference.Create(workflowTask);
                        await DB.Instance.PerformAsync(realm =>
                        {
                            var workflowWrapper = realm.ResolveReference(workflowReference);
                            var workflowTask = realm.ResolveReference(workflowTaskReference);

                            using (var transaction = realm.BeginWrite())
                            {
                                // Example: a workflow with 3 tasks drops to 2, and this task is
                                // removed from its list. At 1 → 0 the whole workflow is removed
                                // from its organization instead.
                                workflowWrapper.TasksCount--;
                                if (workflowWrapper.TasksCount == 0) // last task
                                {
                                    var organization = realm.All<OrganizationWrapper>().ToList().FirstOrDefault(o => o.Workflows != null && o.Workflows.FirstOrDefault(w => w.Equals(workflowWrapper)) != null);
                                    organization.Workflows.Remove(workflowWrapper);
                                    workflowWrapper.Remove();
                                }
                                else
                                {
                                    workflowWrapper.Tasks.Remove(workflowTask);
                                    workflowTask.Remove();
                                }

                                transaction.Commit();
                            }
                        });

                        // The pages are detached before finishing, since the task and possibly its
                        // workflow have just been deleted.
                        pager.Adapter = null;

                        IsIndicatingProgress = false;

                        Finish();
                    }
                    catch (Exception e)
                    {
                        IsIndicatingProgress = false;
                        CloseStampMode();
                        ExceptionHandler.Handle(e);
                    }
                });
            }
            else if (decision.AutoStamp && !document.IsDBRecord && fileCabinet.Rights.Contains((int)Right.StampsInFileCabinet))
            {
                // Uses the same stamp-apply call as above, but with a null position and the page
                // where decision mode started.
                var pageWrapper = document.Sections[sectionWithStamp].Pages[pageWithStamp];

                var awaiter = pageWrapper.ConfirmDecisionWithStampAsync(decision, null, stampCts.Token).GetAwaiter();
                awaiter.OnCompleted(async () =>
                {
                    try
                    {
                        awaiter.GetResult();

                        var reportDictionary = new Dictionary<string, string>();
                        reportDictionary.Add("Moved by the user", stampManuallyMoved.ToString());
                        reportDictionary.Add("Dialog", (decision.FormFields.Count > 0).ToString());
                        reportDictionary.Add("Automatic stamp", decision.AutoStamp.ToString());
                        reportDictionary.Add("Decision can be taken by stamp", decision.TakenByStamp.ToString());
                        AppCenterAnalytics.TrackEventReleaseOnly("Decision", reportDictionary);

                        CloseStampMode();

                        var workflowReference = ThreadSafeReference.Create(workflow);
                        var workflowTaskReference = ThreadSafeReference.Create(workflowTask);
                        await DB.Instance.PerformAsync(realm =>
                        {
                            var workflowWrapper = realm.ResolveReference(workflowReference);
                            var workflowTask = realm.ResolveReference(workflowTaskReference);

                            using (var transaction = realm.BeginWrite())
                            {
                                workflowWrapper.TasksCount--;
                                if (workflowWrapper.TasksCount == 0) // last task
                                {
                                    var organization = realm.All<OrganizationWrapper>().ToList().FirstOrDefault(o => o.Workflows != null && o.Workflows.FirstOrDefault(w => w.Equals(workflowWrapper)) != null);
                                    organization.Workflows.Remove(workflowWrapper);
                                    workflowWrapper.Remove();
                                }
                                else
                                {
                                    workflowWrapper.Tasks.Remove(workflowTask);
                                    workflowTask.Remove();
                                }

                                transaction.Commit();
                            }
                        });

                        pager.Adapter = null;

                        IsIndicatingProgress = false;

                        Finish();
                    }
                    catch (Exception e)
                    {
                        IsIndicatingProgress = false;
                        CloseStampMode();
                        ExceptionHandler.Handle(e);
                    }
                });
            }
            else
            {
                // Without a stamp, the decision is confirmed directly. The local clean-up and
                // finishing that follow are the same as in the two stamp paths.
                var awaiter = decision.ConfirmAsync(stampCts.Token).GetAwaiter();
                awaiter.OnCompleted(async () =>
                {
                    try
                    {
                        awaiter.GetResult();

                        var reportDictionary = new Dictionary<string, string>();
                        reportDictionary.Add("Moved by the user", stampManuallyMoved.ToString());
                        reportDictionary.Add("Dialog", (decision.FormFields.Count > 0).ToString());
                        reportDictionary.Add("Automatic stamp", decision.AutoStamp.ToString());
                        reportDictionary.Add("Decision can be taken by stamp", decision.TakenByStamp.ToString());
                        AppCenterAnalytics.TrackEventReleaseOnly("Decision", reportDictionary);

                        CloseStampMode();

                        var workflowReference = ThreadSafeReference.Create(workflow);
                        var workflowTaskReference = ThreadSafeReference.Create(workflowTask);
                        await DB.Instance.PerformAsync(realm =>
                        {
                            var workflowWrapper = realm.ResolveReference(workflowReference);
                            var workflowTask = realm.ResolveReference(workflowTaskReference);

                            using (var transaction = realm.BeginWrite())
                            {
                                workflowWrapper.TasksCount--;
                                if (workflowWrapper.TasksCount == 0) // last task
                                {
                                    var organization = realm.All<OrganizationWrapper>().ToList().FirstOrDefault(o => o.Workflows != null && o.Workflows.FirstOrDefault(w => w.Equals(workflowWrapper)) != null);
                                    organization.Workflows.Remove(workflowWrapper);
                                    workflowWrapper.Remove();
                                }
                                else
                                {
                                    workflowWrapper.Tasks.Remove(workflowTask);
                                    workflowTask.Remove();
                                }

                                transaction.Commit();
                            }
                        });

                        pager.Adapter = null;

                        IsIndicatingProgress = false;

                        Finish();
                    }
                    catch (Exception e)
                    {
                        IsIndicatingProgress = false;
                        CloseStampMode();
                        ExceptionHandler.Handle(e);
                    }
                });
            }
        }

        /// <summary>
        /// Resets every piece of stamp and decision state. The -1 values mark "no placement", which
        /// OnPageSingleTap checks, and a null bitmap makes taps ignored. The token is dropped
        /// without being cancelled.
        /// </summary>
        void ClearStamp()
        {
            sectionWithStamp = -1;
            pageWithStamp = -1;
            this.stampBitmap = null;
            stampSVGStream = null;
            stampIdToDisplay = null;
            decisionIdToDisplay = null;
            stampDWPoint = null;
            stampPagePosition = null;
            stampCts = null;
            stamp = null;
            decision = null;
        }

        /// <summary>
        /// Rebuilds the options menu and the document buttons; both depend on whether a stamp or
        /// decision id is set.
        /// </summary>
        void RefreshActivityBars()
        {
            InvalidateOptionsMenu();
            UpdateDocumentsLayout();
        }

        /// <summary>
        /// Notifies only the adapter of the visible section, so its pages redraw with or without
        /// the stamp bitmap.
        /// </summary>
        void RefreshCurrentSection()
        {
            var pagerAdapter = this.pagerAdapter.GetAdapter(this.currentSection);
            pagerAdapter?.NotifyDataSetChanged();
        }

        /// <summary>
        /// In stamp or decision mode the menu holds only the apply item, titled done for stamps or
        /// confirm for decisions. The navigation icon becomes a done mark, which
        /// OnOptionsItemSelected turns into leaving the mode instead of closing the viewer.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            if (stampIdToDisplay != null || decisionIdToDisplay != null)
            {
                MenuInflater.Inflate(Resource.Menu.viewer_apply_stamp_decision_menu, menu);

                // The first item of the menu is kept, so OnPageSelected can enable or disable it
                // per section.
                menuItemApplyStamp = menu.GetItem(0);
                if (stampIdToDisplay != null)
                    menuItemApplyStamp.SetTitle(StringResources.done_button);
                else
                    menuItemApplyStamp.SetTitle(StringResources.confirm_button);

                toolbar.SetNavigationIcon(Resource.Drawable.Done_Black);
            }
            else
            {
                MenuInflater.Inflate(Resource.Menu.viewer_stamps_menu, menu);

                toolbar.SetNavigationIcon(Resource.Drawable.Close_Black);
            }
            return true;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            base.OnOptionsItemSelected(item);

            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("ViewerActivity.OnOptionsItemSelected"));

            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                {
                    UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("ViewerActivity.HomeButtonPressed"));
                    if (stampIdToDisplay != null || decisionIdToDisplay != null)
                    {
                        CloseStampMode();
                    }
                    else
                    {
                        Finish();
                    }

                    return true;
                }
                case Resource.Id.stamps_action:
                {
                    UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("ViewerActivity.stampsActionPressed"));
                    // The bottom sheet is not opened while a load is in progress.
                    if (!IsIndicatingProgress)
                    {
                        var viewerBottomSheetFragment = new ViewerBottomSheetFragment(this);
                        viewerBottomSheetFragment.Show(SupportFragmentManager, FragmentTag);
                    }
                    return true;
                }
                case Resource.Id.apply_stamp_decision_action:
                {
                    UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("ViewerActivity.applyStampPressed"));

                    // Apply is ignored while loading. A password-protected stamp goes through the
                    // prompt, which calls ApplyStamp itself.
                    if (!IsIndicatingProgress)
                    {
                        if (stampIdToDisplay != null)
                        {
                            if (stamp.PasswordProtected)
                                ShowPasswordDialog();
                            else
                                ApplyStamp(null);
                        }
                        else if (decisionIdToDisplay != null)
                        {
                            ApplyDecision();
                        }
                    }

                    return true;
                }
                default:
                {
                    return false;
                }
            }
        }

        internal FileCabinetWrapper FileCabinet => fileCabinet;

        internal WorkflowTaskWrapper WorkflowTask => workflowTask;

        internal List<DialogWrapper> StoreDialogs => storeDialogs;

        internal DWProductTypes License => license;

        /// <summary>
        /// Any failure, such as no document or a section index outside Sections (for example a
        /// record with no sections), yields false.
        /// </summary>
        internal bool AllowStamps
        {
            get
            {
                try
                {
                    return document.Sections[currentSection].AllowStamps;
                }
                catch
                {
                    return false;
                }
            }
        }

        internal bool AllowSignatureStamps
        {
            get
            {
                try
                {
                    return document.Sections[currentSection].AllowSignatureStamps;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// False when no document has been loaded.
        /// </summary>
        internal bool IsDataRecord => document != null && document.IsDBRecord;

        internal DocumentDialogProxy DocumentDialogProxy => documentDialogProxy;

        /// <summary>
        /// Steps back one document. The counter updates at once and every button stays disabled
        /// until the load's OnPageSelected rebuilds the layouts. Image requests of the old section
        /// are cancelled. From a later section the pager first jumps to section 0 without
        /// animation; that raises PageSelected and resets currentSection, so Load is posted to run
        /// after the jump.
        /// </summary>
        void OnPrevDocumentClick(object sender, EventArgs e)
        {
            // locked drops clicks that arrive while a previous navigation is still being handled
            // synchronously.
            if (locked)
                return;

            locked = true;
            currentDocument--;
            UpdateDocumentsLayout();

            // Makes the next multi-page section shown by UpdateSection scroll back to the top.
            resetScroll = true;

            DisableButtons();

            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("ViewerActivity.OnPrevDocumentClick")); 

            var reportDictionary = new Dictionary<string, string>();
            reportDictionary.Add("Direction", "Previous");
            reportDictionary.Add("Location", location);
            AppCenterAnalytics.TrackEventReleaseOnly("Viewer - use Previous / Next buttons", reportDictionary);

            fastScrollerView.Clear();
            fastScrollerView.Visibility = ViewStates.Gone;

            var currentSectionAdapter = pagerAdapter.GetAdapter(currentSection);
            if (currentSectionAdapter != null)
                currentSectionAdapter.CancelRequests();

            if (currentSection > 0)
            {
                pager.SetCurrentItem(0, false);
                pager.Post(() =>
                {
                    Load();
                    locked = false;
                });
            }
            else
            {
                Load();
                locked = false;
            }
        }

        /// <summary>
        /// Mirrors OnPrevDocumentClick, but the new index may lie beyond the cached items, so
        /// loading goes through LoadOrFetchNextChunk.
        /// </summary>
        void OnNextDocumentClick(object sender, EventArgs e)
        {
            if (locked)
                return;

            locked = true;
            currentDocument++;
            UpdateDocumentsLayout();

            resetScroll = true;

            DisableButtons();

            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("ViewerActivity.OnNextDocumentClick")); 

            var reportDictionary = new Dictionary<string, string>();
            reportDictionary.Add("Direction", "Next");
            reportDictionary.Add("Location", location);
            AppCenterAnalytics.TrackEventReleaseOnly("Viewer - use Previous / Next buttons", reportDictionary);

            fastScrollerView.Clear();
            fastScrollerView.Visibility = ViewStates.Gone;

            var currentSectionAdapter = pagerAdapter.GetAdapter(currentSection);
            if (currentSectionAdapter != null)
                currentSectionAdapter.CancelRequests();

            if (currentSection > 0)
            {
                pager.SetCurrentItem(0, false);
                pager.Post(() =>
                {
                    LoadOrFetchNextChunk();
                    locked = false;
                });
            }
            else
            {
                LoadOrFetchNextChunk();
                locked = false;
            }
        }

        /// <summary>
        /// Load throws ArgumentOutOfRangeException when currentDocument is past the cached items.
        /// If logged in, a fetch is started once per block of 50. Example: index 50 gives block 1
        /// and fetches; a second press that throws again for index 50 computes block 1 again and
        /// does not fetch twice; index 100 gives block 2.
        /// </summary>
        void LoadOrFetchNextChunk()
        {
            try
            {
                Load();
            }
            catch (System.ArgumentOutOfRangeException)
            {
                if (Connector.Instance.IsLoggedIn)
                {
                    int requestBlockIndex = currentDocument / 50;
                    if (requestBlockIndex != requestedBlockIndex)
                    {
                        requestedBlockIndex = requestBlockIndex;
                        FetchNextDocumentChunk();
                    }
                }
            }
        }

        /// <summary>
        /// Dims all four navigation buttons to the alpha used for disabled buttons until the next
        /// layout update.
        /// </summary>
        void DisableButtons()
        {
            prevDocumentButton.Enabled = false;
            prevDocumentButton.Alpha = 0.54f;
            nextDocumentButton.Enabled = false;
            nextDocumentButton.Alpha = 0.54f;
            prevSectionButton.Enabled = false;
            prevSectionButton.Alpha = 0.54f;
            nextSectionButton.Enabled = false;
            nextSectionButton.Alpha = 0.54f;
        }

        /// <summary>
        /// Fetches the next block of entries for the dialog, workflow or file cabinet source,
        /// cancelling any fetch already running. A 404 response means the list has ended; then
        /// nothing is reloaded. Otherwise, if the source still reports 0 entries, the index steps
        /// back one before reloading.
        /// </summary>
        void FetchNextDocumentChunk()
        {
            var realmAccounts = RealmHelper.Instance.Realm.All<RealmAccount>().ToList();
            RealmAccount realmAccount = realmAccounts.FirstOrDefault(r => r.IsValid && r.IsEqualToAccount(Connector.Instance.CurrentAccount));

            if (realmAccount != null)
            {
                if (dialogId != null)
                {
                    if (nextDocumentChunkCts != null)
                        nextDocumentChunkCts.Cancel();

                    nextDocumentChunkCts = new CancellationTokenSource();
                    var token = nextDocumentChunkCts.Token;
                    var awaiter = dialog.CachedDocuments.FetchNextChunkAsync(token).GetAwaiter();
                    awaiter.OnCompleted(() =>
                    {
                        // Stays false for any other error, so a failed fetch still reloads and,
                        // through LoadAfterChunkFetch, steps back.
                        bool endOfList = false;
                        try
                        {
                            awaiter.GetResult();
                        }
                        catch (Exception e)
                        {
                            HttpClientRequestException httpException = e as HttpClientRequestException;
                            endOfList = httpException != null && (int)httpException.StatusCode == 404; // End of list
                            ExceptionHandler.Handle(e);
                        }
                        finally
                        {
                            if (!endOfList)
                            {
                                if (dialog.CachedDocuments.Count == 0)
                                    currentDocument--;

                                LoadAfterChunkFetch();

                                nextDocumentChunkCts = null;
                            }
                        }
                    }); 
                }
                else if (workflowId != null)
                {
                    if (nextDocumentChunkCts != null)
                        nextDocumentChunkCts.Cancel();

                    nextDocumentChunkCts = new CancellationTokenSource();
                    var token = nextDocumentChunkCts.Token;
                    var awaiter = workflow.FetchNextChunkAsync(token).GetAwaiter();
                    awaiter.OnCompleted(() =>
                    {
                        bool endOfList = false;
                        try
                        {
                            awaiter.GetResult();
                        }
                        catch (Exception e)
                        {
                            HttpClientRequestException httpException = e as HttpClientRequestException;
                            endOfList = httpException != null && (int)httpException.StatusCode == 404; // End of list
                            ExceptionHandler.Handle(e);
                        }
                        finally
                        {
                            if (!endOfList)
                            {
                                if (workflow.Tasks.Count == 0)
                                    currentDocument--;

                                LoadAfterChunkFetch();

                                nextDocumentChunkCts = null;
                            }
                        }
                    });
                }
                else if (fileCabinetId != null)
                {
                    if (nextDocumentChunkCts != null)
                        nextDocumentChunkCts.Cancel();

                    nextDocumentChunkCts = new CancellationTokenSource();
                    var token = nextDocumentChunkCts.Token;
                    var awaiter = fileCabinet.CachedDocuments.FetchNextChunkAsync(token).GetAwaiter();
                    awaiter.OnCompleted(() =>
                    {
                        bool endOfList = false;
                        try
                        {
                            awaiter.GetResult();
                        }
                        catch (Exception e)
                        {
                            HttpClientRequestException httpException = e as HttpClientRequestException;
                            endOfList = httpException != null && (int)httpException.StatusCode == 404; // End of list
                            ExceptionHandler.Handle(e);
                        }
                        finally
                        {
                            if (!endOfList)
                            {
                                if (fileCabinet.CachedDocuments.Count == 0)
                                    currentDocument--;

                                LoadAfterChunkFetch();

                                nextDocumentChunkCts = null;
                            }
                        } 
                    });
                }
            }
        }

        void LoadAfterChunkFetch()
        {
            try
            {
                Load();
            }
            catch (System.ArgumentOutOfRangeException)
            {
                // The requested document is still not cached, so the viewer stays on the previous
                // one and the chunk may be requested again.
                currentDocument--;
                // Reset to -1 so the same block can be requested again on the next press of Next.
                requestedBlockIndex = -1;
                Load();
            }
        }

        /// <summary>
        /// Writes the one-based counter and the button states. Example: index 0 of 3 shows "1/3",
        /// with Previous disabled and Next enabled; index 2 shows "3/3" with Next disabled. Both
        /// buttons are disabled in stamp or decision mode.
        /// </summary>
        void UpdateDocumentsLayout()
        {
            documentsLayout.Visibility = ViewStates.Visible;

            documentsCounter.Text = (currentDocument + 1).ToString() + "/" + documentsCount.ToString();

            prevDocumentButton.Enabled = stampIdToDisplay == null && decisionIdToDisplay == null && currentDocument != 0;
            prevDocumentButton.Alpha = prevDocumentButton.Enabled ? 1.0f : 0.54f;

            nextDocumentButton.Enabled = stampIdToDisplay == null && decisionIdToDisplay == null && currentDocument + 1 < documentsCount;
            nextDocumentButton.Alpha = nextDocumentButton.Enabled ? 1.0f : 0.54f;
        }

        /// <summary>
        /// Only moves the pager with animation. The resulting PageSelected event does the loading
        /// and updates the counters, so the lock spans only this synchronous call.
        /// </summary>
        void OnPrevSectionClick(object sender, EventArgs e)
        {
            if (locked)
                return;

            locked = true;

            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("ViewerActivity.OnPrevSectionClick")); 

            pager.SetCurrentItem(currentSection - 1, true);

            locked = false;
        }

        void OnNextSectionClick(object sender, EventArgs e)
        {
            if (locked)
                return;

            locked = true;

            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("ViewerActivity.OnNextSectionClick")); 

            pager.SetCurrentItem(currentSection + 1, true);

            locked = false;
        }

        /// <summary>
        /// Shows "0/0" for database records. Example: section 1 of 4 shows "2/4", with both buttons
        /// enabled.
        /// </summary>
        void UpdateSectionsLayout()
        {
            sectionsLayout.Visibility = ViewStates.Visible;

            if (document.IsDBRecord)
                sectionsCounter.Text = "0/0";
            else
                sectionsCounter.Text = (currentSection + 1).ToString() + "/" + document.Sections.Count.ToString();

            prevSectionButton.Enabled = currentSection != 0;
            prevSectionButton.Alpha = prevSectionButton.Enabled ? 1.0f : 0.54f;

            nextSectionButton.Enabled = currentSection + 1 < document.Sections.Count;
            nextSectionButton.Alpha = nextSectionButton.Enabled ? 1.0f : 0.54f;
        }

        /// <summary>
        /// Handles a bottom-sheet selection by its type. Stamps and decisions with form fields open
        /// the fields activity, whose result re-enters through OnActivityResult and OnResume; ones
        /// without fields enter stamp or decision mode at once. A dialog opens the transfer flow,
        /// and a download type downloads and shares the document.
        /// </summary>
        internal void OnMenuItemClick(object item)
        {
            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("ViewerActivity.OnStampItemClick"));  

            if (item != null)
            {
                if (item is StampWrapper stamp)
                {
                    if (stamp.FormFields.Count > 0)
                    {
                        var intent = new Intent(this, typeof(DialogFieldsActivity));
                        intent.PutExtra("Stamp", stamp.Name);
                        intent.PutExtra("Stamp_Id", stamp.Id);
                        intent.PutExtra("FileCabinet_Id", fileCabinet.Id);
                        StartActivityForResult(intent, requestStampDecision);
                    }
                    else
                    {
                        stampIdToDisplay = stamp.Id;
                        // Remembers which stamp to delete locally if the server later reports it
                        // as missing.
                        stampIdToRemove = stamp.Id;

                        LoadSelectedStamp();
                    }
                }
                else if (item is DecisionWrapper decision)
                {
                    if (decision.FormFields.Count > 0)
                    {
                        var intent = new Intent(this, typeof(DialogFieldsActivity));
                        intent.PutExtra("Decision", decision.DisplayName);
                        intent.PutExtra("Decision_Id", decision.Id);
                        intent.PutExtra("Workflow_Id", workflowId);
                        intent.PutExtra("Workflow_Task_Id", workflowTask.Id);
                        StartActivityForResult(intent, requestStampDecision);
                    }
                    else
                    {
                        decisionIdToDisplay = decision.Id;

                        LoadSelectedDecision();
                    }
                }
                else if (item is DialogWrapper dialog)
                {
                    var intent = new Intent(this, typeof(DialogFieldsActivity));
                    intent.PutExtra("FileCabinet_Id", fileCabinet.Id);
                    intent.PutExtra("Dialog", dialog.Name);
                    intent.PutExtra("Dialog_Id", dialog.Id);
                    intent.PutExtra("Document_Id", document.Id);
                    StartActivityForResult(intent, requestTransferDocument);
                }
                else if (item is DownloadTypeEnum downloadType)
                {
                    // Owned only by this download; the dialog's cancel button is the only thing
                    // that cancels it.
                    var cts = new CancellationTokenSource();

                    var view = LayoutInflater.Inflate(Resource.Layout.DialogDownloading, null);

                    var downloadingBuilder = new AlertDialog.Builder(this, Resource.Style.Mobile4Theme_AlertDialog);
                    downloadingBuilder.SetTitle(StringResources.downloading_file);
                    downloadingBuilder.SetNegativeButton(StringResources.cancel_button, (o, e) => {
                        cts.Cancel();
                    });

                    downloadingBuilder.SetView(view);

                    // Kept in fields, so Report can update this dialog while the download runs.
                    downloadingProgress = view.FindViewById<ProgressBar>(Resource.Id.progress_bar);

                    var color = new Android.Graphics.Color(ContextCompat.GetColor(this, Resource.Color.accent));
                    downloadingProgress.ProgressDrawable.SetColorFilter(color, Android.Graphics.PorterDuff.Mode.SrcIn);

                    downloadingMessage = view.FindViewById<TextView>(Resource.Id.downloading_message);

                    downloadingBuilder.SetView(view);

                    var downloadingDialog = downloadingBuilder.Create();
                    downloadingDialog.ShowEvent += (sender, e) =>
                    {
                        var negative = downloadingDialog.GetButton((int)DialogButtonType.Negative);

                        if (negative != null)
                            negative.SetTextColor(new Android.Graphics.Color(ContextCompat.GetColor(this, Resource.Color.accent)));
                    };

                    downloadingDialog.SetCancelable(false);
                    downloadingDialog.Show();

                    string fileName = document.GetFileNameForDocumentDownload(downloadType);

                    // The share folder is emptied and recreated if needed, so it holds only the
                    // file being shared.
                    ClearSharedFiles();

                    var sharedFilesDirectory = new Java.IO.File(FilesDir + "/Share");
                    if (!sharedFilesDirectory.Exists())
                        sharedFilesDirectory.Mkdir();

                    var downloadedFile = new Java.IO.File(sharedFilesDirectory, fileName);

                    // The activity itself is passed as the progress receiver, so Report drives the
                    // dialog.
                    var awaiter = document.DownloadDocumentContentAsync(downloadedFile.AbsolutePath, downloadType, this, cts.Token).GetAwaiter();
                    awaiter.OnCompleted(() =>
                    {
                        try
                        {
                            awaiter.GetResult();

                            downloadingDialog.Dismiss();

                            var reportDictionary = new Dictionary<string, string>();
                            reportDictionary.Add("Shared as", downloadType.ToString());
                            AppCenterAnalytics.TrackEventReleaseOnly("Share", reportDictionary);

                            // The content Uri uses the app's FileProvider authority. The share
                            // intent grants read access on it and takes its MIME type from the
                            // content resolver.
                            var contentUri = FileProvider.GetUriForFile(Application.Context, PackageName + ".FileProvider", downloadedFile);

                            var shareIntent = new Intent();
                            shareIntent.SetAction(Intent.ActionSend);
                            shareIntent.SetType(ContentResolver.GetType(contentUri));
                            shareIntent.PutExtra(Intent.ExtraStream, contentUri);
                            shareIntent.AddFlags(ActivityFlags.GrantReadUriPermission);
                            StartActivity(Intent.CreateChooser(shareIntent, StringResources.share));
                        }
                        catch (Exception e)
                        {
                            try
                            {
                                // In case of exception delete the (incomplete) file
                                downloadedFile.Delete();
                            }
                            catch { }

                            if (downloadingDialog.IsShowing)
                                downloadingDialog.Dismiss();
                            ExceptionHandler.Handle(e);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Download progress is marshalled to the UI thread. Example: PercentComplete 0.42 sets the
        /// bar to 42, with a text such as "1.50MB/3.00MB". When finished, the bar is set to 100 and
        /// both numbers show the total.
        /// </summary>
        public void Report(FileProgress value)
        {
            RunOnUiThread(() =>
            {
                var total = ConvertBytesToString(value.TotalBytes);
                if (value.IsFinished)
                {
                    downloadingProgress.Progress = 100;
                    downloadingMessage.Text = total + "/" + total;
                }
                else
                {
                    var progress = ConvertBytesToString(value.BytesReceived);
                    downloadingProgress.Progress = (int)(value.PercentComplete * 100);
                    downloadingMessage.Text = progress + "/" + total;
                }
            });
        }

        /// <summary>
        /// Picks the largest unit whose value is over 1. Example: 1536 gives "1.50KB" and 3145728
        /// gives "3.00MB", but exactly 1024 is not over 1 KB and stays "1024B". The decimal
        /// separator follows the current culture.
        /// </summary>
        string ConvertBytesToString(float data)
        {
            float kb = data / 1024;
            float mb = kb / 1024;

            if (mb > 1)
                return mb.ToString("0.00") + "MB";
            if (kb > 1)
                return kb.ToString("0.00") + "KB";

            return data + "B";
        }

        /// <summary>
        /// Request codes that tell OnActivityResult which fields-activity flow returned.
        /// </summary>
        const int requestStampDecision = 1;
        const int requestChangeIndexData = 2;
        const int requestTransferDocument = 3;

        /// <summary>
        /// Opens the fields activity for editing index data. The dialog or workflow id is passed
        /// when that is the source; other sources pass only the document.
        /// </summary>
        internal void OnChangeIndexDataClick()
        {
            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("ViewerActivity.OnChangeIndexDataClick"));  

            var intent = new Intent(this, typeof(DialogFieldsActivity));

            if (dialogId != null)
            {
                intent.PutExtra("Dialog_Id", dialogId);
            }
            else if (workflowId != null)
            {
                intent.PutExtra("Workflow_Id", workflowId);
            }

            intent.PutExtra("Document_Id", document.Id);
            intent.PutExtra("Document_Title", Title);

            StartActivityForResult(intent, requestChangeIndexData);
        }

        /// <summary>
        /// Set only in OnCreate when a saved bundle exists, and cleared at the end of OnResume.
        /// </summary>
        bool activityRecreated;
        bool passwordDialogShown;
        /// <summary>
        /// True while the 401 error dialog from ApplyStamp is showing. OnSaveInstanceState then
        /// leaves stamp mode instead of saving it.
        /// </summary>
        bool passwordErrorDialogShown;
        string location;

        int sectionWithStamp;
        int pageWithStamp;

        bool indexDataUpdated;

        DWProductTypes license;

        public Bitmap StampBitmap => this.stampBitmap;
        public int SectionWithStamp => this.sectionWithStamp;
        public int PageWithStamp => this.pageWithStamp;
        public DWPoint StampDWPoint => this.stampDWPoint;

        public Point StampPagePosition { get => this.stampPagePosition; set => this.stampPagePosition = value; }

        public double GraphicWidth { get => this.pageWithStamp; }
        public double GraphicHeight { get => this.pageWithStamp; }

        string stampIdToDisplay;
        string decisionIdToDisplay;

        /// <summary>
        /// Cleared inside the Missing_Stamp handler once the stamp has been looked up.
        /// </summary>
        string stampIdToRemove;

        Stream stampSVGStream;
        DWPoint stampDWPoint;
        Point stampPagePosition;

        Bitmap stampBitmap;

        IMenuItem menuItemApplyStamp;

        /// <summary>
        /// Ratio between orientations, written by SetStampPagePosition and saved, so OnCreate can
        /// rescale the restored bitmap.
        /// </summary>
        float bitmapScale;

        Point stampPagePositionLandscape;
        Point stampPagePositionPortrait;

        // Save instance state stuff

        protected override void OnSaveInstanceState(Bundle outState)
        {
            // The positions are always saved. Stamp details are written only in stamp or decision
            // mode; the presence of their keys is what OnCreate checks.
            base.OnSaveInstanceState(outState);

            outState.PutInt("section", currentSection);
            outState.PutInt("document", currentDocument);

            // Leaving stamp mode here clears the ids, so nothing about the stamp is saved below.
            if (passwordErrorDialogShown)
            {
                CloseStampMode();
            }

            if (stampIdToDisplay != null || decisionIdToDisplay != null)
            {
                outState.PutInt("sectionWithStamp", sectionWithStamp);
                outState.PutInt("pageWithStamp", pageWithStamp);

                bool stampVisible = false;

                if (stampIdToDisplay != null)
                {
                    stampVisible = true;
                    outState.PutString("stampIdToDisplay", stampIdToDisplay);
                }
                else
                {
                    // A decision shows a stamp only when it is taken by stamp on a non-record
                    // document with the stamp right. Only then are position and bitmap saved.
                    stampVisible = decision.TakenByStamp && !document.IsDBRecord && fileCabinet.Rights.Contains((int)Right.StampsInFileCabinet);
                    outState.PutString("decisionIdToDisplay", decisionIdToDisplay);
                }

                if (stampVisible)
                {
                    outState.PutDouble("stampDWPointX", stampDWPoint.X);
                    outState.PutDouble("stampDWPointY", stampDWPoint.Y);

                    outState.PutInt("stampPagePositionLandscapeX", stampPagePositionLandscape.X);
                    outState.PutInt("stampPagePositionLandscapeY", stampPagePositionLandscape.Y);

                    outState.PutInt("stampPagePositionPortraitX", stampPagePositionPortrait.X);
                    outState.PutInt("stampPagePositionPortraitY", stampPagePositionPortrait.Y);

                    outState.PutFloat("bitmapScale", bitmapScale);

                    using (var stream = new MemoryStream())
                    {
                        // PNG is lossless; the bytes are decoded again in OnCreate.
                        StampBitmap.Compress(Bitmap.CompressFormat.Png, 100, stream);
                        var stampBitmapByteArray = stream.ToArray();
                        outState.PutByteArray("stampBitmap", stampBitmapByteArray);
                    }
                }

                // OnCreate reads this to decide whether position and bitmap keys exist.
                outState.PutBoolean("hasStamp", stampVisible);

                outState.PutBoolean("passwordDialogShown", passwordDialogShown);
            }
        }

        // SHARE

        void ClearSharedFiles()
        {
            // ListFiles returns null when the folder does not exist, which the check below covers.
            // A file that fails to delete is skipped.
            var sharedFilesDirectory = new Java.IO.File(FilesDir + "/Share");

            var files = sharedFilesDirectory.ListFiles();
            if (files != null && files.Length > 0)
            {
                for (int i = 0; i < files.Length; i++)
                {
                    try
                    {
                        files[i].Delete();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Set by document navigation and consumed by UpdateSection.
        /// </summary>
        bool resetScroll;

        TextView downloadingMessage;
        ProgressBar downloadingProgress;

        // Result from the stamps/decision dialog fields activity
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            // Android delivers this before OnResume, which reads the ids and flags set here. A
            // non-zero Error_404 means the child activity found an object missing. Code 1006 only
            // refreshes storeDialogs; any other code is passed on to this activity's caller and
            // the viewer closes.
            base.OnActivityResult(requestCode, resultCode, data);

            if (data != null)
            {
                if (resultCode == Result.Ok && data.GetIntExtra("Error_404", 0) != 0)
                {
                    if (resultCode == Result.Ok && data.GetIntExtra("Error_404", 0) == 1006)
                    {
                        var realmAccounts = RealmHelper.Instance.Realm.All<RealmAccount>().ToList();
                        RealmAccount realmAccount = realmAccounts.FirstOrDefault(r => r.IsValid && r.IsEqualToAccount(Connector.Instance.CurrentAccount));
                        storeDialogs = realmAccount.Organization.Dialogs.Where(dg => dg.Type == 2 && dg.IsVisible).ToList();
                    }
                    else 
                    {
                        var intent = new Intent();
                        intent.PutExtra("Error_404", data.GetIntExtra("Error_404", 0));
                        SetResult(Result.Ok, intent);
                        Finish();
                    }
                    
                    return;
                }
                else if (requestCode == requestStampDecision)
                {
                    // Only one of the two ids is in the result; the other reads as null.
                    stampIdToDisplay = data.GetStringExtra("Stamp_Id");
                    stampIdToRemove = data.GetStringExtra("Stamp_Id");
                    decisionIdToDisplay = data.GetStringExtra("Decision_Id");
                }
                else if (requestCode == requestChangeIndexData)
                {
                    indexDataUpdated = true;
                    Title = data.GetStringExtra("Document_Title");                    
                }
            }
            else if (resultCode == Result.Ok && requestCode == requestTransferDocument)
            {
                Finish();
            }
        }

        /// <summary>
        /// Ignored unless a stamp bitmap exists. Moves the placement to the tapped page of the
        /// visible section and redraws that section. The section that held the stamp before is
        /// redrawn too, unless it was -1 or its adapter does not exist yet.
        /// </summary>
        public void OnPageSingleTap(int pagePosition, int positionTapX, int positionTapY, int width, int height)
        {
            if (this.stampBitmap != null)
            {
                var oldSectionWithStamp = this.sectionWithStamp;

                pageWithStamp = pagePosition;
                sectionWithStamp = currentSection;

                SetStampPagePosition(positionTapX, positionTapY, width, height);

                var newSectionAdapter = pagerAdapter.GetAdapter(currentSection);
                newSectionAdapter.NotifyDataSetChanged();

                if (oldSectionWithStamp >= 0 && oldSectionWithStamp != sectionWithStamp)
                {
                    // Changed section while moving the stamp
                    var oldSectionAdapter = pagerAdapter.GetAdapter(oldSectionWithStamp);
                    if (oldSectionAdapter != null) // Section with the stamp may still be loading
                        oldSectionAdapter.NotifyDataSetChanged();
                }
            }
        }

        /// <summary>
        /// Turns a tap in view pixels into document coordinates on the stamp's page. Example: x =
        /// 300 in a view 1000 wide on a page 2480 wide gives 744. It also derives the matching
        /// position and bitmapScale for the other orientation, which the saved state uses.
        /// stampDWPoint must already be set by a load.
        /// </summary>
        public void SetStampPagePosition(int positionX, int positionY, int width, int height)
        {
            stampManuallyMoved = true;

            if (this.stampPagePosition == null)
                this.stampPagePosition = new Android.Graphics.Point();

            this.stampPagePosition.X = positionX;
            this.stampPagePosition.Y = positionY;

            var documentPageWrapper = document.Sections[this.sectionWithStamp].Pages[this.pageWithStamp];
            stampDWPoint.X = positionX * documentPageWrapper.Width / width;
            stampDWPoint.Y = positionY * documentPageWrapper.Height / height;

            var landscapeStampPosition = new Point();
            var portraitStampPosition = new Point();
            // In portrait the ratio is screen height over view width. Example: height 2000 and
            // width 1000 give 2, so a tap at X 150 maps to 300 in landscape. In landscape
            // bitmapScale is screen width over screen height.
            if (Resources.Configuration.Orientation == Android.Content.Res.Orientation.Portrait)
            {
                stampPagePositionPortrait = new Point(stampPagePosition.X, stampPagePosition.Y);
                landscapeStampPosition.X = (int)(stampPagePositionPortrait.X * Util.Util.GetScreenHeight(this) / width);
                landscapeStampPosition.Y = (int)((Util.Util.GetScreenHeight(this) / width) * stampPagePositionPortrait.Y);
                stampPagePositionLandscape = new Point(landscapeStampPosition.X, landscapeStampPosition.Y);
                bitmapScale = Util.Util.GetScreenHeight(this) / width;
            }
            else
            {
                stampPagePositionLandscape = new Point(stampPagePosition.X, stampPagePosition.Y);
                portraitStampPosition.X = (int)(stampPagePositionLandscape.X * Util.Util.GetScreenHeight(this) / width);
                portraitStampPosition.Y = (int)(stampPagePositionLandscape.Y * Util.Util.GetScreenHeight(this) / Util.Util.GetScreenWidth(this));
                stampPagePositionPortrait = new Point(portraitStampPosition.X, portraitStampPosition.Y);
                bitmapScale = Util.Util.GetScreenWidth(this) / Util.Util.GetScreenHeight(this);
            }
        }

        /// <summary>
        /// A background update that deleted this task makes it invalid, and the viewer closes.
        /// </summary>
        void OnWorkflowUpdated(object sender)
        {
            if (workflowTask != null && !workflowTask.IsValid)
            {
                Finish();
            }
        }

        /// <summary>
        /// When logged in, a normal document with no sections is reloaded completely and nothing
        /// else runs. Otherwise the license and stamps are refreshed if no load is running, and the
        /// entries of an open bottom sheet are recomputed.
        /// </summary>
        public override void SynchronizeUI()
        {
            if (Connector.Instance.IsLoggedIn)
            {
                if (document != null && document.Sections.Count == 0 && !document.IsDBRecord)
                {
                    locked = true;
                    Load();
                    locked = false;
                    return;
                }

                if (!IsIndicatingProgress && loadStampsCts == null)
                {
                    var realmAccounts = RealmHelper.Instance.Realm.All<RealmAccount>().ToList();
                    RealmAccount realmAccount = realmAccounts.FirstOrDefault(r => r.IsValid && r.IsEqualToAccount(Connector.Instance.CurrentAccount));

                    license = (DWProductTypes)realmAccount.Organization.BookedLicense;
                    LoadStampsAndRights();
                }

                var bottomSheet = (ViewerBottomSheetFragment)SupportFragmentManager.FindFragmentByTag(FragmentTag);
                if (bottomSheet != null)
                {
                    bottomSheet.DecisionsEnabled = workflowTask != null && workflowTask.IsValid && workflowTask.Decisions.Count > 0;
                    bottomSheet.IndexDataEnabled = true;
                    // Store needs a valid basket cabinet and at least one valid, visible store
                    // dialog.
                    bottomSheet.StoreEnabled = fileCabinet != null && fileCabinet.IsValid && fileCabinet.IsBasket && storeDialogs != null && storeDialogs.Count > 0 && storeDialogs.Any(s => s.IsValid && s.IsVisible) ;
                    bottomSheet.ShareEnabled = true;
                }
            }
        }

        /// <summary>
        /// Unsubscribes from workflow updates, then cancels and drops every pending token and the
        /// image requests of the visible section. Their continuations still run, with cancellation
        /// exceptions.
        /// </summary>
        protected override void OnStop()
        {
            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("ViewerActivity.OnStop"));  

            if (workflowId != null)
                TimerTask.Instance.WorkflowUpdated -= OnWorkflowUpdated;

            base.OnStop();

            if (updateDocumentCts != null)
            {
                updateDocumentCts.Cancel();
                updateDocumentCts = null;
            }

            if (updateSectionsCts != null)
            {
                updateSectionsCts.Cancel();
                updateSectionsCts = null;
            }

            if (nextDocumentChunkCts != null)
            {
                nextDocumentChunkCts.Cancel();
                nextDocumentChunkCts = null;
            }

            if (loadStampsCts != null)
            {
                loadStampsCts.Cancel();
                loadStampsCts = null;
            }

            if (loadDecisionsCts != null)
            {
                loadDecisionsCts.Cancel();
                loadDecisionsCts = null;
            }

            if (stampCts != null)
            {
                stampCts.Cancel();
                stampCts = null;
            }

            var section = pagerAdapter.GetAdapter(currentSection);
            if (section != null)
                section.CancelRequests();
        }

        /// <summary>
        /// Back first leaves stamp or decision mode, then closes the viewer on the next press.
        /// </summary>
        public override void OnBackPressed()
        {
            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("ViewerActivity.OnBackPressed"));  

            if (stampIdToDisplay != null || decisionIdToDisplay != null)
            {
                CloseStampMode();
            }
            else
            {
                base.OnBackPressed();
            }
        }

        /// <summary>
        /// Clears the state first, so the bars and the section redraw without the stamp.
        /// </summary>
        void CloseStampMode()
        {
            ClearStamp();
            RefreshActivityBars();
            RefreshCurrentSection();
        }

        /// <summary>
        /// Static, so it survives this instance and is applied by the next one in OnPageSelected.
        /// </summary>
        static Bundle bundleRecyclerViewState = null;

        /// <summary>
        /// Saves the scroll state of the visible section's layout manager before the views are
        /// destroyed.
        /// </summary>
        protected override void OnDestroy()
        {
            var recyclerView = this.pagerAdapter.GetRecyclerView(this.currentSection);
            if (recyclerView != null)
            {
                bundleRecyclerViewState = new Bundle();
                IParcelable recyclerViewLayoutState = recyclerView.GetLayoutManager().OnSaveInstanceState();
                bundleRecyclerViewState.PutParcelable("recyclerViewLayoutState", recyclerViewLayoutState);
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Handles server reports of vanished objects. A missing document in a workflow deletes the
        /// task locally, the same way ApplyDecision does, and then returns the code. Any other
        /// missing document, or a missing cabinet, returns the code at once. Dialog-related codes
        /// delete the dialog from its organization first. A missing stamp only removes it from the
        /// cabinet and keeps the viewer open.
        /// </summary>
        public override void OnPlatformObjectRemoved(int objectCode)
        {
            base.OnPlatformObjectRemoved(objectCode);
            if (objectCode == (int)ObjectGoneExceptionCode.Missing_Document)
            {
                if (workflowId != null)
                {
                    // With no loaded workflow, nothing is deleted and the viewer stays open.
                    if (workflow != null)
                    {
                        var workflowReference = ThreadSafeReference.Create(workflow);
                        var workflowTaskReference = ThreadSafeReference.Create(workflowTask);
                        var awaiter = DB.Instance.PerformAsync(realm =>
                        {
                            var workflowWrapper = realm.ResolveReference(workflowReference);
                            var workflowTask = realm.ResolveReference(workflowTaskReference);

                            using (var transaction = realm.BeginWrite())
                            {
                                workflowWrapper.TasksCount--;
                                if (workflowWrapper.TasksCount == 0) // last task
                                {
                                    var organization = realm.All<OrganizationWrapper>().ToList().FirstOrDefault(o => o.Workflows != null && o.Workflows.Any(w => w.Equals(workflowWrapper)));
                                    organization.Workflows.Remove(workflowWrapper);
                                    workflowWrapper.Remove();
                                }
                                else
                                {
                                    workflowWrapper.Tasks.Remove(workflowTask);
                                    workflowTask.Remove();
                                }

                                transaction.Commit();
                            }
                        }).GetAwaiter();
                        awaiter.OnCompleted(() =>
                        {
                            try
                            {
                                awaiter.GetResult();

                                var intent = new Intent();
                                intent.PutExtra("Error_404", objectCode);
                                SetResult(Result.Ok, intent);
                                Finish();
                            }
                            catch (Exception e)
                            {
                                ExceptionHandler.Handle(e);
                            }
                        });
                    }
                }
                else
                {
                    var intent = new Intent();
                    intent.PutExtra("Error_404", objectCode);
                    SetResult(Result.Ok, intent);
                    Finish();
                }
            }
            else if (objectCode == (int)ObjectGoneExceptionCode.Missing_FileCabinet)
            {
                var intent = new Intent();
                intent.PutExtra("Error_404", objectCode);
                SetResult(Result.Ok, intent);
                Finish();
            }
            else if (objectCode == (int)ObjectGoneExceptionCode.Missing_Dialog || objectCode == 1006 || objectCode == 1007 || objectCode == 1008 || objectCode == 1009 || objectCode == 1011) //Delete Dialog object
            {
                var realmAccounts = RealmHelper.Instance.Realm.All<RealmAccount>().ToList();
                RealmAccount realmAccount = realmAccounts.FirstOrDefault(r => r.IsValid && r.IsEqualToAccount(Connector.Instance.CurrentAccount));
                // Only the dialog source removes a dialog; for other sources these codes are
                // ignored.
                if (realmAccount != null && dialogId != null)
                {
                    DialogWrapper dialogWrapper = realmAccount.Organization.Dialogs.FirstOrDefault(d => d.IsValid && d.Id == dialogId);
                    if (dialogWrapper != null)
                    {
                        var dialogReference = ThreadSafeReference.Create(dialogWrapper);
                        var awaiter = DB.Instance.PerformAsync(realm =>
                            {
                                var _dialogWrapper = realm.ResolveReference(dialogReference);

                                using (var transaction = realm.BeginWrite())
                                {
                                    var organization = realm.All<OrganizationWrapper>().ToList().First(o => o.Dialogs != null && o.Dialogs.Any(d => d.Equals(_dialogWrapper)));
                                    organization.Dialogs.Remove(_dialogWrapper);
                                    _dialogWrapper.Remove();

                                    transaction.Commit();
                                }
                            }).GetAwaiter();
                        awaiter.OnCompleted(() =>
                            {
                                try
                                {
                                    awaiter.GetResult();

                                    var intent = new Intent();
                                    intent.PutExtra("Error_404", objectCode);
                                    SetResult(Result.Ok, intent);
                                    Finish();
                                }
                                catch (Exception e)
                                {
                                    ExceptionHandler.Handle(e);
                                }
                            });
                    }
                }
            }
            else if (objectCode == (int)ObjectGoneExceptionCode.Missing_Stamp) // Delete Stamp object
            {
                // Needs both the cabinet and the id remembered when the stamp was chosen.
                if (fileCabinet != null && stampIdToRemove != null)
                {
                    var fileCabinetReference = ThreadSafeReference.Create(fileCabinet);
                    var awaiter = DB.Instance.PerformAsync(realm =>
                    {
                        var fileCabinetWrapper = realm.ResolveReference(fileCabinetReference);

                        var stampWrapper = fileCabinetWrapper.Stamps.FirstOrDefault(s => s.Id == stampIdToRemove);
                        stampIdToRemove = null;

                        if (stampWrapper != null)
                        {
                            using (var transaction = realm.BeginWrite())
                            {
                                fileCabinetWrapper.Stamps.Remove(stampWrapper);
                                stampWrapper.Remove();

                                transaction.Commit();
                            }
                        }
                    }).GetAwaiter();
                    awaiter.OnCompleted(() =>
                        {
                            try
                            {
                                awaiter.GetResult();
                            }
                            catch (Exception e)
                            {
                                ExceptionHandler.Handle(e);
                            }
                        });
                }
            }
        }

    }
}
