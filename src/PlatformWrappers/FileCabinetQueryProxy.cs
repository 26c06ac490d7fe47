/*
 * Presents either one stored document or a dialog's search results for a file cabinet as an
 * IResultList, reading from locally stored Realm objects. The constructors fix the file cabinet
 * and the result-list dialog: either the organization's default result list for a cabinet, or a
 * given result or task list. An optional document id switches the count and result members to
 * single-document mode. Reading members only use what is already stored; QueryForDocumentsAsync
 * asks the server and rewrites the local cache, and UpdatePlatformPropertiesAsync refreshes
 * settings. For basket cabinets, name, sorting and presentation come from the file cabinet, and
 * the result list is taken from its IntellixDialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DocuWare.Platform.ServerClient;
using DocuWare.Services.Http;
using Mobile4.Connect;
using Mobile4.ErrorHandling;
using Org.Json;
using Realms;
using Object = Java.Lang.Object;

namespace Mobile4.PlatformWrappers
{
    public class FileCabinetQueryProxy : IResultList
    {
        public FileCabinetWrapper FileCabinet { get; private set; }
        /// <summary>
        /// For non-basket cabinets this is never null after construction. The first constructor
        /// throws otherwise, the second requires it, and only the basket branches reassign it. Sort
        /// and presentation members rely on this.
        /// </summary>
        public DialogWrapper ResultList { get; private set; }
        public DialogWrapper SearchDialog { get; private set; }
        /// <summary>
        /// Set only when the docId string parses as an int, e.g. "42" gives 42. When set,
        /// QueryForDocumentsAsync loads just that document instead of running a dialog query.
        /// </summary>
        public readonly int? DocumentId;
        public readonly string Query;
        public readonly bool QueryInvariantCulture;

        /// <summary>
        /// Throws ArgumentException for a null cabinet or a docId that TryParse rejects, e.g. "abc"
        /// or "". SearchDialog stays null here, so queries built from this constructor use the
        /// cabinet's custom search dialog.
        /// </summary>
        public FileCabinetQueryProxy(FileCabinetWrapper fc, string docId = null, string queryString = null,
            bool invariantCulture = false)
        {
            if (fc == null)
            {
                throw new ArgumentException("Called FileCabinetQueryProxy for null file cabinet.");
            }

            FileCabinet = fc;
            if (docId != null)
            {
                if (!Int32.TryParse(docId, out var docIdParsed))
                {
                    throw new ArgumentException(
                        "Called FileCabinetQueryProxy for document Id that cannot be parsed to int");
                }
                DocumentId = docIdParsed;
            }
            else
            {
                DocumentId = null;
            }

            Query = queryString;
            QueryInvariantCulture = invariantCulture;

            /* Search for the relevant object on device */
            var org = FileCabinet.Realm.All<OrganizationWrapper>().ToList().FirstOrDefault(o =>
                o.FileCabinets != null &&
                o.FileCabinets.FirstOrDefault(f => f.Equals(FileCabinet)) != null);
            // All organizations are loaded into memory before filtering. Organizations whose
            // FileCabinets is null are skipped, and the first one containing the cabinet wins.
            if (org == null)
            {
                throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_FileCabinet,
                    "Called FileCabinetQueryProxy for a file cabinet that does not belong to any organization");
            }

            // Only a dialog that is a result list, is marked default and belongs to this cabinet
            // qualifies. The first such dialog is used.
            ResultList = org.Dialogs.FirstOrDefault(d =>
                d.DialogType == ExtendedDialogTypes.ResultList && d.IsDefault && d.FileCabinet.Equals(FileCabinet));
            // Baskets may lack a default result list; ResultList then stays null until a refresh
            // or query takes IntellixDialog.
            if (ResultList == null && !FileCabinet.IsBasket)
            {
                throw new MissingDialogException(
                    "Called FileCabinetQueryProxy and default result list dialog could not be found for the file cabinet.");
            }
        }

        /// <summary>
        /// Only result-list or task-list dialogs are accepted, and the cabinet is taken from the
        /// dialog. A bad docId is therefore reported before a dialog without a cabinet.
        /// </summary>
        public FileCabinetQueryProxy(DialogWrapper resultList, DialogWrapper searchDialog = null, string docId = null,
            string queryString = null,
            bool invariantCulture = false)
        {
            if (resultList == null)
            {
                throw new ArgumentException("Called FileCabinetQueryProxy for null result list.");
            }
            else if (resultList.DialogType == ExtendedDialogTypes.ResultList ||
                     resultList.DialogType == ExtendedDialogTypes.TaskList)
            {
                ResultList = resultList;
            }
            else
            {
                throw new ArgumentException(
                    "Called FileCabinetQueryProxy for a dialog that is neither result list nor task list.");
            }

            if (docId != null)
            {
                if (!Int32.TryParse(docId, out var docIdParsed))
                {
                    throw new ArgumentException(
                        "Called FileCabinetQueryProxy for document Id that cannot be parsed to int");
                }
                DocumentId = docIdParsed;
            }
            else
            {
                DocumentId = null;
            }

            SearchDialog = searchDialog;
            Query = queryString;
            QueryInvariantCulture = invariantCulture;

            if (ResultList.FileCabinet == null)
            {
                throw new ArgumentException(
                    "Called FileCabinetQueryProxy for a dialog that has no associated file cabinet.");
            }
            else
            {
                FileCabinet = ResultList.FileCabinet;
            }
        }

        public string Name
        {
            // Returns null for a non-basket proxy whose ResultList is null.
            get { return FileCabinet.IsBasket ? FileCabinet.Name : ResultList?.Name; }
        }

        /// <summary>
        /// Returns null instead of throwing when the index is past the loaded items. For example,
        /// with 3 loaded items, index 3 gives null. Results is rebuilt on every call, so looping
        /// over indexes rebuilds the list each time.
        /// </summary>
        public DocumentWrapper this[int index]
        {
            get
            {
                /* This is safety. ResultList gets emptied when refreshed in background in case resultlist has different ID */
                if (ResultsCount <= index)
                {
                    return null;
                }

                return Results[index].Document;
            }
        }

        /// <summary>
        /// Unlike ResultsCount, this uses the Count stored on the cached query result, not the
        /// number of loaded items. HasMoreResults compares these two values.
        /// </summary>
        public int Count
        {
            get
            {
                /* If we have a document ID then we don't have result list, just one document */
                return CachedDocument != null ? 1 : (ResultList?.CachedDocuments?.Count ?? 0);
            }
        }

        /// <summary>
        /// A new list is built on each access, with each item created through ResultItem for this
        /// ResultList. It is null when there is neither a single document nor a cache. If
        /// DocumentId is set but that document is not stored locally yet, this and the other
        /// counters fall back to the result-list cache.
        /// </summary>
        public List<ResultItem> Results
        {
            get
            {
                /* If we have a document ID then we don't have result list, just one document */
                return CachedDocument != null
                    ? new List<ResultItem> {CachedDocument.ResultItem(ResultList)}
                    : ResultList?.CachedDocuments?.Items.Select(d => d.ResultItem(ResultList)).ToList();
            }
        }

        public int ResultsCount
        {
            get
            {
                /* If we have a document ID then we don't have result list, just one document */
                return CachedDocument != null ? 1 : (ResultList?.CachedDocuments?.Items.Count ?? 0);
            }
        }

        /// <summary>
        /// True when the server reported more results, or when the stored Count exceeds the loaded
        /// items. For example, Count 120 with 50 items loaded gives true. It is always false in
        /// single-document mode.
        /// </summary>
        public bool HasMoreResults
        {
            get
            {
                /* If we have a document ID then we don't have result list, just one document */
                return CachedDocument == null && ResultList?.CachedDocuments != null &&
                       (ResultList.CachedDocuments.HasMore ||
                        ResultList.CachedDocuments.Count > ResultList.CachedDocuments.Items.Count);
            }
        }

        /// <summary>
        /// Re-evaluated on each access by comparing string ids against every document in the
        /// cabinet. It is not held in a field.
        /// </summary>
        private DocumentWrapper CachedDocument
        {
            get
            {
                if (!DocumentId.HasValue)
                {
                    return null;
                }

                return FileCabinet.Documents.FirstOrDefault(d => d.Id == DocumentId.ToString());
            }
        }

        /// <summary>
        /// Does nothing unless the cached query result is still a valid Realm object. It does not
        /// check single-document mode.
        /// </summary>
        public async Task FetchNextChunkAsync(CancellationToken token)
        {
            var task = ResultList?.CachedDocuments?.IsValid == true
                ? ResultList?.CachedDocuments?.FetchNextChunkAsync(token)
                : Task.CompletedTask;
            await task;
        }

        public IList<SortOrderWrapper> ResultListSortOrder
        {
            get { return FileCabinet.IsBasket ? FileCabinet.ResultListSortOrder : ResultList.ResultListSortOrder; }
        }

        public SortDirection SortDirectionForField(string field)
        {
            return FileCabinet.IsBasket
                ? FileCabinet.SortDirectionForField(field)
                : ResultList.SortDirectionForField(field);
        }

        public async Task UpdateSortDirectionForFieldAsync(string fieldId, SortDirection direction,
            CancellationToken token)
        {
            if (FileCabinet.IsBasket)
            {
                await FileCabinet.UpdateSortDirectionForFieldAsync(fieldId, direction, token);
            }
            else
            {
                await ResultList.UpdateSortDirectionForFieldAsync(fieldId, direction, token);
            }
        }

        public int PresentationType
        {
            get { return FileCabinet.IsBasket ? FileCabinet.PresentationType : ResultList.PresentationType; }
        }

        public async Task UpdatePresentationTypeAsync(DialogPresentationTypeEnum presentationType)
        {
            if (FileCabinet.IsBasket)
            {
                await FileCabinet.UpdatePresentationTypeAsync(presentationType);
            }
            else
            {
                await ResultList.UpdatePresentationTypeAsync(presentationType);
            }
        }

        public List<Tuple<string, string>> SortFields
        {
            get { return FileCabinet.IsBasket ? FileCabinet.SortFields : ResultList.SortFields; }
        }

        /// <summary>
        /// A missing ResultList counts as valid. Only an invalid cabinet or an invalid ResultList
        /// makes this false.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (FileCabinet.IsValid)
                {
                    return ResultList?.IsValid ?? true;
                }
                else return false;
            }
        }

        /// <summary>
        /// The cabinet is refreshed first because, for baskets, its IntellixDialog is read
        /// afterwards and replaces ResultList, possibly with null. SearchDialog is refreshed only
        /// when a ResultList exists.
        /// </summary>
        public async Task UpdatePlatformPropertiesAsync(CancellationToken token)
        {
            await FileCabinet.UpdatePlatformPropertiesAsync(token);
            if (FileCabinet.IsBasket)
            {
                ResultList = FileCabinet.IntellixDialog;
            }

            if (ResultList != null)
            {
                await ResultList.UpdatePlatformPropertiesAsync(token);
                if (SearchDialog != null)
                {
                    await SearchDialog.UpdatePlatformPropertiesAsync(token);
                }
            }
        }

        /// <summary>
        /// Throws DisconnectedException unless logged in. With a DocumentId, it fetches and stores
        /// that single document. Otherwise it posts the dialog's query for the first chunk and
        /// replaces the dialog's cached result.
        /// </summary>
        public async Task QueryForDocumentsAsync(CancellationToken token)
        {
            Connector conn = Connector.Instance;
            if (!conn.IsLoggedIn)
            {
                throw new DisconnectedException("Called FileCabinetQueryProxy.QueryForDocumentsAsync while not logged in.");
            }

            // Captured as a plain string for the lambdas run by the platform task queue.
            string fileCabinetId = FileCabinet.Id;
            if (DocumentId.HasValue)
            {
                /* Load only single document if we have document ID, no entry in result list cache */
                DocuWare.Services.Http.DeserializedHttpResponse<Document> response = await PlatformTaskQueue.Instance.QueueTaskAsync(t =>
                        conn.ServiceConnection.GetFromDocumentForDocumentAsync(t, DocumentId.Value, fileCabinetId), token,
                    true);
                Document document = response.Content;

                // A Realm object belongs to the Realm instance it came from. The reference lets
                // Perform resolve the same cabinet in whichever realm DB.Instance.PerformAsync
                // passes in.
                var fileCabinetReference = ThreadSafeReference.Create(FileCabinet);
                void Perform(Realm realm)
                {
                    var fc = realm.ResolveReference(fileCabinetReference);
                    using (Transaction trans = realm.BeginWrite())
                    {
                        var updatedDocument =
                            fc.Documents.FirstOrDefault(d => d.Id == document.Id.ToString());
                        // A document not yet stored is created and added to the cabinet. An
                        // existing one is updated in place, and its Thumbnail is reset to null.
                        if (updatedDocument == null)
                        {
                            updatedDocument = WrappableFactory.Create<DocumentWrapper>(fc.Realm, document);
                            fc.Documents.Add(updatedDocument);
                        }
                        else
                        {
                            updatedDocument.Update(document);
                            updatedDocument.Thumbnail = null;
                        }

                        /* Bind realm and platform object */
                        conn.CacheObject(document, $"{fc.Id}_{updatedDocument.Id}");
                        // Before this commit, the platform document was cached under a key joining
                        // the cabinet and document ids. For example, cabinet "FC1" and document
                        // "42" give "FC1_42".
                        trans.Commit();
                    }
                }

                await DB.Instance.PerformAsync(Perform);
                // Cancellation is checked only after the write, so a cancelled call may still have
                // stored the fetched document.
                token.ThrowIfCancellationRequested();
            }
            else
            {
                /* Multiple documents, using result list cache */
                Dialog platformDialog = null;

                // Baskets without a default result list fall back to IntellixDialog here. If that
                // is also null, the next check throws.
                if (ResultList == null && FileCabinet.IsBasket)
                {
                    ResultList = FileCabinet.IntellixDialog;
                }

                if (ResultList == null)
                {
                    throw new MissingDialogException(
                        "Called FileCabinetQueryProxy.QueryForDocumentsAsync and no result list dialog could be found for the file cabinet.");
                }

                // Task lists are queried through their own platform dialog. Other lists need the
                // cabinet's platform object to reach a search dialog.
                if (ResultList.DialogType == ExtendedDialogTypes.TaskList)
                {
                    var dialogId = ResultList.Id;
                    // Looks in the connector cache first. If that misses, it restores the platform
                    // objects once and looks again, then gives up with ObjectGoneException.
                    platformDialog = conn.GetCachedObject(dialogId, DialogWrapper.Dialog_Platform_ClassName) as Dialog;
                    if (platformDialog == null)
                    {
                        await ResultList.RestorePlatformObjectsAsync(token);
                        platformDialog = conn.GetCachedObject(dialogId, DialogWrapper.Dialog_Platform_ClassName) as Dialog;
                        if (platformDialog == null)
                        {
                            throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Dialog,
                                "Called FileCabinetQueryProxy.QueryForDocumentsAsync for a dialog that was removed on the server.");
                        }
                    }
                }
                else
                {
                    var platformFileCabinet =
                        conn.GetCachedObject(fileCabinetId, FileCabinetWrapper.Platform_ClassName) as FileCabinet;
                    if (platformFileCabinet == null)
                    {
                        await FileCabinet.RestorePlatformObjectsAsync(token);
                        platformFileCabinet =
                            conn.GetCachedObject(fileCabinetId, FileCabinetWrapper.Platform_ClassName) as FileCabinet;
                        if (platformFileCabinet == null)
                        {
                            throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_FileCabinet,
                                "Called FileCabinetQueryProxy.UpdatePlatformPropertiesAsync for a FileCabinet that was removed on server.");
                        }
                    }

                    // An explicit search dialog is resolved the same way, cache first and then one
                    // restore. Without one, the cabinet's custom search dialog is requested from
                    // the server.
                    if (SearchDialog != null)
                    {
                        var searchId = SearchDialog.Id;
                        platformDialog = conn.GetCachedObject(searchId, DialogWrapper.Dialog_Platform_ClassName) as Dialog;
                        if (platformDialog == null)
                        {
                            await SearchDialog.RestorePlatformObjectsAsync(token);
                            platformDialog = conn.GetCachedObject(searchId, DialogWrapper.Dialog_Platform_ClassName) as Dialog;
                        }
                    }
                    else
                    {
                        DeserializedHttpResponse<Dialog> response =
                            await PlatformTaskQueue.Instance.QueueTaskAsync(t =>
                                    platformFileCabinet.GetDialogFromCustomSearchRelationAsync(t),
                                token,
                                true);
                        platformDialog = response.Content;
                    }


                    // Covers a search dialog still missing after restore, and a server response
                    // with no dialog content.
                    if (platformDialog == null)
                    {
                        throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Dialog,
                            "Called FileCabinetQueryProxy.QueryForDocumentsAsync for a dialog that was removed on the server.");
                    }
                }

                // Dialogs without a Query relation cannot be searched, so the call stops before
                // building an expression.
                if (platformDialog.Query == null)
                {
                    throw new NotImplementedException(
                        "Called FileCabinetQueryProxy.QueryForDocumentsAsync for a dialog which does not allow queries.");
                }

                // Task lists start from their stored Conditions; any other dialog starts from an
                // empty expression. The properties set below apply in both cases.
                DialogExpression queryExpression = (platformDialog.Properties as DialogPropertiesTaskList)?.Conditions ??
                                                   new DialogExpression();
                // Requests the first chunk of 50 results from position 0. Later chunks are fetched
                // through FetchNextChunkAsync on the cached result.
                queryExpression.Count = 50;
                queryExpression.Start = 0;
                // Sort entries with a null Field are dropped, and an empty result is sent as null.
                // For example, entries for Name ascending and a null field give one SortedField
                // for Name.
                var sortOrder = ResultListSortOrder?.Where(so => so.Field != null)
                    .Select(so => SortedField.Create(so.Field, (SortDirection) so.SortDirection)).ToList();
                queryExpression.SortOrder = sortOrder != null && sortOrder.Any() ? sortOrder : null;
                // The proxy's own condition text and culture flag apply only to non-task lists.
                // Task lists keep their Conditions as the filter.
                if (ResultList.DialogType != ExtendedDialogTypes.TaskList)
                {
                    queryExpression.CompleteCondition = Query;
                    queryExpression.CompleteConditionInInvariantCulture = QueryInvariantCulture;
                }

                DeserializedHttpResponse<DocumentsQueryResult> queryResult =
                    await PlatformTaskQueue.Instance.QueueTaskAsync(t =>
                            platformDialog.Query.PostToDialogExpressionRelationForDocumentsQueryResultAsync(t,
                                queryExpression), token,
                        true);
                DocumentsQueryResult platformCachedDocuments = queryResult.Content;

                // Resolved inside Perform for the same reason as the cabinet reference in the
                // single-document branch.
                var dialogReference = ThreadSafeReference.Create(ResultList);

                void Perform(Realm realm)
                {
                    var dialog = realm.ResolveReference(dialogReference);
                    using (Transaction trans = realm.BeginWrite())
                    {
                        // The new wrapper is filled only when the server returned items. Those
                        // items are attached to the dialog's file cabinet.
                        var documentsCache =
                            WrappableFactory.Create<DocumentsQueryResultWrapper>(realm, platformCachedDocuments);

                        if (platformCachedDocuments.Items != null && platformCachedDocuments.Items.Count > 0)
                        {
                            documentsCache.AddItems(dialog.FileCabinet, platformCachedDocuments.Items);
                        }

                        // The previous cache is removed from both the connector cache and Realm
                        // before it is replaced, so a dialog holds at most one cached result.
                        if (dialog.CachedDocuments != null)
                        {
                            conn.ClearFromCache(DocumentsQueryResultWrapper.Platform_ClassName,
                                dialog.CachedDocuments.Id);
                            dialog.CachedDocuments.Remove();
                        }

                        // The platform result is cached under the new wrapper's Id, matching the
                        // key that is cleared on the next query.
                        conn.CacheObject(platformCachedDocuments, documentsCache.Id);
                        dialog.CachedDocuments = documentsCache;
                        dialog.AccessDateTime = DateTimeOffset.UtcNow;
                        // For task lists, the stored list count is updated from the new result's
                        // Count.
                        if (dialog.DialogType == ExtendedDialogTypes.TaskList)
                        {
                            dialog.ListsCount = documentsCache.Count;
                        }

                        trans.Commit();
                    }
                }

                await DB.Instance.PerformAsync(Perform);
                // As in the single-document branch, cancellation is noticed only after the new
                // cache has been committed.
                token.ThrowIfCancellationRequested();
            }
        }
    }
}
