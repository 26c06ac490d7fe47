/*
 * Keeps a Realm-stored copy of one DocuWare workflow task list and loads its tasks from the server
 * in chunks. Init or Update fills a wrapper from one of four platform objects: two workflow
 * schemas, a request list or a simple task list. The matching platform object is kept in the
 * Connector cache, keyed by Id and class name. UpdatePlatformPropertiesAsync clears the stored
 * tasks, rebuilds the column definitions and loads the first chunk; each later FetchNextChunkAsync
 * call appends up to Task_Chunk_Size tasks with their documents. When the cached platform object
 * is missing, RestorePlatformObjectsAsync fetches it again through the organization, and every
 * database write runs in its own transaction inside DB.Instance.PerformAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Realms;

using DocuWare.Services.Http.Client;

using Mobile4.Connect;
using Mobile4.ErrorHandling;

namespace Mobile4.PlatformWrappers
{
    /// <summary>
    /// Realm object for one workflow, or for one of the two pseudo-workflows identified by
    /// SimpleTasks_Id and WorkflowRequests_Id. It also serves as a paged result list whose items
    /// are the documents of its tasks.
    /// </summary>
    public class WorkflowWrapper : RealmObject, Wrappable, IResultList
    {
        /// <summary>
        /// Sets identity and counters from whichever of the four supported platform types is
        /// passed; any other type throws ArgumentException. The two workflow schemas name their
        /// counters and timestamps differently (TaskCount/TimeStamp versus
        /// TasksCount/AccessDateTime), so each gets its own branch.
        /// </summary>
        void Wrappable.Init(object platformObj)
        {
            if (platformObj is DocuWare.Platform.ServerClient.Workflow)
            {
                var platformWorkflow = platformObj as DocuWare.Platform.ServerClient.Workflow;
                Id = platformWorkflow.Id;
                Name = platformWorkflow.Name;
                TasksCount = platformWorkflow.TaskCount;
                AccessDateTime = platformWorkflow.TimeStamp;
            }
            else if (platformObj is DocuWare.Platform.Bpw.Schemas.Workflow)
            {
                var platformWorkflow = platformObj as DocuWare.Platform.Bpw.Schemas.Workflow;
                Id = platformWorkflow.Id;
                Name = platformWorkflow.Name;
                TasksCount = platformWorkflow.TasksCount;
                AccessDateTime = platformWorkflow.AccessDateTime;
            }
            else if (platformObj is DocuWare.Platform.ServerClient.WorkflowRequests)
            {
                // A request list has no id, name or count of its own, so the fixed
                // WorkflowRequests_Id is used for both Id and Name and the access time is the
                // local clock. TasksCount is left untouched here; FetchNextChunkAsync sets it
                // later from a separate count request.
                Id = WorkflowRequests_Id;
                Name = WorkflowRequests_Id;
                AccessDateTime = DateTime.Now;
            }
            else if (platformObj is DocuWare.Platform.Bpw.Schemas.SimpleTasksData)
            {
                var platformSimpleTasksData = platformObj as DocuWare.Platform.Bpw.Schemas.SimpleTasksData;
                // Simple tasks likewise get the fixed SimpleTasks_Id as Id and Name, but the
                // platform object carries a count and a timestamp.
                Id = SimpleTasks_Id;
                Name = SimpleTasks_Id;
                TasksCount = platformSimpleTasksData.Count;
                AccessDateTime = platformSimpleTasksData.AccessDateTime;
            }
            else
                throw new ArgumentException("Called WrappableFactory.Create<WorkflowWrapper> with an argument that is neither Workflow, WorkflowRequests nor SimpleTasksData.");
        }

        /// <summary>
        /// Server id of the workflow, or one of the two fixed pseudo ids. The lookups in this class
        /// compare it against those constants to choose how tasks are fetched.
        /// </summary>
        [Preserve]
        public string Id { get; set; }

        /// <summary>
        /// Same type dispatch as Init but never changes Id, so an existing row keeps its identity
        /// while name, count and timestamp are refreshed. Unsupported types throw
        /// ArgumentException.
        /// </summary>
        void Wrappable.Update(object platformObj)
        {
            if (platformObj is DocuWare.Platform.ServerClient.Workflow)
            {
                var platformWorkflow = platformObj as DocuWare.Platform.ServerClient.Workflow;
                Name = platformWorkflow.Name;
                TasksCount = platformWorkflow.TaskCount;
                AccessDateTime = platformWorkflow.TimeStamp;
            }
            else if (platformObj is DocuWare.Platform.Bpw.Schemas.Workflow)
            {
                var platformWorkflow = platformObj as DocuWare.Platform.Bpw.Schemas.Workflow;
                Name = platformWorkflow.Name;
                TasksCount = platformWorkflow.TasksCount;
                AccessDateTime = platformWorkflow.AccessDateTime;
            }
            else if (platformObj is DocuWare.Platform.ServerClient.WorkflowRequests)
            {
                // Only the access time is refreshed for request lists; FetchNextChunkAsync
                // overwrites TasksCount right after calling Update in that case.
                AccessDateTime = DateTime.Now;
            }
            else if (platformObj is DocuWare.Platform.Bpw.Schemas.SimpleTasksData)
            {
                var platformSimpleTasksData = platformObj as DocuWare.Platform.Bpw.Schemas.SimpleTasksData;
                TasksCount = platformSimpleTasksData.Count;
                AccessDateTime = platformSimpleTasksData.AccessDateTime;
            }
            else
                throw new ArgumentException("Called WorkflowWrapper.Update with an argument that is neither Workflow, WorkflowRequests nor SimpleTasksData.");
        }

        /// <summary>
        /// Full refresh: requires a login, drops all stored tasks, rebuilds ColumnsDefinition,
        /// resets the cached task page and loads the first chunk again. Cancellation is checked
        /// only after each committed write, so a cancelled call can leave the tasks cleared and the
        /// columns already replaced.
        /// </summary>
        async Task Wrappable.UpdatePlatformPropertiesAsync(CancellationToken token)
        {
            var conn = Connector.Instance;
            if (!conn.IsLoggedIn)
                throw new DisconnectedException("Called WorkflowWrapper.UpdatePlatformPropertiesAsync while not logged in.");

            // Tasks are cleared first, so the chunk loaded at the end starts at index 0 and cannot
            // mix with rows sorted under the old column definition.
            await ClearTasksAsync(token);

            // The two pseudo-workflows get a fixed, locally built set of four columns in place of
            // a server column definition.
            if (Id == SimpleTasks_Id)
            {
                // SimpleTasksData workflow: fields cannot be updated dynamically, because minor fields like Application Name or Entry Date are not returned by the server in this case.
                // Simulate a ColumnDefinitions platform object instead.

                var platformColumnsDefinition = new DocuWare.Platform.Bpw.Schemas.ColumnDefinitions { Columns = new List<DocuWare.Platform.Bpw.Schemas.Column>() };
                // Builds one Bpw column per WorkflowRequestTaskField value; the switch sets the
                // property name, localized label and type string that
                // CreateWorkflowColumnsDefinitionWrapper later maps to a value type.
                foreach (var value in Enum.GetValues(typeof(WorkflowRequestTaskField)))
                {
                    var column = new DocuWare.Platform.Bpw.Schemas.Column();
                    if (value is WorkflowRequestTaskField)
                    {
                        var field = (WorkflowRequestTaskField)value;
                        switch (field)
                        {
                            case WorkflowRequestTaskField.Document:
                                column.PropertyName = "WF_DOCUMENTNAME";
                                column.DisplayLabel = Mobile4.Droid.Localization.StringResources.request_field_document;
                                column.ColumnType = "Text";
                                break;
                            case WorkflowRequestTaskField.Subject:
                                column.PropertyName = "WF_TASKNAME";
                                column.DisplayLabel = Mobile4.Droid.Localization.StringResources.request_field_subject;
                                column.ColumnType = "Text";
                                break;
                            case WorkflowRequestTaskField.Started:
                                column.PropertyName = "WF_STARTED";
                                column.DisplayLabel = Mobile4.Droid.Localization.StringResources.request_field_started;
                                column.ColumnType = "DateTime";
                                break;
                            case WorkflowRequestTaskField.AssignedBy:
                                column.PropertyName = "WF_ASSIGEDBY";
                                column.DisplayLabel = Mobile4.Droid.Localization.StringResources.request_field_assigned_by;
                                column.ColumnType = "Text";
                                break;
                        }
                    }
                    // The column is appended whether or not the switch matched, so the column
                    // count equals the number of enum values.
                    platformColumnsDefinition.Columns.Add(column);
                }

                // The write runs in the realm handed to the PerformAsync callback, which may be on
                // another thread; a Realm object cannot be used there directly, so it is passed as
                // a ThreadSafeReference and resolved inside.
                var workflowReference = ThreadSafeReference.Create(this);
                await DB.Instance.PerformAsync((realm) =>
                {
                    var workflow = realm.ResolveReference(workflowReference);
                    using (var transaction = realm.BeginWrite())
                    {
                        // UpdateWorkflowColumnsDefinitionWrapper replaces the stored columns but
                        // keeps a user-chosen sort order if the marker entry is present; it must
                        // run inside this write transaction because it adds and removes Realm
                        // objects.
                        workflow.UpdateWorkflowColumnsDefinitionWrapper(platformColumnsDefinition);
                        transaction.Commit();
                    }
                });
                // Checked only after the commit, so a cancellation never rolls back the column
                // update.
                token.ThrowIfCancellationRequested();
            }
            else if (Id == WorkflowRequests_Id)
            {
                // WorkflowRequests: fields cannot be updated dynamically, because minor fields like Document or Assigned By are not returned by the server in this case.
                // Simulate a ColumnsDefinition platform object instead.

                var platformColumnsDefinition = new DocuWare.Platform.ServerClient.ColumnsDefinition { Column = new List<DocuWare.Platform.ServerClient.Column>() };
                // Same four fixed columns as above, built in the ServerClient schema, which uses
                // Id/Label and enum types in place of the Bpw property name and type string.
                foreach (var value in Enum.GetValues(typeof(WorkflowRequestTaskField)))
                {
                    var column = new DocuWare.Platform.ServerClient.Column();
                    if (value is WorkflowRequestTaskField)
                    {
                        var field = (WorkflowRequestTaskField)value;
                        switch (field)
                        {
                            case WorkflowRequestTaskField.Document:
                                column.Id = "WF_DOCUMENTNAME";
                                column.Label = Mobile4.Droid.Localization.StringResources.request_field_document;
                                column.ColumnType = DocuWare.Platform.ServerClient.ColumnTypeEnum.Text;
                                column.ColumnValueType = DocuWare.Platform.ServerClient.ColumnValueTypeEnum.Text;
                                break;
                            case WorkflowRequestTaskField.Subject:
                                column.Id = "WF_TASKNAME";
                                column.Label = Mobile4.Droid.Localization.StringResources.request_field_subject;
                                column.ColumnType = DocuWare.Platform.ServerClient.ColumnTypeEnum.Text;
                                column.ColumnValueType = DocuWare.Platform.ServerClient.ColumnValueTypeEnum.Text;
                                break;
                            case WorkflowRequestTaskField.Started:
                                column.Id = "WF_STARTED";
                                column.Label = Mobile4.Droid.Localization.StringResources.request_field_started;
                                column.ColumnType = DocuWare.Platform.ServerClient.ColumnTypeEnum.DateTime;
                                column.ColumnValueType = DocuWare.Platform.ServerClient.ColumnValueTypeEnum.DateTime;
                                break;
                            case WorkflowRequestTaskField.AssignedBy:
                                column.Id = "WF_ASSIGEDBY";
                                column.Label = Mobile4.Droid.Localization.StringResources.request_field_assigned_by;
                                column.ColumnType = DocuWare.Platform.ServerClient.ColumnTypeEnum.Text;
                                column.ColumnValueType = DocuWare.Platform.ServerClient.ColumnValueTypeEnum.Text;
                                break;
                        }
                    }
                    platformColumnsDefinition.Column.Add(column);
                }

                var workflowReference = ThreadSafeReference.Create(this);
                await DB.Instance.PerformAsync((realm) =>
                {
                    var workflow = realm.ResolveReference(workflowReference);
                    using (var transaction = realm.BeginWrite())
                    {
                        // The ServerClient ColumnsDefinition branch of
                        // CreateWorkflowColumnsDefinitionWrapper reads the Column list and its
                        // Sort list.
                        workflow.UpdateWorkflowColumnsDefinitionWrapper(platformColumnsDefinition);
                        transaction.Commit();
                    }
                });
                token.ThrowIfCancellationRequested();
            }
            else
            {
                // Regular workflows on servers reporting a version below 700 skip this step; their
                // columns arrive with each task page in FetchNextChunkAsync.
                if (conn.DocuWareVersion >= 700)
                {
                    // Update task columns and sort order by fetching the full platform workflow.
                    var platformWorkflow = conn.GetCachedObject(Id, Platform_ClassName) as DocuWare.Platform.ServerClient.Workflow;
                    // A cache miss triggers one restore attempt; a second miss ends the refresh
                    // with ObjectGoneException before any task is fetched.
                    if (platformWorkflow == null)
                    {
                        // The workflow has been refreshed recently. Try again in case the platform request has been dispatched in GetWorkflowsWithCountAsync. If the platform workflow still could not be retrieved,
                        // it means that the last task has been confirmed by another user, and the workflow no longer exists on the server.
                        await RestorePlatformObjectsAsync(token);
                        platformWorkflow = conn.GetCachedObject(Id, Platform_ClassName) as DocuWare.Platform.ServerClient.Workflow;
                        if (platformWorkflow == null)
                        {
                            // The workflow has been already refreshed, so there cannot be more than a single tasks left by the platform. It has been already confirmed by another user, or is being processed on the MyTasks page.
                            // Set the message code to missing decision to prevent an error message if the user taps twice on the last task, or sees the workflows page right after the task has been confirmed in MyTasks.
                            throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Decision, "Called WorkflowWrapper.UpdatePlatformPropertiesAsync for a workflow that does not exist on the server (last task has been already confirmed by another user).");
                        }
                    }

                    // The cached workflow may be the short form from a list, so its self relation
                    // is followed to get the full object with its ColumnDefinition.
                    var r = await PlatformTaskQueue.Instance.QueueTaskAsync((t) => platformWorkflow.GetWorkflowFromSelfRelationAsync(t), token, true);
                    var completePlatformWorkflow = r.Content;
                    // The short form is dropped and the full workflow cached under the same Id, so
                    // later lookups by Platform_ClassName return the object with columns.
                    conn.ClearFromCache(Platform_ClassName, Id);
                    conn.CacheObject(completePlatformWorkflow, Id);
                    var workflowReference = ThreadSafeReference.Create(this);
                    await DB.Instance.PerformAsync((realm) =>
                    {
                        var workflow = realm.ResolveReference(workflowReference);
                        using (var transaction = realm.BeginWrite())
                        {
                            // Uses the ServerClient columns and Sort list returned by the server,
                            // unless a stored marker entry makes the existing sort order win.
                            workflow.UpdateWorkflowColumnsDefinitionWrapper(completePlatformWorkflow.ColumnDefinition);
                            transaction.Commit();
                        }
                    });
                    token.ThrowIfCancellationRequested();
                }
            }

            // Removing the cached WorkflowTasks page makes FetchNextChunkAsync post a fresh query
            // from index 0 instead of following the next link of the old page.
            conn.ClearFromCache(Platform_ClassName_Tasks, Id);
            // Loads the first chunk into the now empty Tasks list.
            await FetchNextChunkAsync(token);
        }

        /// <summary>
        /// Deletes this workflow, its column definition and each task through the task's own
        /// Remove. Realm only allows removals inside a write transaction, so the caller must
        /// already hold one.
        /// </summary>
        public void Remove()
        {
            RemoveWorkflowColumnsDefinitionWrapper();

            // The list is copied and cleared before the tasks are removed, so no removal happens
            // while Tasks is being enumerated.
            var tasks = Tasks.ToList();
            Tasks.Clear();
            foreach (var taskWrapper in tasks)
                ((Wrappable)taskWrapper).Remove();

            // Removed last, because the steps above read ColumnsDefinition and Tasks from this
            // object.
            Realm.Remove(this);
        }

        [Preserve]
        public string Name { get; set; }

        /// <summary>
        /// Not stored by Realm; returns the document of the task at the given position among the
        /// loaded tasks and throws for an index outside them.
        /// </summary>
        [Ignored]
        public DocumentWrapper this[int index] => Tasks[index].Document;

        /// <summary>
        /// The server-side total, which may exceed the number of loaded tasks.
        /// </summary>
        public int Count => TasksCount;

        /// <summary>
        /// Each loaded task is turned into a result item using the current column definition, so
        /// the columns decide which values appear.
        /// </summary>
        public List<ResultItem> Results => Tasks.Select((wft) => wft.ResultItem(ColumnsDefinition)).ToList();
        public int ResultsCount => Tasks.Count;
        /// <summary>
        /// Example: TasksCount 45 with 40 tasks loaded gives true; after the next chunk of 5 it
        /// turns false.
        /// </summary>
        public bool HasMoreResults => TasksCount > Tasks.Count;

        /// <summary>
        /// Appends the next chunk of tasks, fetching the cached platform object first and restoring
        /// it if the cache has lost it. The fetch path depends on the pseudo id and on whether the
        /// server version is at least 700, giving four variants that share one pattern: query a
        /// page, fetch each document, then add task wrappers in one transaction.
        /// </summary>
        public async Task FetchNextChunkAsync(CancellationToken token)
        {
            var conn = Connector.Instance;
            if (!conn.IsLoggedIn)
                throw new DisconnectedException("Called WorkflowWrapper.FetchTasksChunkAsync while not logged in.");

            ThreadSafeReference.Object<WorkflowWrapper> workflowReference = null;
            // Each kind of platform object is cached under its own class name, so the lookup key
            // depends on the pseudo id.
            var cachedPlatformWorkflow = Id switch
            {
                SimpleTasks_Id => conn.GetCachedObject(Id, SimpleTasks_Platform_ClassName),
                WorkflowRequests_Id => conn.GetCachedObject(Id, WorkflowRequests_Platform_ClassName),
                _ => conn.GetCachedObject(Id, Platform_ClassName)
            };

            // A missing cache entry means the stored tasks may no longer match the server, so they
            // are dropped before the object is fetched again.
            if (cachedPlatformWorkflow == null)
            {
                await ClearTasksAsync(token);

                // The workflow has been refreshed recently. Try again in case the platform request has been dispatched in GetWorkflowsWithCountAsync. If the platform workflow still could not be retrieved,
                // it means that the last task has been confirmed by another user, and the workflow no longer exists on the server.
                await RestorePlatformObjectsAsync(token);

                // Stays 0 unless the request list is found and its count is fetched below.
                int workflowRequestsCount = 0;
                if (Id == SimpleTasks_Id)
                    cachedPlatformWorkflow = conn.GetCachedObject(Id, SimpleTasks_Platform_ClassName);
                else if (Id == WorkflowRequests_Id)
                {
                    cachedPlatformWorkflow = conn.GetCachedObject(Id, WorkflowRequests_Platform_ClassName);
                    if (cachedPlatformWorkflow != null)
                    {
                        // A request list carries no task count, so the count is fetched from a
                        // separate relation and applied after Update.
                        var r = await PlatformTaskQueue.Instance.QueueTaskAsync((t) => (cachedPlatformWorkflow as DocuWare.Platform.ServerClient.WorkflowRequests).GetWorkflowTasksCountFromMyTasksCountRelationAsync(t), token, true);
                        var taskCount = r.Content;
                        workflowRequestsCount = taskCount.Count;
                    }
                }
                else
                    cachedPlatformWorkflow = conn.GetCachedObject(Id, Platform_ClassName);

                // Found after restore: the wrapper's name, count and time are refreshed from the
                // new platform object in one transaction.
                if (cachedPlatformWorkflow != null)
                {
                    workflowReference = ThreadSafeReference.Create(this);
                    await DB.Instance.PerformAsync((realm) =>
                    {
                        var workflow = realm.ResolveReference(workflowReference);
                        using (var transaction = realm.BeginWrite())
                        {
                            ((Wrappable)workflow).Update(cachedPlatformWorkflow);

                            // Overrides the count for request lists; for the other kinds Update
                            // has already taken it from the platform object.
                            if (workflow.Id == WorkflowRequests_Id)
                                workflow.TasksCount = workflowRequestsCount;

                            transaction.Commit();
                        }
                    });
                    token.ThrowIfCancellationRequested();
                }
                else
                {
                    // Still missing after restore: tasks are cleared again before the exception,
                    // so the list shows nothing instead of stale rows.
                    await ClearTasksAsync(token);

                    // The workflow has been already refreshed, so there cannot be more than a single tasks left by the platform. It has been already confirmed by another user, or is being processed on the MyTasks page.
                    // Set the message code to missing decision to prevent an error message if the user taps twice on the last task, or sees the workflows page right after the task has been confirmed in MyTasks.
                    throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Decision, "Called WorkflowWrapper.FetchTasksChunkAsync for a workflow that does not exist on the server (last task has been already confirmed by another user).");
                }
            }

            // Nothing is fetched once all counted tasks are loaded; a TasksCount of 0 also ends
            // here.
            if (Tasks.Count < TasksCount)
            {
                // Example: TasksCount 45 and 20 loaded gives 25 remaining, so the query asks for
                // 20; the next call has 5 remaining and asks for 5.
                int remainingTasksCount = TasksCount - Tasks.Count;
                // Holds the fetched document per task id, or null when the document no longer
                // exists, until the task wrappers are created inside the transaction. Task ids
                // within one chunk must be unique, since Add throws on a repeated key.
                var taskDocumentMap = new Dictionary<string, DocuWare.Platform.ServerClient.Document>();

                if (conn.DocuWareVersion >= 700)
                {
                    // Entries with a null field are the marker kept by the sort methods and are
                    // not sent; the stored int direction is cast back to the platform enum.
                    var sorting = ColumnsDefinition?.SortOrder?.Where((sortOrder) => sortOrder.Field != null).Select((sortOrder) => new DocuWare.Platform.ServerClient.ColumnSortOrder { ColumnId = sortOrder.Field, Direction = (DocuWare.Platform.ServerClient.SortDirection)sortOrder.SortDirection }).ToList();
                    // Request tasks may come from many file cabinets, so each task carries its own
                    // cabinet id.
                    if (Id == WorkflowRequests_Id)
                    {
                        var platformWorkflowRequests = cachedPlatformWorkflow as DocuWare.Platform.ServerClient.WorkflowRequests;
                        // The ServerClient query counts from zero: with 20 tasks loaded, Start is
                        // 20 and the server returns items 20 to 39. An empty sort list is sent as
                        // null so the server applies its own order.
                        var tasksQuery = new DocuWare.Platform.ServerClient.TasksQuery
                        {
                            Start = Tasks.Count,
                            Count = remainingTasksCount > Task_Chunk_Size ? Task_Chunk_Size : remainingTasksCount,
                            SortOrder = sorting != null && sorting.Any() ? sorting : null
                        };
                        // Only the request lists queue this POST; regular workflows below reuse a
                        // next link when one is cached.
                        var r = await PlatformTaskQueue.Instance.QueueTaskAsync((t) => platformWorkflowRequests.PostToMyTasksRelationForRequestTasksAsync(t, tasksQuery), token, true);
                        var requestTasks = r.Content;
                        // An empty or missing page ends the call without any write, so TasksCount
                        // stays above Tasks.Count and HasMoreResults stays true.
                        if (requestTasks?.Task != null && requestTasks.Task.Count > 0)
                        {
                            foreach (var task in requestTasks.Task)
                            {
                                try
                                {
                                    // Each task's document is fetched by document id and the
                                    // task's own cabinet id before any write, so no network call
                                    // happens inside the transaction.
                                    var r2 = await PlatformTaskQueue.Instance.QueueTaskAsync((t) => DocuWare.Platform.ServerClient.SchemaExtensions.GetFromDocumentForDocumentAsync(conn.ServiceConnection, t, task.DocId, task.FcGuid), token, true);
                                    var platformDocument = r2.Content;
                                    conn.CacheObject(task, task.Id);
                                    taskDocumentMap.Add(task.Id, platformDocument);
                                }
                                catch (HttpClientRequestException e)
                                {
                                    // A document missing on the server is not an error: the task
                                    // is kept and gets no document. Any other request failure
                                    // stops the chunk before anything is written.
                                    if (e is HttpClientRequestException requestException && (int)requestException.StatusCode == 404 &&
                                        requestException.Error != null && requestException.Error.InternalCode == 2001) // DLLERR_DOCUMENTNOTFOUND
                                    {
                                        conn.CacheObject(task, task.Id);
                                        taskDocumentMap.Add(task.Id, null);
                                    }
                                    else
                                        throw e;
                                }
                            }

                            // All tasks of the chunk are added in one transaction, so either the
                            // whole page appears or none of it.
                            workflowReference = ThreadSafeReference.Create(this);
                            await DB.Instance.PerformAsync((realm) =>
                            {
                                var workflowWrapper = realm.ResolveReference(workflowReference);
                                // Looks up the organization whose workflow list holds this
                                // workflow, to resolve each task's file cabinet by id; without it
                                // the tasks get no cabinet and no document.
                                var orgWrapper = realm.All<OrganizationWrapper>().ToList().FirstOrDefault((o) => o.Workflows != null && o.Workflows.FirstOrDefault((w) => w.IsValid && w.Equals(workflowWrapper)) != null);

                                using (var transaction = realm.BeginWrite())
                                {
                                    foreach (var task in requestTasks.Task)
                                    {
                                        var taskWrapper = WrappableFactory.Create<WorkflowTaskWrapper>(realm, task);
                                        // A cabinet id not present in the organization gives a
                                        // null cabinet, and AssignDocumentToTask then sets no
                                        // document.
                                        var fileCabinetWrapper = orgWrapper != null ? orgWrapper.FileCabinets.FirstOrDefault((fc) => fc.Id == task.FcGuid) : null;
                                        taskWrapper.RequestTask.FileCabinet = fileCabinetWrapper;
                                        workflowWrapper.Tasks.Add(taskWrapper);

                                        // Tasks whose document request failed with another error
                                        // never reach here; missing keys and stored nulls both
                                        // lead to no document.
                                        var platformDocument = taskDocumentMap.ContainsKey(taskWrapper.Id) ? taskDocumentMap[taskWrapper.Id] : null;
                                        workflowWrapper.AssignDocumentToTask(taskWrapper, fileCabinetWrapper, platformDocument);
                                    }

                                    // Raising the count to the loaded number keeps HasMoreResults
                                    // false and Count consistent when the server returned more
                                    // than it counted earlier.
                                    if (workflowWrapper.Tasks.Count > workflowWrapper.TasksCount)
                                    {
                                        // More tasks were returned than counted - update the counter.
                                        workflowWrapper.TasksCount = workflowWrapper.Tasks.Count;
                                    }

                                    transaction.Commit();
                                }
                            });
                            token.ThrowIfCancellationRequested();
                        }
                    }
                    else
                    {
                        // Without a cached task page, or once the cached page has no next link, a
                        // new query is posted starting at the loaded count; otherwise the next
                        // link of the cached page is followed.
                        if (!(conn.GetCachedObject(Id, Platform_ClassName_Tasks) is DocuWare.Platform.ServerClient.WorkflowTasks workflowTasks) || workflowTasks.NextRelationLink == null)
                        {
                            var platformWorkflow = cachedPlatformWorkflow as DocuWare.Platform.ServerClient.Workflow;
                            var tasksQuery = new DocuWare.Platform.ServerClient.TasksQuery
                            {
                                Start = Tasks.Count,
                                Count = remainingTasksCount > Task_Chunk_Size ? Task_Chunk_Size : remainingTasksCount,
                                SortOrder = sorting != null && sorting.Any() ? sorting : null
                            };
                            // Same zero-based Start and chunk size rule as the request-list query.
                            var r = await PlatformTaskQueue.Instance.QueueTaskAsync((t) => platformWorkflow.PostToTasksRelationForWorkflowTasksAsync(t, tasksQuery), token, true);
                            workflowTasks = r.Content;
                        }
                        else
                        {
                            // Following the next link lets the server continue its own paging
                            // instead of recomputing Start.
                            var r = await PlatformTaskQueue.Instance.QueueTaskAsync((t) => workflowTasks.GetWorkflowTasksFromNextRelationAsync(t), token, true);
                            workflowTasks = r.Content;
                        }

                        // The page is cached under the workflow Id so the next call can follow its
                        // next link; UpdatePlatformPropertiesAsync removes it to restart paging.
                        conn.CacheObject(workflowTasks, Id);

                        if (workflowTasks?.Task != null && workflowTasks.Task.Count > 0)
                        {
                            // All tasks of a regular workflow share this workflow's file cabinet;
                            // a null cabinet yields a null id in the document request.
                            string fileCabinetId = FileCabinet?.Id;
                            foreach (var task in workflowTasks.Task)
                            {
                                try
                                {
                                    // Same document fetch and missing-document rule as for request
                                    // tasks.
                                    var r2 = await PlatformTaskQueue.Instance.QueueTaskAsync((t) => DocuWare.Platform.ServerClient.SchemaExtensions.GetFromDocumentForDocumentAsync(conn.ServiceConnection, t, task.DocId, fileCabinetId), token, true);
                                    var platformDocument = r2.Content;
                                    conn.CacheObject(task, task.Id);
                                    taskDocumentMap.Add(task.Id, platformDocument);
                                }
                                catch (HttpClientRequestException e)
                                {
                                    if (e is HttpClientRequestException requestException && (int)requestException.StatusCode == 404 &&
                                        requestException.Error != null && requestException.Error.InternalCode == 2001) // DLLERR_DOCUMENTNOTFOUND
                                    {
                                        conn.CacheObject(task, task.Id);
                                        taskDocumentMap.Add(task.Id, null);
                                    }
                                    else
                                        throw e;
                                }
                            }

                            workflowReference = ThreadSafeReference.Create(this);
                            await DB.Instance.PerformAsync((realm) =>
                            {
                                var workflowWrapper = realm.ResolveReference(workflowReference);
                                using (var transaction = realm.BeginWrite())
                                {
                                    foreach (var task in workflowTasks.Task)
                                    {
                                        var taskWrapper = WrappableFactory.Create<WorkflowTaskWrapper>(realm, task);
                                        workflowWrapper.Tasks.Add(taskWrapper);

                                        var platformDocument = taskDocumentMap.ContainsKey(taskWrapper.Id) ? taskDocumentMap[taskWrapper.Id] : null;
                                        // The workflow's own cabinet is used for every task,
                                        // unlike the per-task lookup for request and simple tasks.
                                        workflowWrapper.AssignDocumentToTask(taskWrapper, workflowWrapper.FileCabinet, platformDocument);
                                    }

                                    if (workflowWrapper.Tasks.Count > workflowWrapper.TasksCount)
                                    {
                                        // More tasks were returned than counted - update the counter.
                                        workflowWrapper.TasksCount = workflowWrapper.Tasks.Count;
                                    }

                                    transaction.Commit();
                                }
                            });
                            token.ThrowIfCancellationRequested();
                        }
                    }
                }
                else
                {
                    // Servers below version 700 use the Bpw sort type, built with
                    // SortedField.Create; marker entries with a null field are again left out.
                    var sorting = ColumnsDefinition?.SortOrder?.Where((sortOrder) => sortOrder.Field != null).Select((sortOrder) => DocuWare.Platform.ServerClient.SortedField.Create(sortOrder.Field, (DocuWare.Platform.ServerClient.SortDirection)sortOrder.SortDirection)).ToList();
                    if (Id == SimpleTasks_Id)
                    {
                        var platformSimpleTasksData = cachedPlatformWorkflow as DocuWare.Platform.Bpw.Schemas.SimpleTasksData;
                        // The Bpw query counts from one: with 20 tasks loaded, Start is 21.
                        var tasksQuery = new DocuWare.Platform.Bpw.Schemas.TaskQuery
                        {
                            Start = Tasks.Count + 1,
                            Count = remainingTasksCount > Task_Chunk_Size ? Task_Chunk_Size : remainingTasksCount,
                            SortOrder = sorting != null && sorting.Any() ? sorting : null
                        };
                        var r = await PlatformTaskQueue.Instance.QueueTaskAsync((t) => platformSimpleTasksData.PostToTasksRelationForSimpleTaskListItemsAsync(t, tasksQuery), token, true);
                        var simpleTasks = r.Content;
                        if (simpleTasks?.SimpleTaskListItem != null && simpleTasks.SimpleTaskListItem.Count > 0)
                        {
                            foreach (var task in simpleTasks.SimpleTaskListItem)
                            {
                                // List items lack the document information, so each task's full
                                // item is fetched through its self relation before its document
                                // can be requested.
                                var r2 = await PlatformTaskQueue.Instance.QueueTaskAsync((t) => task.GetSimpleTaskListItemFromSelfRelationAsync(t), token, true);
                                var completePlatformTask = r2.Content;
                                try
                                {
                                    // Unlike the other branches, the self-relation call above is
                                    // outside the try, so any failure there stops the whole chunk.
                                    var r3 = await PlatformTaskQueue.Instance.QueueTaskAsync((t) => DocuWare.Platform.ServerClient.SchemaExtensions.GetFromDocumentForDocumentAsync(conn.ServiceConnection, t, completePlatformTask.DocumentInformation.DocId, task.FcGuid), token, true);
                                    var platformDocument = r3.Content;
                                    conn.CacheObject(task, task.Id);
                                    taskDocumentMap.Add(task.Id, platformDocument);
                                }
                                catch (HttpClientRequestException e)
                                {
                                    if (e is HttpClientRequestException requestException && (int)requestException.StatusCode == 404 &&
                                        requestException.Error != null && requestException.Error.InternalCode == 2001) // DLLERR_DOCUMENTNOTFOUND
                                    {
                                        conn.CacheObject(task, task.Id);
                                        taskDocumentMap.Add(task.Id, null);
                                    }
                                    else
                                        throw e;
                                }
                            }

                            workflowReference = ThreadSafeReference.Create(this);
                            await DB.Instance.PerformAsync((realm) =>
                            {
                                var workflowWrapper = realm.ResolveReference(workflowReference);
                                // Simple tasks, like request tasks, resolve their file cabinet per
                                // task through the owning organization.
                                var orgWrapper = realm.All<OrganizationWrapper>().ToList().FirstOrDefault((o) => o.Workflows != null && o.Workflows.FirstOrDefault((w) => w.IsValid && w.Equals(workflowWrapper)) != null);

                                using (var transaction = realm.BeginWrite())
                                {
                                    foreach (var task in simpleTasks.SimpleTaskListItem)
                                    {
                                        var taskWrapper = WrappableFactory.Create<WorkflowTaskWrapper>(realm, task);
                                        var fileCabinetWrapper = orgWrapper != null ? orgWrapper.FileCabinets.FirstOrDefault((fc) => fc.Id == task.FcGuid) : null;
                                        taskWrapper.RequestTask.FileCabinet = fileCabinetWrapper;
                                        workflowWrapper.Tasks.Add(taskWrapper);

                                        var platformDocument = taskDocumentMap.ContainsKey(taskWrapper.Id) ? taskDocumentMap[taskWrapper.Id] : null;
                                        workflowWrapper.AssignDocumentToTask(taskWrapper, fileCabinetWrapper, platformDocument);
                                    }

                                    if (workflowWrapper.Tasks.Count > workflowWrapper.TasksCount)
                                    {
                                        // More tasks were returned than counted - update the counter.
                                        workflowWrapper.TasksCount = workflowWrapper.Tasks.Count;
                                    }

                                    transaction.Commit();
                                }
                            });
                            token.ThrowIfCancellationRequested();
                        }
                    }
                    else
                    {
                        // Regular workflows on servers below version 700, paged by Start and Count
                        // with no next link.
                        var platformWorkflow = cachedPlatformWorkflow as DocuWare.Platform.Bpw.Schemas.Workflow;
                        // Same one-based Start and chunk size rule as the simple-task query.
                        var tasksQuery = new DocuWare.Platform.Bpw.Schemas.TaskQuery
                        {
                            Start = Tasks.Count + 1,
                            Count = remainingTasksCount > Task_Chunk_Size ? Task_Chunk_Size : remainingTasksCount,
                            SortOrder = sorting != null && sorting.Any() ? sorting : null
                        };
                        var r = await PlatformTaskQueue.Instance.QueueTaskAsync((t) => platformWorkflow.PostToTasksRelationForTasksAsync(t, tasksQuery), token, true);
                        var workflowTasks = r.Content;
                        if (workflowTasks?.Task != null && workflowTasks.Task.Count > 0)
                        {
                            string fileCabinetId = FileCabinet.Id;
                            var taskActivityTypeMap = new Dictionary<string, int>(Tasks.Count);
                            foreach (var task in workflowTasks.Task)
                            {
                                // Obtain the correct document GUID
                                var r2 = await PlatformTaskQueue.Instance.QueueTaskAsync((t) => task.PostToDocumentRightsRelationForBpwDocumentAsync(t, new DocuWare.Platform.Bpw.Schemas.StringParameter { Parameter = fileCabinetId }), token, true);
                                var documentId = r2.Content;
                                try
                                {
                                    // Retrieve and cache the documents and document references.
                                    var r3 = await PlatformTaskQueue.Instance.QueueTaskAsync((t) => DocuWare.Platform.ServerClient.SchemaExtensions.GetFromDocumentForDocumentAsync(conn.ServiceConnection, t, documentId.DocId, fileCabinetId), token, true);
                                    // Documents and tasks are cached before the database write so
                                    // the task pages can read them from the cache afterwards.
                                    var platformDocument = r3.Content;
                                    conn.CacheObject(task, task.Id);
                                    taskDocumentMap.Add(task.Id, platformDocument);
                                }
                                catch (HttpClientRequestException e)
                                {
                                    if (e is HttpClientRequestException requestException && (int)requestException.StatusCode == 404 &&
                                        requestException.Error != null && requestException.Error.InternalCode == 2001) // DLLERR_DOCUMENTNOTFOUND
                                    {
                                        conn.CacheObject(task, task.Id);
                                        taskDocumentMap.Add(task.Id, null);
                                    }
                                    else
                                        throw e;
                                }

                                // Retrieve any composite data to know their ActivityType.
                                var r4 = await PlatformTaskQueue.Instance.QueueTaskAsync((t) => task.GetCompositeDataFromCompositeDataRelationAsync(t), token, true);
                                var compositeData = r4.Content;
                                if (compositeData != null)
                                    taskActivityTypeMap.Add(task.Id, (int)compositeData.ActivityType);
                            }

                            workflowReference = ThreadSafeReference.Create(this);
                            await DB.Instance.PerformAsync((realm) =>
                            {
                                var workflowWrapper = realm.ResolveReference(workflowReference);
                                using (var transaction = realm.BeginWrite())
                                {
                                    // On this path the column definition comes with every task
                                    // page, so it is refreshed here before the tasks are added,
                                    // keeping a stored user sort order if present.
                                    workflowWrapper.UpdateWorkflowColumnsDefinitionWrapper(workflowTasks.ColumnDefinitions);
                                    foreach (var task in workflowTasks.Task)
                                    {
                                        var taskWrapper = WrappableFactory.Create<WorkflowTaskWrapper>(realm, task);
                                        workflowWrapper.Tasks.Add(taskWrapper);

                                        var platformDocument = taskDocumentMap.ContainsKey(taskWrapper.Id) ? taskDocumentMap[taskWrapper.Id] : null;
                                        workflowWrapper.AssignDocumentToTask(taskWrapper, workflowWrapper.FileCabinet, platformDocument);
                                    }

                                    if (workflowWrapper.Tasks.Count > workflowWrapper.TasksCount)
                                    {
                                        // More tasks were returned than counted - update the counter.
                                        workflowWrapper.TasksCount = workflowWrapper.Tasks.Count;
                                    }

                                    transaction.Commit();
                                }
                            });
                            token.ThrowIfCancellationRequested();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fetches this workflow's platform object again and puts it in the cache; a workflow that
        /// no longer exists on the server is simply not cached, which callers detect by a second
        /// cache miss. Requires a login and that the workflow belongs to the current account's
        /// organization.
        /// </summary>
        public async Task RestorePlatformObjectsAsync(CancellationToken token)
        {
            var conn = Connector.Instance;
            if (!conn.IsLoggedIn)
                throw new DisconnectedException("Called WorkflowWrapper.RestorePlatformObjectsAsync while not logged in.");

            // First throws if no stored account matches the connected one.
            var account = Realm.All<RealmAccount>().ToList().First((a) => a.IsEqualToAccount(conn.CurrentAccount));
            // The owning organization is found by scanning every organization's workflow list,
            // skipping invalid (deleted) entries.
            var orgWrapper = Realm.All<OrganizationWrapper>().ToList().FirstOrDefault((o) => o.Workflows != null && o.Workflows.FirstOrDefault((w) => w.IsValid && w.Equals(this)) != null);
            if (orgWrapper == null || !orgWrapper.Equals(account.Organization))
                throw new InvalidOperationException("This workflow does not belong to the organization of the currently connected account.");

            // The platform organization is reused from the cache when present, saving the
            // organizations request.
            var platformOrganization = conn.GetCachedObject(orgWrapper.Id, OrganizationWrapper.Platform_ClassName) as DocuWare.Platform.ServerClient.Organization;
            if (platformOrganization == null)
            {
                var r1 = await PlatformTaskQueue.Instance.QueueTaskAsync((t) => conn.ServiceConnection.ServiceDescription.GetOrganizationsFromOrganizationsRelationAsync(t), token, true);
                var organizations = r1.Content.Organization;
                // An account must see exactly one organization; zero or several are reported as an
                // unexpected response.
                if (organizations.Count != 1)
                    throw new UnexpectedPlatformResponseException("No or more than one Organisation for an account.");

                platformOrganization = organizations[0];
                conn.CacheObject(platformOrganization, platformOrganization.Id);
            }

            // The same version split as in FetchNextChunkAsync decides between the ServerClient
            // relations and the Bpw service.
            if (conn.DocuWareVersion >= 700)
            {
                if (Id == WorkflowRequests_Id)
                {
                    // The request list is cached under the fixed pseudo id, matching the key
                    // FetchNextChunkAsync looks up.
                    var r2 = await PlatformTaskQueue.Instance.QueueTaskAsync((t) => platformOrganization.GetWorkflowRequestsFromWorkflowRequestsRelationAsync(t), token, true);
                    var platformWorkflowRequests = r2.Content;
                    conn.CacheObject(platformWorkflowRequests, WorkflowRequests_Id);
                }
                else
                {
                    var r2 = await PlatformTaskQueue.Instance.QueueTaskAsync((t) => platformOrganization.GetWorkflowsFromWorkflowsRelationAsync(t), token, true);
                    var workflowResult = r2.Content;
                    var workflows = workflowResult.Workflow;
                    // Only the workflow with this Id is cached; the other workflows in the
                    // response are discarded.
                    var platformWorkflow = workflows.FirstOrDefault((w) => w.Id == Id);
                    if (platformWorkflow != null)
                        conn.CacheObject(platformWorkflow, platformWorkflow.Id);
                }
            }
            else
            {
                // Below version 700 every lookup goes through the Bpw service of the organization.
                var r2 = await PlatformTaskQueue.Instance.QueueTaskAsync((t) => platformOrganization.GetBpwServiceFromBpwServiceRelationNewAsync(t), token, true);
                var bpwService = r2.Content;
                if (Id == SimpleTasks_Id)
                {
                    var r3 = await PlatformTaskQueue.Instance.QueueTaskAsync((t) => bpwService.GetSimpleTasksDataFromSimpleTasksRelationAsync(t), token, true);
                    var platformSimpleTasksData = r3.Content;
                    conn.CacheObject(platformSimpleTasksData, SimpleTasks_Id);
                }
                else
                {
                    // The user's workflow list takes two requests: the common-user relation first,
                    // then its workflow list.
                    var r3 = await PlatformTaskQueue.Instance.QueueTaskAsync((t) => bpwService.GetUserWorkflowsFromCommonUserRelationAsync(t), token, true);
                    var workflowResult = r3.Content;
                    var r4 = await PlatformTaskQueue.Instance.QueueTaskAsync((t) => workflowResult.GetWorkflowsFromWorkflowListRelationAsync(t), token, true);
                    var workflows = r4.Content.Workflow;
                    var platformWorkflow = workflows.FirstOrDefault((w) => w.Id == Id);
                    if (platformWorkflow != null)
                        conn.CacheObject(platformWorkflow, platformWorkflow.Id);
                }
            }
        }

        /// <summary>
        /// Removes every stored task of this workflow in one transaction; with no tasks it writes
        /// nothing and does not check cancellation.
        /// </summary>
        private async Task ClearTasksAsync(CancellationToken token)
        {
            if (Tasks.Count > 0)
            {
                var workflowReference = ThreadSafeReference.Create(this);
                await DB.Instance.PerformAsync((realm) =>
                {
                    var workflowWrapper = realm.ResolveReference(workflowReference);
                    using (var transaction = realm.BeginWrite())
                    {
                        // Tasks are copied, unlinked and then removed one by one through their own
                        // Remove, which may delete data they own.
                        var tasks = workflowWrapper.Tasks.ToList();
                        workflowWrapper.Tasks.Clear();
                        foreach (var task in tasks)
                            ((Wrappable)task).Remove();

                        transaction.Commit();
                    }
                });
                token.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Links a task to a Realm document in the given cabinet, creating or refreshing that
        /// document; without both a cabinet and a document the task's document is cleared. Must run
        /// inside a write transaction, because it adds and changes Realm objects.
        /// </summary>
        private void AssignDocumentToTask(WorkflowTaskWrapper taskWrapper, FileCabinetWrapper fileCabinetWrapper, DocuWare.Platform.ServerClient.Document document)
        {
            if (fileCabinetWrapper != null && document != null)
            {
                // Document wrappers store the platform id as a string, so the id is converted
                // before comparing.
                var documentWrapper = fileCabinetWrapper.Documents.FirstOrDefault((d) => d.Id == document.Id.ToString());
                if (documentWrapper == null)
                {
                    // A new wrapper is created in the cabinet's realm and added to its Documents,
                    // so later tasks on the same document find and reuse it.
                    documentWrapper = WrappableFactory.Create<DocumentWrapper>(fileCabinetWrapper.Realm, document);
                    fileCabinetWrapper.Documents.Add(documentWrapper);
                }
                else
                {
                    ((Wrappable)documentWrapper).Update(document);
                    // The thumbnail is dropped on refresh so it is loaded again for the possibly
                    // changed document.
                    documentWrapper.Thumbnail = null;
                }
                taskWrapper.Document = documentWrapper;
                // The platform document is cached under the cabinet id and document id joined by
                // an underscore, so several cabinets can hold the same document id.
                Connector.Instance.CacheObject(document, fileCabinetWrapper.Id + "_" + documentWrapper.Id);
            }
            else
                taskWrapper.Document = null;
        }

        /// <summary>
        /// Replaces the sort order with at most one field entry followed by the marker entry, and
        /// does nothing if there is no column definition. Example: "WF_STARTED" with direction d
        /// leaves [WF_STARTED/d, null/-1]; a null fieldId leaves only the marker.
        /// </summary>
        public async Task UpdateSortOrderAsync(string fieldId, DocuWare.Platform.ServerClient.SortDirection direction, CancellationToken token)
        {
            if (ColumnsDefinition == null)
                return;

            var workflowReference = ThreadSafeReference.Create(this);
            await DB.Instance.PerformAsync((realm) =>
            {
                var workflowWrapper = realm.ResolveReference(workflowReference);
                using (var transaction = realm.BeginWrite())
                {
                    // Old entries are unlinked and removed so they are not left as orphan rows in
                    // the realm.
                    if (workflowWrapper.ColumnsDefinition != null && workflowWrapper.ColumnsDefinition.SortOrder != null && workflowWrapper.ColumnsDefinition.SortOrder.Count > 0)
                    {
                        var sortOrderWrappers = workflowWrapper.ColumnsDefinition.SortOrder.ToList();
                        workflowWrapper.ColumnsDefinition.SortOrder.Clear();
                        foreach (var sortOrderWrapper in sortOrderWrappers)
                            realm.Remove(sortOrderWrapper);
                    }

                    // A null field stores no field sort, so the query sends no sort and the
                    // server's order applies.
                    if (fieldId != null)
                    {
                        var fieldSortOrderWrapper = new SortOrderWrapper { Field = fieldId, SortDirection = (int)direction };
                        realm.Add(fieldSortOrderWrapper);
                        workflowWrapper.ColumnsDefinition.SortOrder.Add(fieldSortOrderWrapper);
                    }

                    // The marker entry with a null field is what makes
                    // UpdateWorkflowColumnsDefinitionWrapper keep this user sort order when
                    // columns are rebuilt.
                    var emptySortOrderWrapper = new SortOrderWrapper { Field = null, SortDirection = (int)(-1) };
                    realm.Add(emptySortOrderWrapper);
                    workflowWrapper.ColumnsDefinition.SortOrder.Add(emptySortOrderWrapper);
                    transaction.Commit();
                }
            });
            // Checked after the commit, so a cancelled call still keeps the new sort order.
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Includes the marker entry; callers see it as an entry whose field is null.
        /// </summary>
        public IList<SortOrderWrapper> ResultListSortOrder => ColumnsDefinition?.SortOrder;

        /// <summary>
        /// Returns the stored direction of the first sort entry for the field; a field without an
        /// entry, or no column definition, gives the enum value 0.
        /// </summary>
        public DocuWare.Platform.ServerClient.SortDirection SortDirectionForField(string field)
        {
            var direction = ColumnsDefinition?.SortOrder?.FirstOrDefault((so) => so.Field == field)?.SortDirection;
            return (DocuWare.Platform.ServerClient.SortDirection)direction.GetValueOrDefault();
        }

        /// <summary>
        /// Runs the same steps as UpdateSortOrderAsync: clear the stored sort entries, store at
        /// most one field entry, then the marker entry.
        /// </summary>
        public async Task UpdateSortDirectionForFieldAsync(string fieldId, DocuWare.Platform.ServerClient.SortDirection direction, CancellationToken token)
        {
            if (ColumnsDefinition == null)
                return;

            var workflowReference = ThreadSafeReference.Create(this);
            await DB.Instance.PerformAsync((realm) =>
            {
                var workflowWrapper = realm.ResolveReference(workflowReference);
                using (var transaction = realm.BeginWrite())
                {
                    // The inner check reads the definition resolved in this realm, because it can
                    // differ from the one checked before the call.
                    if (workflowWrapper.ColumnsDefinition != null && workflowWrapper.ColumnsDefinition.SortOrder != null && workflowWrapper.ColumnsDefinition.SortOrder.Count > 0)
                    {
                        var sortOrderWrappers = workflowWrapper.ColumnsDefinition.SortOrder.ToList();
                        workflowWrapper.ColumnsDefinition.SortOrder.Clear();
                        foreach (var sortOrderWrapper in sortOrderWrappers)
                            realm.Remove(sortOrderWrapper);
                    }

                    if (fieldId != null)
                    {
                        var fieldSortOrderWrapper = new SortOrderWrapper { Field = fieldId, SortDirection = (int)direction };
                        realm.Add(fieldSortOrderWrapper);
                        workflowWrapper.ColumnsDefinition.SortOrder.Add(fieldSortOrderWrapper);
                    }

                    // Re-add the empty marker entry (it is no real field), which keeps the sorting when the column definitions are updated.
                    var emptySortOrderWrapper = new SortOrderWrapper { Field = null, SortDirection = (int)(-1) };
                    realm.Add(emptySortOrderWrapper);
                    workflowWrapper.ColumnsDefinition.SortOrder.Add(emptySortOrderWrapper);
                    transaction.Commit();
                }
            });
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Stores a DialogPresentationTypeEnum value as an int, since the enum is not stored
        /// directly.
        /// </summary>
        [Preserve]
        public int PresentationType { get; set; }

        /// <summary>
        /// Takes no cancellation token, so the write cannot be cancelled by the caller.
        /// </summary>
        public async Task UpdatePresentationTypeAsync(DialogPresentationTypeEnum presentationType)
        {
            var workflowReference = ThreadSafeReference.Create(this);
            await DB.Instance.PerformAsync((realm) =>
            {
                var workflowWrapper = realm.ResolveReference(workflowReference);
                using (var transaction = realm.BeginWrite())
                {
                    workflowWrapper.PresentationType = (int)presentationType;
                    transaction.Commit();
                }
            });
        }

        /// <summary>
        /// Column id and label pairs offered for sorting; null when no column definition is stored.
        /// </summary>
        public List<Tuple<string, string>> SortFields => ColumnsDefinition?.Columns?.Select((columnWrapper) => Tuple.Create(columnWrapper.Id, columnWrapper.Label)).ToList();

        /// <summary>
        /// Builds and adds to the realm a new column definition from either platform schema, adding
        /// each column to the realm before linking it. Passed sort entries are reused as they are;
        /// with null, the sort entries come from the platform object. Must run inside a write
        /// transaction.
        /// </summary>
        private WorkflowColumnsDefinitionWrapper CreateWorkflowColumnsDefinitionWrapper(Realm realm, object platformObj, List<SortOrderWrapper> sortOrderWrappers)
        {
            var wrapper = new WorkflowColumnsDefinitionWrapper();
            if (platformObj is DocuWare.Platform.ServerClient.ColumnsDefinition)
            {
                var platformColumnsDefinition = platformObj as DocuWare.Platform.ServerClient.ColumnsDefinition;
                if (platformColumnsDefinition.Column != null)
                {
                    foreach (var platformColumn in platformColumnsDefinition.Column)
                    {
                        // ColumnType and ColumnValueType are stored as ints taken from the
                        // ServerClient enums.
                        var columnWrapper = new WorkflowColumnDefinitionWrapper { Id = platformColumn.Id, Label = platformColumn.Label, ColumnType = (int)platformColumn.ColumnType, ColumnValueType = (int)platformColumn.ColumnValueType };
                        // Only text length and number precision are kept in LengthPrecision; other
                        // value types leave it at its default.
                        switch (platformColumn.ColumnValueType)
                        {
                            case DocuWare.Platform.ServerClient.ColumnValueTypeEnum.Text:
                                if (platformColumn.ColumnOptions != null && platformColumn.ColumnOptions.Item is DocuWare.Platform.ServerClient.TextColumn)
                                {
                                    var textColumn = platformColumn.ColumnOptions.Item as DocuWare.Platform.ServerClient.TextColumn;
                                    columnWrapper.LengthPrecision = textColumn.Length;
                                }
                                break;
                            case DocuWare.Platform.ServerClient.ColumnValueTypeEnum.Number:
                                if (platformColumn.ColumnOptions != null && platformColumn.ColumnOptions.Item is DocuWare.Platform.ServerClient.NumberColumn)
                                {
                                    var numberColumn = platformColumn.ColumnOptions.Item as DocuWare.Platform.ServerClient.NumberColumn;
                                    columnWrapper.LengthPrecision = numberColumn.Precision;
                                }
                                break;
                        }

                        realm.Add(columnWrapper);
                        wrapper.Columns.Add(columnWrapper);
                    }
                }

                // Reused entries are already in the realm, so they are linked without being added
                // again.
                if (sortOrderWrappers != null)
                {
                    foreach (var sortOrderWrapper in sortOrderWrappers)
                        wrapper.SortOrder.Add(sortOrderWrapper);
                }
                else if (platformColumnsDefinition.Sort != null)
                {
                    foreach (var platformSortOrder in platformColumnsDefinition.Sort)
                    {
                        // Each server sort column becomes one entry; a null Sort list leaves the
                        // sort order empty.
                        var sortOrderWrapper = new SortOrderWrapper { Field = platformSortOrder.ColumnId, SortDirection = (int)platformSortOrder.Direction };
                        realm.Add(sortOrderWrapper);
                        wrapper.SortOrder.Add(sortOrderWrapper);
                    }
                }
            }
            else if (platformObj is DocuWare.Platform.Bpw.Schemas.ColumnDefinitions)
            {
                var platformColumnDefinitions = platformObj as DocuWare.Platform.Bpw.Schemas.ColumnDefinitions;
                if (platformColumnDefinitions.Columns != null)
                {
                    foreach (var platformColumn in platformColumnDefinitions.Columns)
                    {
                        // Bpw columns carry their length or precision in AdditionalParameter;
                        // ColumnType is not set for them, only ColumnValueType.
                        var columnWrapper = new WorkflowColumnDefinitionWrapper { Id = platformColumn.PropertyName, Label = platformColumn.DisplayLabel, LengthPrecision = platformColumn.AdditionalParameter };
                        // Bpw type strings are mapped onto the ServerClient value types, so both
                        // schemas end up with one set of value types; "User", "Role" and
                        // "SubstitutionRule" are treated as text.
                        switch (platformColumn.ColumnType)
                        {
                            case "Text":
                            case "User":
                            case "Role":
                            case "SubstitutionRule":
                                columnWrapper.ColumnValueType = (int)DocuWare.Platform.ServerClient.ColumnValueTypeEnum.Text;
                                break;
                            case "Integer":
                            case "Decimal":
                                columnWrapper.ColumnValueType = (int)DocuWare.Platform.ServerClient.ColumnValueTypeEnum.Number;
                                break;
                            case "Date":
                                columnWrapper.ColumnValueType = (int)DocuWare.Platform.ServerClient.ColumnValueTypeEnum.Date;
                                break;
                            case "DateTime":
                                columnWrapper.ColumnValueType = (int)DocuWare.Platform.ServerClient.ColumnValueTypeEnum.DateTime;
                                break;
                            default:
                                // An unknown type string aborts the whole build, so no partial
                                // column definition is added.
                                throw new ServerInvalidDataException("Unsupported type for ColumnDefinition");
                        }

                        realm.Add(columnWrapper);
                        wrapper.Columns.Add(columnWrapper);
                    }
                }

                if (sortOrderWrappers != null)
                {
                    foreach (var sortOrderWrapper in sortOrderWrappers)
                        wrapper.SortOrder.Add(sortOrderWrapper);
                }
                else
                {
                    // Bpw definitions hold a single sort column, so exactly one entry is created,
                    // with a null field when OrderByPropertyName is null.
                    var sortOrderWrapper = new SortOrderWrapper { Field = platformColumnDefinitions.OrderByPropertyName, SortDirection = (int)platformColumnDefinitions.Order };
                    realm.Add(sortOrderWrapper);
                    wrapper.SortOrder.Add(sortOrderWrapper);
                }
            }
            else
                throw new ArgumentException("Called WorkflowWrapper.CreateWorkflowColumnsDefinitionWrapper with an argument that is not a ColumnsDefinition");

            // The definition is added after its children so it is added together with its already
            // managed column and sort lists.
            realm.Add(wrapper);
            return wrapper;
        }

        /// <summary>
        /// Deletes the column definition with all its columns and sort entries; does nothing if
        /// none is stored. Must run inside a write transaction.
        /// </summary>
        private void RemoveWorkflowColumnsDefinitionWrapper()
        {
            if (ColumnsDefinition != null)
            {
                // Lists are copied and cleared before their items are removed, the same pattern
                // used for tasks.
                var columnWrappers = ColumnsDefinition.Columns.ToList();
                ColumnsDefinition.Columns.Clear();
                foreach (var columnWrapper in columnWrappers)
                    Realm.Remove(columnWrapper);

                var sortOrderWrappers = ColumnsDefinition.SortOrder.ToList();
                ColumnsDefinition.SortOrder.Clear();
                foreach (var sortOrderWrapper in sortOrderWrappers)
                    Realm.Remove(sortOrderWrapper);

                // The definition itself goes last, after its lists have been emptied.
                Realm.Remove(ColumnsDefinition);
            }
        }

        /// <summary>
        /// Replaces the column definition from a platform object, keeping the current sort entries
        /// when the marker entry shows the user chose them. Must run inside a write transaction.
        /// </summary>
        private void UpdateWorkflowColumnsDefinitionWrapper(object platformObj)
        {
            if (ColumnsDefinition != null)
            {
                // Keep the currect sorting
                if (ColumnsDefinition.SortOrder.Any((s) => s.Field == null))
                {
                    // Sort entries are copied before the old definition is removed, so they can
                    // still be linked into the new one.
                    var sortOrderWrappers = ColumnsDefinition.SortOrder.ToList();
                    var columnWrappers = ColumnsDefinition.Columns.ToList();

                    ColumnsDefinition.Columns.Clear();
                    foreach (var columnWrapper in columnWrappers)
                        Realm.Remove(columnWrapper);

                    // The old definition is removed without its sort entries, since they are
                    // handed over to the new definition.
                    Realm.Remove(ColumnsDefinition);
                    var newWorkflowColumnsDefinitionWrapper = CreateWorkflowColumnsDefinitionWrapper(Realm, platformObj, sortOrderWrappers);
                    ColumnsDefinition = newWorkflowColumnsDefinitionWrapper;
                    return;
                }
            }

            // Without a marker entry everything is removed and the server's sort order is taken.
            RemoveWorkflowColumnsDefinitionWrapper();
            {
                var newWorkflowColumnsDefinitionWrapper = CreateWorkflowColumnsDefinitionWrapper(Realm, platformObj, null);
                ColumnsDefinition = newWorkflowColumnsDefinitionWrapper;
            }
        }

        /// <summary>
        /// Total number of tasks reported by the server, compared with Tasks.Count to decide
        /// whether another chunk is needed.
        /// </summary>
        [Preserve]
        public int TasksCount { get; set; }

        /// <summary>
        /// Cabinet shared by all tasks of a regular workflow; request and simple tasks look up
        /// their cabinet per task.
        /// </summary>
        [Preserve]
        public FileCabinetWrapper FileCabinet { get; set; }

        /// <summary>
        /// Set from the platform object's timestamp, or from the local clock for request lists.
        /// </summary>
        [Preserve]
        public DateTimeOffset AccessDateTime { get; set; }

        /// <summary>
        /// Columns and sort order used to build result items and queries; null until the first
        /// column update.
        /// </summary>
        [Preserve]
        public WorkflowColumnsDefinitionWrapper ColumnsDefinition { get; set; }

        /// <summary>
        /// Realm-managed list of loaded tasks in server order, appended one chunk at a time.
        /// </summary>
        [Preserve]
        public IList<WorkflowTaskWrapper> Tasks { get; }

        /// <summary>
        /// Upper limit on tasks requested per chunk.
        /// </summary>
        public const int Task_Chunk_Size = 20;

        /// <summary>
        /// Class names used as the second part of Connector cache keys, together with the Id.
        /// </summary>
        public const string Platform_ClassName = "Workflow";
        public const string Platform_ClassName_Tasks = "WorkflowTasks";
        public const string SimpleTasks_Platform_ClassName = "SimpleTasksData";
        public const string WorkflowRequests_Platform_ClassName = "WorkflowRequests";

        /// <summary>
        /// Fixed Id and Name values that mark the two pseudo-workflows for simple tasks and
        /// workflow requests.
        /// </summary>
        public const string SimpleTasks_Id = "SimpleTasks_Id";
        public const string WorkflowRequests_Id = "WorkflowRequests_Id";
    }
}
