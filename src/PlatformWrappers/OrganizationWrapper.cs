/*
 * Mirrors a platform organization as a Realm-stored object and keeps its file cabinets, dialogs,
 * saved store dialogs and workflows in step with the server. UpdatePlatformPropertiesAsync first
 * fetches cabinets and dialogs, caches them on the Connector, then writes and links them in one
 * Realm transaction. It then does the same for workflows, whose binding looks up the cabinets
 * written in the first step. Requests go through PlatformTaskQueue, and each write runs inside
 * DB.Instance.PerformAsync on a Realm reached through a ThreadSafeReference to this object. Remove
 * deletes all child objects before the organization itself.
 */
namespace Mobile4.PlatformWrappers
{
    using DocuWare.Platform.ServerClient;
    using DocuWare.Services.Http;
    using DocuWare.Services.Http.Client;
    using Mobile4.Connect;
    using Mobile4.ErrorHandling;
    using Realms;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    public class OrganizationWrapper : RealmObject, Wrappable
    {
        /// <summary>
        /// Type key passed to Connector.GetCachedObject when looking up the cached platform
        /// Organization by this wrapper's Id.
        /// </summary>
        public static readonly string Platform_ClassName = "Organization";

        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Getter-only Realm to-many lists: the lists are managed by Realm and are changed in
        /// place, here through UpdateList, Remove and item assignment, never replaced.
        /// </summary>
        public IList<FileCabinetWrapper> FileCabinets { get; }

        public IList<DialogWrapper> Dialogs { get; }

        /// <summary>
        /// Kept apart from Dialogs; during the cabinet/dialog update, entries whose Id no longer
        /// appears in Dialogs are deleted.
        /// </summary>
        public IList<DialogWrapper> SavedStoreDialogs { get; }

        public IList<WorkflowWrapper> Workflows { get; }

        public int BookedLicense { get; set; }

        /* Wrappable methods */

        void Wrappable.Init(object platformObj)
        {
            // Only an Organization is accepted; any other type, null included, falls through to
            // the ArgumentException.
            if (platformObj is Organization organization)
            {
                // Id is copied only here; Update later refreshes Name alone, so the Id set at
                // creation is what later cache lookups and reference resolution rely on.
                Id = organization.Id;
                Name = organization.Name;
                return;
            }
            throw new ArgumentException("Called WrappableFactory.Create<OrganizationWrapper> with an argument that is not an Organization.");
        }

        public void Update(object platformObj)
        {
            if (platformObj is Organization organization)
            {
                Name = organization.Name;
                return;
            }
            throw new ArgumentException("Called OrganizationWrapper.Update with an argument that is not an Organization.");
        }

        /// <summary>
        /// Cabinets must be written before workflows, because workflow binding searches
        /// FileCabinets for each workflow's FileCabinetId; swapping the calls would leave new
        /// workflows without a cabinet until the next run.
        /// </summary>
        public async System.Threading.Tasks.Task UpdatePlatformPropertiesAsync(System.Threading.CancellationToken token)
        {
            await UpdateCabinetsAndDialogsAsync(token);
            await UpdateWorkflowsAsync(token);
        }

        public void Remove()
        {
            // Each child list is copied with ToList before the loop, so the loop walks a snapshot
            // rather than a live Realm list the removals may change.
            List<FileCabinetWrapper> fileCabinets = FileCabinets.ToList();
            foreach (FileCabinetWrapper fileCabinet in fileCabinets)
            {
                ((Wrappable)fileCabinet).Remove();
            }

            List<DialogWrapper> dialogs = Dialogs.ToList();
            foreach (DialogWrapper dialog in dialogs)
            {
                ((Wrappable)dialog).Remove();
            }

            List<DialogWrapper> savedStoreDialogs = SavedStoreDialogs.ToList();
            foreach (DialogWrapper dialog in savedStoreDialogs)
            {
                ((Wrappable)dialog).Remove();
            }

            List<WorkflowWrapper> workflows = Workflows.ToList();
            foreach (WorkflowWrapper workflow in workflows)
            {
                ((Wrappable)workflow).Remove();
            }

            // Called on the Realm that owns this object, so it must run inside an open write
            // transaction, as it does from the caller's write block.
            Realm.Remove(this);
        }

        /* non-Wrappable methods */

        private async System.Threading.Tasks.Task UpdateCabinetsAndDialogsAsync(System.Threading.CancellationToken token)
        {
            // Fails fast when logged out, and needs the Organization to be already cached under
            // this Id; unlike UpdateWorkflowsAsync, no refetch is tried here.
            Connector conn = Connector.Instance;
            if (!conn.IsLoggedIn) throw new DisconnectedException("Called OrganizationWrapper.UpdatePlatformPropertiesAsync while not logged in.");
            Organization organization = conn.GetCachedObject(this.Id, Platform_ClassName) as Organization;
            if (organization is null) throw new InconsistentObjectStateException("Called OrganizationWrapper.UpdatePlatformPropertiesAsync while Organization is not cached.");
            // Realm objects are tied to the thread and Realm that loaded them, so this reference
            // is taken before any await and resolved inside the DB callback.
            ThreadSafeReference.Object<OrganizationWrapper> organizationReference = ThreadSafeReference.Create(this);

            // Get fileCabinets and dialogs..
            DeserializedHttpResponse<FileCabinets> responseFileCabinets = await PlatformTaskQueue.Instance.QueueTaskAsync(
                (t) => organization.GetFileCabinetsFromFilecabinetsRelationAsync(t),
                token,
                waitAfterRequest: true);
            // The fetched cabinets are kept as a list for the later write and binding steps, and
            // each is cached under its own Id.
            List<FileCabinet> fileCabinets = (responseFileCabinets.Content).FileCabinet;
            fileCabinets.ForEach((fileCabinet) => conn.CacheObject(fileCabinet, fileCabinet.Id));

            DeserializedHttpResponse<DialogInfos> responseDialogs = await PlatformTaskQueue.Instance.QueueTaskAsync(
                (t) => organization.GetDialogInfosFromDialogsRelationAsync(t),
                token,
                waitAfterRequest: true);

            // Dialogs carrying this fixed all-zero Id are dropped before caching and writing, so
            // they never become DialogWrapper entries.
            List<DialogInfo> dialogInfos = responseDialogs.Content.Dialog.Where((dialog) => !dialog.Id.Equals("00000000-0000-0000-0000-000000000000")).ToList();
            dialogInfos.ForEach((dialog) => conn.CacheObject(dialog, dialog.Id, "DialogInfo"));


            // Write everything to DB..
            List<string> createdDialogIds = null;

            // Every write below sits in one transaction, so the organization name, cabinets,
            // dialogs, bindings and saved store cleanup are committed together or not at all.
            await DB.Instance.PerformAsync((realm) =>
            {
                // The wrapper is resolved from the reference in this callback's Realm; all edits
                // go through this instance, not through this.
                OrganizationWrapper organizationWrapper = realm.ResolveReference(organizationReference);
                using (Transaction transaction = realm.BeginWrite())
                {
                    // Write Organization to DB


                    ((Wrappable)organizationWrapper).Update(organization);

                    // Update FileCabinets..

                    {
                        UpdateExtension.UpdateList(organizationWrapper.FileCabinets,
                            remoteList: fileCabinets,
                            remoteItemIdSelector: (remoteItem) => remoteItem.Id,
                            realm: realm,
                           wrapFactory: WrappableFactory.Create<FileCabinetWrapper>);
                    }


                    // Update Dialogs..
                    List<List<string>> changes = UpdateExtension.UpdateList(organizationWrapper.Dialogs,
                            remoteList: dialogInfos,
                            remoteItemIdSelector: (remoteItem) => remoteItem.Id,
                            realm: realm,
                           wrapFactory: WrappableFactory.Create<DialogWrapper>);
                    // The second list returned by UpdateList is kept as the ids of newly created
                    // dialogs, used after the commit to fetch task list counts.
                    createdDialogIds = changes[1];


                    //HANDLE DIALOGS BINDING AND IT'S COLOURS
                    foreach (DialogWrapper dialog in organizationWrapper.Dialogs)
                    {
                        // Matched by Id against the freshly fetched list; dialogs without a match
                        // keep their earlier FileCabinet and Color.
                        DialogInfo platformDialogInfo = dialogInfos.FirstOrDefault((di) => di.Id == dialog.Id);
                        if (platformDialogInfo != null)
                        {
                            // Bind ..
                            FileCabinetWrapper fileCabinet = organizationWrapper.FileCabinets.FirstOrDefault((fc) => fc.Id == platformDialogInfo.FileCabinetId);
                            // If the dialog's FileCabinetId matches no stored cabinet, FileCabinet
                            // becomes null and Color stays as it was.
                            dialog.FileCabinet = fileCabinet;
                            // An existing color wins; only a null color is taken from the cabinet,
                            // e.g. a dialog with no color in a cabinet whose color is set gets
                            // that cabinet color.
                            if (dialog.Color is null) dialog.Color = fileCabinet?.Color;

                        }
                    }

                    //HANDLE STORES BINDING WITH DIALOGS
                    foreach (FileCabinetWrapper fileCabinet in organizationWrapper.FileCabinets)
                    {
                        // Cabinets are bound to their IntellixDialogId only when that id names a
                        // dialog of type Store; otherwise IntellixDialog keeps its earlier value.
                        FileCabinet platformFileCabinet = fileCabinets.FirstOrDefault((f) => f.Id == fileCabinet.Id);

                        if (platformFileCabinet != null)
                            if (!String.IsNullOrEmpty(platformFileCabinet.IntellixDialogId))
                            {
                                DialogWrapper linkedDialog = organizationWrapper.Dialogs.FirstOrDefault((d) => d.Id == platformFileCabinet.IntellixDialogId && d.DialogType == ExtendedDialogTypes.Store);
                                if (linkedDialog != null)
                                {
                                    fileCabinet.IntellixDialog = linkedDialog;
                                }
                            }
                    }

                    //REMOVE SAVED STORE DIALOGS IF THEY ARE NOR CURRENTLY DELIVERED BY USERS LICENSE ORGANANIZATION

                    if (organizationWrapper.SavedStoreDialogs != null && organizationWrapper.SavedStoreDialogs.Count > 0)
                    {
                        // Candidates are collected with ToList first, because the loop removes
                        // them from the same SavedStoreDialogs list it would otherwise enumerate.
                        List<DialogWrapper> candidates = organizationWrapper.SavedStoreDialogs
                                                    .Where((s) => !organizationWrapper.Dialogs.Any((d) => d.Id == s.Id))
                                                    .ToList();
                        foreach (DialogWrapper dialog in candidates)
                        {
                            // Taken out of the list and then deleted from the Realm, so no saved
                            // store dialog is left that Dialogs no longer holds.
                            organizationWrapper.SavedStoreDialogs.Remove(dialog);
                            ((Wrappable)dialog).Remove();
                        }
                    }
                    transaction.Commit();
                }
            });


            // Checked only after the commit, so a cancellation leaves the written data in place
            // and skips only the count fetches below.
            token.ThrowIfCancellationRequested();

            // Update recently created dialogs
            if (createdDialogIds != null && createdDialogIds.Count > 0)
            {
                // Only newly created task list dialogs get their result count fetched; each fetch
                // is awaited in turn.
                foreach (string dialogId in createdDialogIds)
                {
                    // Get dialog..
                    DialogWrapper dialog = this.Dialogs.FirstOrDefault((d) => d.Id == dialogId && d.Type == (int)ExtendedDialogTypes.TaskList);
                    // Created ids that are not of type TaskList are skipped; counts are fetched
                    // one dialog at a time, each awaited before the next.
                    if (dialog != null)
                    {
                        await dialog.UpdateCountResultAsync(token);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the cabinet update, a missing cached Organization is refetched from the service
        /// description and cached before workflows are loaded.
        /// </summary>
        public async System.Threading.Tasks.Task UpdateWorkflowsAsync(System.Threading.CancellationToken token)
        {
            Connector conn = Connector.Instance;
            if (!conn.IsLoggedIn) throw new DisconnectedException("Called OrganizationWrapper.UpdateWorkflowsAsync while not logged in.");

            Organization organization = conn.GetCachedObject(this.Id, Platform_ClassName) as Organization;
            if (organization is null)
            {
                // get organization via requery
                // requery organization tree

                DeserializedHttpResponse<DocuWare.Platform.ServerClient.Organizations> responseOrganizations = await PlatformTaskQueue.Instance.QueueTaskAsync(
                    (t) => conn.ServiceConnection.ServiceDescription.GetOrganizationsFromOrganizationsRelationAsync(t),
                    token,
                    waitAfterRequest: true);

                List<Organization> organizations = responseOrganizations.Content.Organization;
                // Exactly one organization is expected; zero or several throw instead of picking
                // one.
                if (organizations.Count != 1) throw new UnexpectedPlatformResponseException("No or more than one Organisation for an account.");
                organization = organizations[0];
                conn.CacheObject(organization, organization.Id, null);
            };
            ThreadSafeReference.Object<OrganizationWrapper> organizationReference = ThreadSafeReference.Create(this);

            // Get Workflows..
            List<DocuWare.Platform.Bpw.Schemas.Workflow> platformWorkflows = null;
            DocuWare.Platform.Bpw.Schemas.SimpleTasksData simpleTasksData = null;
            List<DocuWare.Platform.ServerClient.Workflow> platformWorkflows7 = null;


            DocuWare.Platform.ServerClient.WorkflowRequests workflowRequests = null;
            int workflowRequestsCount = 0;
            // Assumed true at the start; it is set false only when the older path finds no
            // bpwService link or the catch below maps a 403 or 404 to a missing license.
            TimerTask.Instance.IsWorkflowLicenseInstalled = true;
            try
            {
                // Versions below 700 read workflows and simple tasks through the bpwService chain;
                // 700 and above read workflows and workflow requests straight from the
                // organization.
                if (conn.DocuWareVersion < 700)
                {
                    var wfLink = organization.Links.FirstOrDefault((l) => l.rel == "bpwService");

                    if (wfLink == null)
                    {
                        TimerTask.Instance.IsWorkflowLicenseInstalled = false;
                        // Returning here skips the DB write, so workflows already stored stay as
                        // they are.
                        return;
                    }

                    DocuWare.Services.Http.DeserializedHttpResponse<DocuWare.Platform.Bpw.Schemas.BpwService> responseBpw = await PlatformTaskQueue.Instance.QueueTaskAsync(
                    (t) => organization.GetBpwServiceFromBpwServiceRelationNewAsync(t),
                    token,
                    waitAfterRequest: true);
                    DocuWare.Platform.Bpw.Schemas.BpwService bpwService = responseBpw.Content;

                    var responseUserWorkflows = await PlatformTaskQueue.Instance.QueueTaskAsync(
                        (t) => bpwService.GetUserWorkflowsFromCommonUserRelationAsync(t),
                        token,
                        waitAfterRequest: true);
                    var workflowResult = responseUserWorkflows.Content;

                    // Get Workflows..
                    var responseWorkflows = await PlatformTaskQueue.Instance.QueueTaskAsync(
                        (t) => workflowResult.GetWorkflowsFromWorkflowListRelationAsync(t),
                        token,
                        waitAfterRequest: true);
                    platformWorkflows = responseWorkflows.Content.Workflow;

                    platformWorkflows.ForEach((workflow) => conn.CacheObject(workflow, workflow.Id, null));

                    var responseSimpleTaskData = await PlatformTaskQueue.Instance.QueueTaskAsync(
                        (t) => bpwService.GetSimpleTasksDataFromSimpleTasksRelationAsync(t),
                        token,
                        waitAfterRequest: true);
                    simpleTasksData = responseSimpleTaskData.Content;
                    // Cached under the same fixed key that GetWorkflowIdFromIRelations returns for
                    // SimpleTasksData, so the key and the wrapper Id agree.
                    conn.CacheObject(simpleTasksData, "SimpleTasks_Id");
                }
                else //FOR 70 and above
                {
                    //FOR DW 7+..

                    var responseWorkflows = await PlatformTaskQueue.Instance.QueueTaskAsync(
                                (t) => organization.GetWorkflowsFromWorkflowsRelationAsync(t),
                                token,
                                waitAfterRequest: true);
                    platformWorkflows7 = responseWorkflows.Content.Workflow;
                    platformWorkflows7.ForEach((workflow) => conn.CacheObject(workflow, workflow.Id, null));

                    var responseRequestedTasks = await PlatformTaskQueue.Instance.QueueTaskAsync(
                                (t) => organization.GetWorkflowRequestsFromWorkflowRequestsRelationAsync(t),
                                token,
                                waitAfterRequest: true);
                    // The task count is fetched only when requests are returned; otherwise
                    // workflowRequestsCount stays 0.
                    workflowRequests = responseRequestedTasks.Content;
                    if (workflowRequests != null)
                    {
                        var responseTasksCount = await PlatformTaskQueue.Instance.QueueTaskAsync(
                                    (t) => workflowRequests.GetWorkflowTasksCountFromMyTasksCountRelationAsync(t),
                                    token,
                                    waitAfterRequest: true);
                        DocuWare.Platform.ServerClient.WorkflowTasksCount tasksCount = responseTasksCount.Content;
                        workflowRequestsCount = tasksCount.Count;
                    }
                    // Cached under the same fixed key that GetWorkflowIdFromIRelations returns for
                    // WorkflowRequests.
                    conn.CacheObject(workflowRequests, "WorkflowRequests_Id");
                }

                // Write everything to DB
                await DB.Instance.PerformAsync((realm) =>
                {
                    OrganizationWrapper organizationWrapper = realm.ResolveReference(organizationReference);

                    using (Transaction transaction = realm.BeginWrite())
                    {
                        // Update Workflows..
                        var workflowRemotes = new List<IRelationsWithProxy>();
                        // Builds one mixed remote list: real workflows plus one summary entry,
                        // which is added only when its count is above zero, so a zero count leaves
                        // that entry out of the remote list.
                        if (conn.DocuWareVersion >= 700)
                        {
                            workflowRemotes.AddRange(platformWorkflows7);
                            if (workflowRequests != null && workflowRequestsCount > 0)
                                workflowRemotes.Add(workflowRequests);
                        }
                        else
                        {
                            workflowRemotes.AddRange(platformWorkflows);
                            if (simpleTasksData != null && simpleTasksData.Count > 0)
                                workflowRemotes.Add(simpleTasksData);
                        }
                        // Ids come from GetWorkflowIdFromIRelations, so the summary entries are
                        // matched by their fixed keys while real workflows use their own Ids.
                        organizationWrapper.Workflows.UpdateList(
                                    remoteList: workflowRemotes,
                                    remoteItemIdSelector: (remoteItem) => GetWorkflowIdFromIRelations(remoteItem),
                                    realm: realm,
                                    wrapFactory: WrappableFactory.Create<WorkflowWrapper>);

                        // Bind Workflows..
                        foreach (WorkflowWrapper workflow in organizationWrapper.Workflows)
                        {
                            // The requests entry carries the count fetched earlier; the simple
                            // tasks entry gets no binding; every other workflow is linked to a
                            // cabinet.
                            if (workflow.Id == "WorkflowRequests_Id")
                            {
                                workflow.TasksCount = workflowRequestsCount;
                            }
                            else if (workflow.Id != "SimpleTasks_Id")
                            {
                                string fileCabinetId = null;
                                if (conn.DocuWareVersion >= 700)
                                {
                                    DocuWare.Platform.ServerClient.Workflow platformWorkflow = platformWorkflows7.FirstOrDefault((w) => w.Id == workflow.Id);
                                    fileCabinetId = platformWorkflow?.FileCabinetId;
                                }
                                else
                                {
                                    DocuWare.Platform.Bpw.Schemas.Workflow platformWorkflow = platformWorkflows.FirstOrDefault((w) => w.Id == workflow.Id);
                                    fileCabinetId = platformWorkflow?.FileCabinetId;
                                }
                                // A null FileCabinetId leaves the current binding unchanged; an id
                                // with no stored cabinet sets FileCabinet to null.
                                if (fileCabinetId != null)
                                {
                                    FileCabinetWrapper fileCabinet = organizationWrapper.FileCabinets.FirstOrDefault((fc) => fc.Id == fileCabinetId);
                                    workflow.FileCabinet = fileCabinet;
                                }
                            }
                        }
                        transaction.Commit();
                    }
                });
                // As in the cabinet update, cancellation is checked only after the workflows were
                // committed.
                token.ThrowIfCancellationRequested();
            }
            catch (Exception ex)
            {
                if (ex is DocuWare.Services.Http.Client.HttpClientRequestException)
                {
                    DocuWare.Services.Http.Client.HttpClientRequestException httpException = ex as DocuWare.Services.Http.Client.HttpClientRequestException;
                    // && binds before ||, so this reads (403 and version 701 or later) or 404;
                    // e.g. a 403 on version 700 is rethrown, while a 404 on any version marks the
                    // license as missing.
                    if (httpException.Error.StatusCode == 403 && conn.DocuWareVersion >= 701 || httpException.Error.StatusCode == 404)
                    {
                        TimerTask.Instance.IsWorkflowLicenseInstalled = false;
                    }
                    else {
                        // Any other HTTP status, and every non-HTTP exception below, propagates to
                        // the caller.
                        throw ex;
                    }
                }
                else
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Maps each remote item to the Id its WorkflowWrapper is stored under: real workflows of
        /// either schema use their own Id, the two summary types use fixed keys. Any other type
        /// yields null.
        /// </summary>
        private string GetWorkflowIdFromIRelations(IRelationsWithProxy item)
        {
            if (item is DocuWare.Platform.ServerClient.Workflow) {
                return (item as DocuWare.Platform.ServerClient.Workflow).Id;
            }
            if (item is DocuWare.Platform.ServerClient.WorkflowRequests) {
                return "WorkflowRequests_Id";
            }
            if (item is DocuWare.Platform.Bpw.Schemas.Workflow)
            {
                return (item as DocuWare.Platform.Bpw.Schemas.Workflow).Id;
            }
            if (item is DocuWare.Platform.Bpw.Schemas.SimpleTasksData)
            {
                return "SimpleTasks_Id";
            }
            return null;
        }
    }
}
