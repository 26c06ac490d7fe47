/*
 * Lists the current account's workflows from the local Realm store in a RecyclerView backed by
 * TasksAdapter, with the received-requests workflow pinned first. Choosing a workflow opens
 * ResultListActivity. Load rebuilds the rows on resume, after a DashboardActivity refresh started
 * by a pull or by requireRefresh, and from SynchronizeUI. After setting the rows, Load reads
 * WorkflowTaskParameters from the fragment Arguments and, if they are valid, opens that workflow
 * directly. Taps and these parameters both go through DisplayWorkflow, which writes the workflow
 * id plus optional instance and task ids into the intent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Views;
using AndroidX.SwipeRefreshLayout.Widget;
using static DebugInfoBackend.UILogger;
using AndroidX.RecyclerView.Widget;
using Mobile4.Connect;
using Mobile4.Droid.Dashboard;
using Mobile4.Droid.ResultList;
using Mobile4.PlatformWrappers;
using DebugInfoBackend;

namespace Mobile4.Droid.MyTasks
{
    public class MyTasksFragment : BaseFragment
    {
        #region Private Fields

        private RecyclerView recyclerView;
        private TasksAdapter adapter;
        private LinearLayoutManager layoutManager;
        /// <summary>
        /// Set when a tap opens a workflow, cleared in OnResume; while set, taps are ignored.
        /// </summary>
        private bool locked;
        private SwipeRefreshLayout refresher;

        #endregion

        #region Public Methods

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            
            // Lets the first Load after view creation send one analytics event.
            trackLogEvent = true;
            
            View view = inflater.Inflate(Resource.Layout.fragment_my_tasks, container, false);

            // Find recyclerView
            recyclerView = view.FindViewById<RecyclerView>(Resource.Id.recyclerView_my_tasks);

            // Add layout manager
            layoutManager = new LinearLayoutManager(Activity);
            recyclerView.SetLayoutManager(layoutManager);

            // Add adapter
            adapter = new TasksAdapter();
            adapter.ItemClick += Adapter_ItemClick;
            recyclerView.SetAdapter(adapter);

            refresher = view.FindViewById<SwipeRefreshLayout>(Resource.Id.refresher);
            refresher.SetColorSchemeResources(Resource.Color.main_accent);
            refresher.Refresh += (sender, args) =>
            {
                var awaiter = (Activity as DashboardActivity).RefreshAsync().GetAwaiter();
                awaiter.OnCompleted(() =>
                {
                    try
                    {
                        // GetResult rethrows a failure from RefreshAsync, so Load runs only after
                        // success, and the spinner stops either way.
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
            locked = false;
            base.OnResume();
            // Pull-to-refresh is offered only while logged in and not connecting.
            refresher.Enabled = Connector.Instance.IsLoggedIn && !BaseActivity.isConnecting;
            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("MyTasksFragment.OnResume"));
            if (requireRefresh)
            {
                // Cleared before refreshing so it runs once. The spinner is turned on here because
                // no pull gesture started it.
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

        internal override DrawerFunction Function => DrawerFunction.MyTasks;


        #endregion

        #region Private Methods

        private void Load()
        {
            DashboardActivity activity = (DashboardActivity)Activity;

            List<RealmAccount> accounts = RealmHelper.Instance.Realm.All<RealmAccount>().ToList();
            RealmAccount realmAccount = activity.CurrentAccount == null ? null : accounts.FirstOrDefault(r => r.IsEqualToAccount(activity.CurrentAccount));

            // With no stored account matching the current one, the existing rows stay.
            if (realmAccount == null) { return; }


            List<WorkflowWrapper> workflows = realmAccount.Organization.Workflows.ToList();

            // Only the first workflow with either id is pinned; any other workflow with such an id
            // is sorted with the rest.
            WorkflowWrapper responseWorkflow = workflows.FirstOrDefault(w => w.Id == "SimpleTasks_Id" || w.Id == "WorkflowRequests_Id");

            if (responseWorkflow != null)
            {
                workflows.Remove(responseWorkflow);
            }

            // A workflow without a cabinet sorts under the empty string, ahead of named cabinets.
            // Example: X in cabinet "B", Y with no cabinet, plus SimpleTasks_Id, ends up as
            // SimpleTasks_Id, Y, X.
            List<WorkflowWrapper> workflowList = workflows.OrderBy(w => w.FileCabinet?.Name ?? string.Empty).ThenBy(w => w.Name).ToList(); // workflow list will be sorted by fileCabinet and then by workflow

            // take response workflow and set it in first position
            if (responseWorkflow != null)
            {
                // Add and Insert(0) give the same result on an empty list; either way the pinned
                // workflow lands at index 0.
                if (workflowList.Count == 0)
                {
                    workflowList.Add(responseWorkflow);
                }
                else
                {
                    workflowList.Insert(0, responseWorkflow);
                }
            }

            List<WorkflowListItem> newItems = new List<WorkflowListItem>();
            newItems.AddRange(workflowList.Select(sw => new WorkflowListItem(realmAccount, sw))); // add workflows
            // The rows must be set before the parameters below are checked, because
            // DisplayWorkflow looks the workflow up among the adapter's items.
            adapter.SetItems(newItems);

            if (trackLogEvent)
            {
                trackLogEvent = false;
                Dictionary<string, string> dictionary = new Dictionary<string, string>();
                // The count includes the pinned workflow.
                dictionary.Add("Number of workflows", workflowList.Count.ToString());
                AppCenterAnalytics.TrackEventReleaseOnly("Dashboard", dictionary);
            }

            WorkflowTaskParameters parameters = WorkflowTaskParameters.GetAndRemoveFrom(Arguments);
            // The comparison with true makes a null parameters object count as not valid.
            if (parameters?.IsValid == true) {
                DisplayWorkflow(parameters);
            }
        }

        private void Adapter_ItemClick(object sender, int position)
        {
            // Taps during a refresh, or after a workflow was opened, are dropped; an unresolvable
            // position does nothing.
            if (locked || refresher.Refreshing) { return; }
            UILogger.Instance.LogUIEvent(DateTime.Now, UILogger.Instance.GetMappingTable().getByUIEvent("MyTasksFragment.Adapter_ItemClick"));
            if (adapter.GetListItem(position) is WorkflowListItem workflowItem)
            {
                // Locked before the activity starts so a second tap cannot open it twice.
                locked = true;
                DisplayWorkflow(workflowItem);
            }
        }

        /// <summary>
        /// Opens ResultListActivity with selected workflow
        /// </summary>
        private void DisplayWorkflow(WorkflowListItem workflowItem, string workflowInstanceId = null, string workflowTaskId = null)
        {
            WorkflowWrapper workflow = workflowItem.Workflow;

            Intent intent = new Intent(Activity, typeof(ResultListActivity));
            // Both pinned ids get the localized received-requests title instead of the workflow's
            // own name.
            bool isMyTasks = workflow.Id == "SimpleTasks_Id" || workflow.Id == "WorkflowRequests_Id";
            intent.PutExtra("Workflow", isMyTasks ? Localization.StringResources.received_requests : workflow.Name);
            // From a tap, the instance and task ids are null, so only the workflow id is set.
            new WorkflowTaskParameters(workflow.Id, workflowInstanceId, workflowTaskId).SaveTo(intent);
            Activity.StartActivityForResult(intent, 0);
        }

        /// <summary>
        /// Opens a workflow requested through Arguments; unlike a tap, this path does not set
        /// locked. If the id is not among the current rows, an error dialog is shown instead.
        /// </summary>
        private void DisplayWorkflow(WorkflowTaskParameters workflowTaskParameters) {
            WorkflowListItem listItem = adapter.GetItems().FirstOrDefault(item => item.Workflow.Id == workflowTaskParameters.workflowId);
            if (listItem == null) {
                (Activity as BaseActivity).ShowErrorDialog(Localization.StringResources.workflow_doesnt_exist, false);
                return;
            }
            DisplayWorkflow(listItem, workflowTaskParameters.workflowInstanceId, workflowTaskParameters.workflowTaskId);
        }

        public override void SynchronizeUI()
        {
            if (refresher != null)
            {
                // Unlike OnResume, this ignores whether a connection is in progress.
                refresher.Enabled = Connector.Instance.IsLoggedIn;
            }

            if (adapter != null)
            {
                // locked is held while Load rebuilds the rows and is false afterwards, whatever it
                // was before.
                locked = true;
                Load();
                locked = false;
            }
        }

        #endregion
    }
}
