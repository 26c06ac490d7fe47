using System;
using System.Collections.Generic;
using System.Linq;
using Realms;
using DocuWare.Platform.ServerClient;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using DocuWare.Services.Http.Client;
using DocuWare.Services.Http.Content;
using System.Net.Http;
using Mobile4.Connect;
using Mobile4.Droid.Localization;
using Mobile4.ErrorHandling;
using DocuWare.Services.Http;
using Mobile4.Droid;
using Mobile4.Droid.Share;

using KeysArray = System.String[];

namespace Mobile4.PlatformWrappers
{
    [Preserve(AllMembers = true)]
    public class FileCabinetWrapper : RealmObject, WrappableWithAssigned, Wrappable, IResultList
    {
        public static readonly string Platform_ClassName = "FileCabinet";

        public static readonly string SystemEntryNameId = "DWNAME";
        public static readonly string SystemEntryDocNameId = "DWWBDOCNAME";
        public static readonly string SystemEntryCreatedOnId = "DWSTOREDATETIME";
        public static readonly string SystemEntryModifiedOnId = "DWMODDATETIME";
        public static readonly string SystemEntrySourceId = "DWWBDOCSOURCE";
        public static readonly string SystemEntryStatusId = "DWWBDOCSTATUS";
        public static readonly string SystemEntryIndexingQualityId = "DWINTELLIXTRUST";

        #region Wrappable, WrappableWithAssigned
        void Wrappable.Init(object platformObj)
        {
            if (platformObj is DocuWare.Platform.ServerClient.FileCabinet)
            {
                DocuWare.Platform.ServerClient.FileCabinet platformFileCabinet = platformObj as DocuWare.Platform.ServerClient.FileCabinet;
                Id = platformFileCabinet.Id;
                Name = platformFileCabinet.Name;
                Color = platformFileCabinet.Color;
                IsBasket = platformFileCabinet.IsBasket;
                Default = platformFileCabinet.Default;
                Usable = platformFileCabinet.Usable;
                // Visibility is set only on Init; Update leaves it as the user set it.
                IsVisible = true; // Initially, a filecabinet is visible.
                Uri serviceBaseUrl = (platformFileCabinet as DocuWare.Services.Http.Client.IHttpClientProxy)?.Proxy?.BaseAddress;
                if (serviceBaseUrl != null && platformFileCabinet.DocumentsRelationLink != null)
                {
                    UploadURL = new Uri(serviceBaseUrl, platformFileCabinet.DocumentsRelationLink).AbsoluteUri;
                }
            }
            else
            {
                throw new ArgumentException("Called WrappableFactory.Create<FileCabinetWrapper> with an argument that is not a FileCabinet.");
            }
        }

        void Wrappable.Update(object platformObj)
        {
            if (platformObj is DocuWare.Platform.ServerClient.FileCabinet)
            {
                DocuWare.Platform.ServerClient.FileCabinet platformFileCabinet = platformObj as DocuWare.Platform.ServerClient.FileCabinet;
                Name = platformFileCabinet.Name;
                Color = platformFileCabinet.Color;
                IsBasket = platformFileCabinet.IsBasket;
                Default = platformFileCabinet.Default;
                Usable = platformFileCabinet.Usable;
                Uri serviceBaseUrl = (platformFileCabinet as DocuWare.Services.Http.Client.IHttpClientProxy)?.Proxy?.BaseAddress;
                if (serviceBaseUrl != null && platformFileCabinet.DocumentsRelationLink != null)
                {
                    UploadURL = new Uri(serviceBaseUrl, platformFileCabinet.DocumentsRelationLink).AbsoluteUri;
                }

                // Stamps may have changed, no matter which Connector method they eventually used to retrieve them. They get
                // replaced with the next UpdateLocalAndIncomplete...Async call. (Note that result lists are not replaced in
                // the same way, their DocumentWrappers get updated in-place.)
                if (Stamps != null && Stamps.Count > 0)
                {
                    // The list is copied before Clear so every stamp object can still be removed
                    // after it leaves the list.
                    var oldStamps = Stamps.ToList();
                    Stamps.Clear();
                    foreach (StampWrapper stamp in oldStamps)
                    {
                        ((Wrappable)stamp).Remove();
                    }
                }

                // User rights may have changed.
                Rights.Clear();
            }
            else
            {
                throw new ArgumentException("Called FileCabinetWrapper.Update with an argument that is not a FileCabinet.");
            }
        }

        public async Task UpdatePlatformPropertiesAsync(CancellationToken token)
        {
            Connector conn = Connector.Instance;
            if (!conn.IsLoggedIn)
            {
                throw new DisconnectedException("Called FileCabinetWrapper.UpdatePlatformPropertiesAsync while not logged in.");
            }

            // The Id is read once on the calling thread. The async steps below then look up the
            // same cached platform object even if this wrapper changes.
            string fileCabinetId = Id; // Save this so we can rely on it being sufficiently unchanged.
            DocuWare.Platform.ServerClient.FileCabinet platformFileCabinet = conn.GetCachedObject(fileCabinetId, Platform_ClassName) as DocuWare.Platform.ServerClient.FileCabinet;
            // If the platform object is missing from the cache, it is refetched once through the
            // organization. If it is still missing, the cabinet is treated as gone on the server.
            if (platformFileCabinet == null)
            {
                // Recover from possibly unusual situation where the FileCabinetWrapper exists, but the platform object has been
                // removed from the cache (could happen with app crash or process termination etc.)
                await RestorePlatformObjectsAsync(token);
                platformFileCabinet = conn.GetCachedObject(fileCabinetId, Platform_ClassName) as DocuWare.Platform.ServerClient.FileCabinet;
                if (platformFileCabinet == null)
                {
                    throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_FileCabinet, "Called FileCabinetWrapper.UpdatePlatformPropertiesAsync for a FileCabinet that was removed on server.");
                }
            }

            var fcResponse = await PlatformTaskQueue.Instance.QueueTaskAsync((t) =>
            {
                return platformFileCabinet.GetFileCabinetFromSelfRelationAsync( t );
            }, token, true);
            platformFileCabinet = fcResponse.Content;
            // The reference is created before the await because a Realm object cannot be used on
            // the DB worker thread, and there it is resolved again.
            var fileCabinetReference = ThreadSafeReference.Create(this);
            var stampsResponse = await PlatformTaskQueue.Instance.QueueTaskAsync((t) =>
            {
                return platformFileCabinet.GetStampsFromStampsRelationAsync( t );
            }, token, true);
            Stamps platformStamps = stampsResponse.Content;
            // Stamps and rights are replaced in one transaction, so readers see either the old set
            // or the new set, never a mix.
            await DB.Instance.PerformAsync((realm) =>
            {
                FileCabinetWrapper fileCabinet = realm.ResolveReference(fileCabinetReference);
                using (Transaction trans = realm.BeginWrite())
                {
                    // Delete old stamps
                    var oldStamps = fileCabinet.Stamps.ToList();
                    fileCabinet.Stamps.Clear();
                    oldStamps.ForEach((stampWrapper) =>
                    {
                        ((Wrappable)stampWrapper).Remove();
                    });

                    // Add current stamps.
                    platformStamps?.Stamp
                        .Where(stamp => stamp.Signature != StampSignatureType.test)
                        .ToList().ForEach((stamp) =>
                        {
                            StampWrapper stampWrapper = WrappableFactory.Create<StampWrapper>(realm, stamp);
                            conn.CacheObject(stamp, stamp.Id);
                            fileCabinet.Stamps.Add(stampWrapper);
                        });

                    fileCabinet.Rights.Clear();
                    if (platformFileCabinet.Rights != null && platformFileCabinet.Rights.Count > 0)
                    {
                        platformFileCabinet.Rights.ForEach((Right r) =>
                        {
                            // Rights are kept as their integer enum values because the Realm list
                            // holds ints.
                            fileCabinet.Rights.Add((int)r);
                        });
                    }

                    trans.Commit();
                }
            });
            // Cancellation is checked only after the write, so a cancelled token still leaves the
            // fetched data committed.
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Removes owned children first, then this object. This must run inside a write transaction
        /// on the object's Realm.
        /// </summary>
        void Wrappable.Remove()
        {
            if (Stamps != null && Stamps.Count > 0)
            {
                var oldStamps = Stamps.ToList();
                Stamps.Clear();
                foreach (StampWrapper stamp in oldStamps)
                {
                    ((Wrappable)stamp).Remove();
                }
            }

            if (Documents != null && Documents.Count > 0)
            {
                var oldDocs = Documents.ToList();
                Documents.Clear();
                foreach (DocumentWrapper doc in oldDocs)
                {
                    ((Wrappable)doc).Remove();
                }
            }

            if (CachedDocuments != null)
            {
                ((Wrappable)CachedDocuments).Remove();
            }

            if (SortOrder != null && SortOrder.Count > 0)
            {
                var sortOrder = SortOrder.ToList();
                SortOrder.Clear();
                foreach (SortOrderWrapper so in sortOrder)
                {
                    Realm.Remove(so);
                }
            }

            if (Uploads != null && Uploads.Count > 0)
            {
                var uploads = Uploads.ToList();
                Uploads.Clear();
                foreach (DocumentWrapper doc in uploads)
                {
                    ((Wrappable)doc).Remove(); // Should just remove the placeholder wrappers with no Id.
                }
            }

            // The assigned cabinet is not removed because it is a separate cabinet only referenced
            // from here.
            Realm.Remove(this);
        }

        #region WrappableWithAssigned

        /// <summary>
        /// Read from the connector cache, so this returns null when the platform object is not
        /// cached.
        /// </summary>
        string WrappableWithAssigned.AssignedId
        {
            get
            {
                DocuWare.Platform.ServerClient.FileCabinet platformFileCabinet = (DocuWare.Platform.ServerClient.FileCabinet)Connector.Instance.GetCachedObject(Id, Platform_ClassName);
                return platformFileCabinet?.AssignedCabinetId;
            }
        }

        void WrappableWithAssigned.SetAssigned(Wrappable assigned)
        {
            if (assigned == null)
            {
                AssignedCabinet = null;
            }
            else if (assigned is FileCabinetWrapper)
            {
                AssignedCabinet = assigned as FileCabinetWrapper;
            }
            else
            {
                throw new ArgumentException("Called FileCabinteWrapper.SetAssigned with an argument that is not a FileCabinetWrapper.");
            }
        }

        #endregion WrappableWithAssigned

        #endregion Wrappable

        #region Properties
        /// <summary>
        /// FileCabinet Id
        /// </summary>
        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// FileCabinet Color
        /// </summary>
        public string Color { get; set; }

        public bool IsBasket { get; set; }

        /// <summary>
        /// Is this the default FileCabinet ?
        /// </summary>
        public bool Default { get; set; }

        public bool Usable { get; set; }

        /// <summary>
        /// Collection of Stamps
        /// </summary>
        public IList<StampWrapper> Stamps { get; }

        /// <summary>
        /// Cached search result for the last search
        /// </summary>
        public DocumentsQueryResultWrapper CachedDocuments { get; set; }

        public DialogWrapper IntellixDialog { get; set; }

        /// <summary>
        /// Filter order for the filecabinet, not part of the platform object
        /// </summary>
        /// <value>The search filter.</value>
        public IList<SortOrderWrapper> SortOrder { get; }

        /// <summary>
        /// Cached search result for the last search
        /// </summary>
        public IList<DocumentWrapper> Documents { get; }

        public bool IsVisible { get; set; }

        /// <summary>
        /// User Rights to interact with the FileCabinet
        /// </summary>
        public IList<int> Rights { get; }

        /// <summary>
        /// List of documents for the current Uploads.
        /// </summary>
        public IList<DocumentWrapper> Uploads { get; }

        /// <summary>
        /// Upload URL
        /// </summary>
        /// <value>The upload URL, in case of storage paths, also the final path or URL where the document will be stored.</value>
        public string UploadURL { get; set; }
        #endregion

        #region Result Set
        [Ignored]
        public DocumentWrapper this[int index]
        {
            get
            {
                // Indexes at or beyond the combined upload and result count return null instead of
                // throwing.
                if( ResultsCount <= index )
                {
                    return null;
                }
                else
                {
                    return Results[ index ].Document;
                }
            }
        }

        /// <summary>
        /// This is the server-side hit count from the query result. It can exceed ResultsCount
        /// while more pages remain.
        /// </summary>
        public int Count => CachedDocuments?.Count ?? 0;

       

        public List<ResultItem> Results
        {
            get
            {
                // Pending uploads come first, followed by the cached search hits, so index 0 is
                // the most recently listed upload. The result is null when there are no hits and
                // no uploads.
                List<ResultItem> results = CachedDocuments?.Items.Select((d) => d.ResultItem(IntellixDialog)).ToList();
                if (Uploads.Count > 0)
                {
                    if (results == null)
                    {
                        results = new List<ResultItem>(Uploads.Count);
                    }
                    results.InsertRange(0, Uploads.Select((d) => d.ResultItem(null)));
                }
                return results;
            }
        }

        public int ResultsCount
        {
            get
            {
                int resultsCount = CachedDocuments?.Items.Count ?? 0;
                // This counts the same items as Results, so it stays consistent with the indexer.
                return resultsCount + Uploads.Count;
            }
        }

        /// <summary>
        /// There are more results when the server says so or when fewer items are loaded than the
        /// total count.
        /// </summary>
        public bool HasMoreResults => CachedDocuments != null && (CachedDocuments.HasMore || CachedDocuments.Count > CachedDocuments.Items.Count);

       

        public async Task FetchNextChunkAsync(CancellationToken token)
        {
            // Paging is skipped when the cached result was deleted from Realm in the meantime.
            if (CachedDocuments?.IsValid == true)
            {
                await CachedDocuments.FetchNextChunkAsync(token);
            }
        }

        public IList<SortOrderWrapper> ResultListSortOrder => SortOrder;

        public SortDirection SortDirectionForField(string field)
        {
            SortOrderWrapper so = SortOrder.FirstOrDefault(s => s.Field == field);
            if (so == null)
            {
                return SortDirection.Default;
            }
            else
            {
                return (SortDirection)so.SortDirection;
            }
        }

        /// <summary>
        /// Updates SortDirection for field.
        /// </summary>
        /// <returns>The direction for field.</returns>
        /// <param name="token">Token.</param>
        /// <param name="fieldId">Field identifier.</param>
        /// <param name="direction">Direction.</param>
        public async Task UpdateSortDirectionForFieldAsync(string fieldId, SortDirection direction, CancellationToken token)
        {
            var fileCabinetReference = ThreadSafeReference.Create(this);
            await DB.Instance.PerformAsync((realm) =>
            {
                FileCabinetWrapper fileCabinet = realm.ResolveReference(fileCabinetReference);
                using (Transaction trans = realm.BeginWrite())
                {
                    // Always remove all existing sort order entries and recreate them.
                    if (fileCabinet.SortOrder != null && fileCabinet.SortOrder.Count > 0)
                    {
                        var oldSortOrder = fileCabinet.SortOrder.ToList();
                        fileCabinet.SortOrder.Clear();
                        foreach (SortOrderWrapper so in oldSortOrder)
                        {
                            realm.Remove(so);
                        }
                    }

                    // Add sort field, if it is non-null.
                    if (fieldId != null)
                    {
                        SortOrderWrapper sortOrderWrapper = new SortOrderWrapper()
                        {
                            Field = fieldId,
                            SortDirection = (int)direction
                        };
                        realm.Add(sortOrderWrapper);
                        fileCabinet.SortOrder.Add(sortOrderWrapper);
                    }

                    // Always add a null/None order at the end.
                    SortOrderWrapper noneSortOrderWrapper = new SortOrderWrapper()
                    {
                        Field = null,
                        SortDirection = -1
                    };
                    realm.Add(noneSortOrderWrapper);
                    fileCabinet.SortOrder.Add(noneSortOrderWrapper);

                    trans.Commit();
                }
            });
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Result List presentation type
        /// </summary>
        /// <value>The type of the presentation.</value>
        public int PresentationType { get; set; }

        /// <summary>
        /// Updates the presentation type.
        /// </summary>
        /// <returns>An async task.</returns>
        public async Task UpdatePresentationTypeAsync(DialogPresentationTypeEnum presentationType)
        {
            var fileCabinetReference = ThreadSafeReference.Create(this);
            await DB.Instance.PerformAsync((realm) =>
            {
                FileCabinetWrapper fileCabinet = realm.ResolveReference(fileCabinetReference);
                using (Transaction trans = realm.BeginWrite())
                {
                    fileCabinet.PresentationType = (int)presentationType;
                    trans.Commit();
                }
            });
        }

        // All these fields are system fields and should exist on all filecabinets we deal with.
        public List<Tuple<string, string>> SortFields
        {
            get
            {
                // Servers at version 700 or later sort the title by DWNAME, while older ones use
                // DWWBDOCNAME.
                string fileNameId = Connector.Instance.DocuWareVersion >= 700 ? SystemEntryNameId : SystemEntryDocNameId;

                string sortByTypeString = StringResources.sort_by_type;
                string sortByTitleString = StringResources.sort_by_name;

                string sortByCreatedOnString = StringResources.sort_by_created_on;
                string sortByModifiedOnString = StringResources.sort_by_modified_on;
                string sortBySourceOnString = StringResources.sort_by_source;
                string sortByStatusOnString = StringResources.sort_by_status;
                string sortByIndexingQualityOnString = StringResources.sort_by_indexing_quality;
                List<Tuple<string, string>> sortFields = new List<Tuple<string, string>>()
                {
                    Tuple.Create(SortOrderWrapper.Type_Id, sortByTypeString),
                    Tuple.Create(fileNameId, sortByTitleString),
                    Tuple.Create(SystemEntryCreatedOnId, sortByCreatedOnString),
                    Tuple.Create(SystemEntryModifiedOnId, sortByModifiedOnString),
                    Tuple.Create(SystemEntrySourceId, sortBySourceOnString),
                    Tuple.Create(SystemEntryStatusId, sortByStatusOnString)
                };
                if (IntellixDialog != null)
                {
                    // Indexing quality is offered only when a dialog with suggestions exists, and
                    // it is placed second after type.
                    sortFields.Insert(1, Tuple.Create(SystemEntryIndexingQualityId, sortByIndexingQualityOnString));
                }
                return sortFields;
            }
        }

        #region Result List

        // Reference to another filecabinet, when the organization filter was specified.
        public FileCabinetWrapper AssignedCabinet { get; set; }
        #endregion
        #endregion

        public async Task QueryForDocumentsAsync(CancellationToken token)
        {
            Connector conn = Connector.Instance;
            if (!conn.IsLoggedIn)
            {
                throw new DisconnectedException("Called FileCabinetWrapper.QueryForDocumentsAsync while not logged in.");
            }

            string fileCabinetId = Id; // Save this so we can rely on it being sufficiently unchanged.
            DocuWare.Platform.ServerClient.FileCabinet platformFileCabinet = conn.GetCachedObject(fileCabinetId, Platform_ClassName) as DocuWare.Platform.ServerClient.FileCabinet;
            if (platformFileCabinet == null)
            {
                // Recover from possibly unusual situation where the FileCabinetWrapper exists, but the platform object has been
                // removed from the cache (could happen with app crash or process termination etc.)
                await RestorePlatformObjectsAsync(token);
                platformFileCabinet = conn.GetCachedObject(fileCabinetId, Platform_ClassName) as DocuWare.Platform.ServerClient.FileCabinet;
                if (platformFileCabinet == null)
                {
                    throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_FileCabinet, "Called FileCabinetWrapper.QueryForDocumentsAsync for a filecabinet that was removed on the server.");
                }
            }

            var fileCabinetReference = ThreadSafeReference.Create(this);

            KeysArray sortOrderList = null;
            SortOrderWrapper firstNonNullSortOrder = SortOrder.FirstOrDefault(so => so.Field != null);
            // Only the first entry with a non-null Field is used. UpdateSortDirectionForFieldAsync
            // stores at most one such entry followed by the trailing null entry, so for field
            // "DWSTOREDATETIME" with Desc this yields "DWSTOREDATETIME Desc".
            string sortOrderConditions = firstNonNullSortOrder != null ? $"{firstNonNullSortOrder.Field} {((SortDirection)firstNonNullSortOrder.SortDirection).ToString()}" : null;
            if (sortOrderConditions == null && IsBasket && conn.DocuWareVersion >= 700)
            {
                // With no user sort field on a basket and server version 700 or later, order by
                // group key, then group index, then newest stored first.
                sortOrderList = new string[] { "DWGROUPKEY Asc", "DWGROUPINDEX Asc", "DWSTOREDATETIME Desc" };
            }
            else
            {
                // When no sort field is set this sends an array holding a single null entry, not
                // an empty array.
                sortOrderList = new string[] { sortOrderConditions };
            }
            // Suggestions are requested only when the cabinet has an intellix dialog.
            bool includeSuggestions = IntellixDialog != null;
            // Only the first page of 50 hits is fetched here. Later pages come through
            // FetchNextChunkAsync on the cached result.
            var respQueryDocuments = await PlatformTaskQueue.Instance.QueueTaskAsync((t) =>
            {
                return conn.ServiceConnection.GetFromDocumentsForDocumentsQueryResultAsync(
                       fileCabinetId: platformFileCabinet.Id,
                       orderBy: sortOrderList,
                       page: 0,
                       count: 50,
                       includeSuggestions: includeSuggestions

                   );
            }, token, true);
            DocumentsQueryResult docQueryResult = respQueryDocuments.Content;

            await DB.Instance.PerformAsync((realm) =>
            {
                FileCabinetWrapper fileCabinet = realm.ResolveReference(fileCabinetReference);
                using (Transaction trans = realm.BeginWrite())
                {
                    // (Re-)delete the documents list, so orphaned query results will get deleted.
                    // Notify the platform that we also delete the documents, so that any later
                    // GetCachedObject will indicate the object being missing.
                    if (fileCabinet.IsBasket && fileCabinet.Documents != null && fileCabinet.Documents.Count > 0)
                    {
                        var oldDocs = fileCabinet.Documents.ToList();
                        fileCabinet.Documents.Clear();
                        foreach (DocumentWrapper doc in oldDocs)
                        {
                            // Delete from cache before removing the wrapper, because we need the ID below.
                            conn.ClearFromCache(DocumentWrapper.Platform_ClassName, $"{fileCabinet.Id}_{doc.Id}");
                            ((Wrappable)doc).Remove();
                        }
                    }
                    
                    // Replace result cache with fetched query result.
                    DocumentsQueryResultWrapper queryResult = WrappableFactory.Create<DocumentsQueryResultWrapper>(realm, docQueryResult);
                    if (docQueryResult.Items != null && docQueryResult.Items.Count > 0)
                    {
                        queryResult.AddItems(fileCabinet, docQueryResult.Items);
                    }

                    // The new result wrapper is built before the old one is removed. The old Id is
                    // cleared from the connector cache first, so a later GetCachedObject reports
                    // it as missing.
                    if (fileCabinet.CachedDocuments != null)
                    {
                        // Notify the platform that we also remove the old query result.
                        // Any later GetCachedObject will indicate the object being missing.
                        conn.ClearFromCache(DocumentsQueryResultWrapper.Platform_ClassName, fileCabinet.CachedDocuments.Id);
                        ((Wrappable)fileCabinet.CachedDocuments).Remove();
                    }
                    // Caching the platform result under the wrapper's Id keeps the two paired for
                    // later paging.
                    conn.CacheObject(docQueryResult, queryResult.Id);
                    fileCabinet.CachedDocuments = queryResult;
                    trans.Commit();
                }
            });
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// In case the platform objects are absent from the cache and the DB has no passWord but valid
        /// cookie, recover the platform objects from the platform server.
        /// ASSUMES that FileCabinetWrapper.Id of this is still a valid primary key.
        /// </summary>
        /// <returns></returns>
        internal async Task RestorePlatformObjectsAsync(CancellationToken token)
        {
            Connector conn = Connector.Instance;

            if (!conn.IsLoggedIn)
            {
                throw new DisconnectedException("Called FileCabinetWrapper.RestorePlatformObjectsAsync while not logged in.");
            }

            // First, we need to obtain the platform object for the Organization this can't access.
            // We can reasonably assume it to be the Organization of the currently logged in account,
            // from which this was fetched.
            RealmAccount account = Realm.All<RealmAccount>().ToList().First((a) => a.IsEqualToAccount(conn.CurrentAccount));
            // The owning organization is found through either its cabinet list or a dialog that
            // points at this cabinet.
            OrganizationWrapper oldOrganization = Realm.All<OrganizationWrapper>().ToList().FirstOrDefault((o) => o.FileCabinets?.FirstOrDefault(f => f.IsValid && f.Equals(this)) != null || o.Dialogs?.FirstOrDefault(d => d.IsValid && d.FileCabinet?.Equals(this) == true) != null);
            if (oldOrganization == null || !oldOrganization.Equals(account.Organization))
            {
                throw new System.InvalidOperationException("This filecabinet does not belong to the organization of the currently connected account.");
            }

            DocuWare.Platform.ServerClient.Organization platformOrganization = conn.GetCachedObject(oldOrganization.Id, OrganizationWrapper.Platform_ClassName) as DocuWare.Platform.ServerClient.Organization;
            if (platformOrganization == null)
            {
                // Then, it was not found in the cache, which means it must have been restored from the DB. In this case, we need 
                // to fetch it from the platform server.
                var orgResponse = await PlatformTaskQueue.Instance.QueueTaskAsync((t) =>
                {
                    return conn.ServiceConnection.ServiceDescription.GetOrganizationsFromOrganizationsRelationAsync( t );
                }, token, true);
                List<DocuWare.Platform.ServerClient.Organization> organizations = orgResponse.Content.Organization;
                // Exactly one organization per account is expected. Zero or several cannot be
                // mapped, so that case fails.
                if (organizations.Count != 1)
                {
                    throw new UnexpectedPlatformResponseException("No or more than one Organisation for an account.");
                }
                // Save it somewhere in cache for later use.
                platformOrganization = organizations[0];
                conn.CacheObject(platformOrganization, platformOrganization.Id);
            }

            // Fetch from the Organization the list of available FileCabinets. Save them to the cache.
            // In fact, all we really need is the filter cabinet, but we can as well fetch them all.
            var fcsResponse = await PlatformTaskQueue.Instance.QueueTaskAsync((t) =>
            {
                return platformOrganization.GetFileCabinetsFromFilecabinetsRelationAsync( t );
            }, token, true);
            List<DocuWare.Platform.ServerClient.FileCabinet> fileCabinets = fcsResponse.Content.FileCabinet;
            // Every cabinet of the organization is cached, which refills the entry that the caller
            // looks up again by Id.
            fileCabinets.ForEach((fileCabinet) => conn.CacheObject(fileCabinet, fileCabinet.Id));

            // No need to update roles, because changes to the organization filter require the app to restart.
        }

        public async Task UploadAsync(IFileUploadInfo fileInfo, CancellationToken token, Func<Document, Task<string>> uploadCallback = null)
        {
            Connector conn = Connector.Instance;
            if (!conn.IsLoggedIn)
            {
                throw new DisconnectedException("Called FileCabinetWrapper.UploadAsync while not logged in.");
            }

            DocuWare.Platform.ServerClient.FileCabinet platformFileCabinet = conn.GetCachedObject(Id, Platform_ClassName) as DocuWare.Platform.ServerClient.FileCabinet;
            if (platformFileCabinet == null)
            {
                // Recover from possibly unusual situation where the FileCabinetWrapper exists, but the platform object has been
                // removed from the cache (could happen with app crash or process termination etc.)
                await RestorePlatformObjectsAsync( token );
                platformFileCabinet = conn.GetCachedObject( Id, Platform_ClassName ) as DocuWare.Platform.ServerClient.FileCabinet;
                if( platformFileCabinet == null )
                {
                    throw new ObjectGoneException( ObjectGoneExceptionCode.Missing_FileCabinet, "Called FileCabinetWrapper.UploadAsync for a filecabinet that was removed on the server." );
                }
            }

            // The split happens at the last dot, and the extension keeps the dot. For example,
            // "scan.v2.pdf" gives base "scan.v2" and extension ".pdf". A name without a dot gets
            // an empty extension.
            int extPos = fileInfo.Name.LastIndexOf( '.' );
            string baseName;
            string extension;
            if( extPos >= 0 )
            {
                baseName = fileInfo.Name.Substring( 0, extPos );
                extension = fileInfo.Name.Substring( extPos, fileInfo.Name.Length - extPos );
            }
            else
            {
                baseName = fileInfo.Name;
                extension = "";
            }
            // The stored title drops the extension, and the source field marks the document as
            // coming from the mobile app.
            Document documentMetaData = new Document()
            {
                Title = baseName,
                Fields = new List<DocumentIndexField>()
                {
                    DocumentIndexField.Create( "DWWBDOCSOURCE", "DocuWare Mobile" )
                }
            };

            var fileCabinetReference = ThreadSafeReference.Create( this );
            await DB.Instance.PerformAsync( (realm) =>
            {
                FileCabinetWrapper fileCabinet = realm.ResolveReference( fileCabinetReference );
                using (Transaction trans = realm.BeginWrite())
                {
                    // Add a placeholder as a child of the FileCabinetWrapper
                    Document dummyDocumentMeta = new Document()
                    {
                        Title = baseName,
                        Fields = new List<DocumentIndexField>() { DocumentIndexField.Create("DWEXTENSION", extension) }
                    };
                    // The placeholder has no server Id. It only shows the pending file in Results
                    // until RemoveUpload takes it out.
                    DocumentWrapper doc = WrappableFactory.Create<DocumentWrapper>(realm, dummyDocumentMeta);
                    FileUploadInfoWithProgress fileUploadInfoWithProgress = fileInfo as FileUploadInfoWithProgress;
                    if (fileUploadInfoWithProgress != null)
                    {
                        // The task Id is stored only for progress-tracked uploads. RemoveUpload
                        // matches on it, so other uploads cannot be found that way.
                        doc.UploadTaskID = fileUploadInfoWithProgress.Id;
                    }
                    fileCabinet.Uploads.Add(doc);
                    trans.Commit();
                }
            });
            // If cancellation happens here, the placeholder stays in Uploads and the file is not
            // sent.
            token.ThrowIfCancellationRequested();

            // Reading Content ensures the response was received. The placeholder is not removed
            // here and must be cleared through RemoveUpload.
            var respUploadDocument = await platformFileCabinet.EasyUploadSingleDocumentAsync(fileInfo, documentMetaData, token);
            _ = respUploadDocument.Content;
        }

        /// <summary>
        /// This must run inside a write transaction on this object's Realm. An unknown Id does
        /// nothing.
        /// </summary>
        public void RemoveUpload(string id)
        {
            var uploadWrapper = Uploads.FirstOrDefault(u => u.UploadTaskID == id);
            if (uploadWrapper != null)
            {
                Uploads.Remove(uploadWrapper);
                ((Wrappable)uploadWrapper).Remove();
            }
        }
    }
}
