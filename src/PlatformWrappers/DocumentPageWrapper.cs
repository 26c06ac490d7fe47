/*
 * Keeps one page of a document section in the Realm database, built from a platform Page object,
 * and fetches or changes that page on the server. Init and Update turn the page's pixel size into
 * units of 1440 per inch and store the content area as fractions of that size. The platform Page
 * itself lives in the connector cache under "{cabinet}_{section}_{page}"; GetPlatformPage looks it
 * up and, when it is missing, asks the owning section to restore its block of pages. Image bytes
 * and other changes are written through a ThreadSafeReference inside DB.Instance.PerformAsync.
 * Stamp and decision calls lock the document, post the request and unlock in a finally block.
 */
using Mobile4.Connect;
using Mobile4.ErrorHandling;
using DocuWare.Platform.ServerClient;
using DocuWare.Services.Http;
using DocuWare.Services.Http.Client;
using Realms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Mobile4.PlatformWrappers
{
    [Preserve(AllMembers = true)]
    public class DocumentPageWrapper : RealmObject, Wrappable
    {
        /// <summary>
        /// Class name given to the connector cache when pages are read, cleared or matched, so it
        /// must match how pages are stored there.
        /// </summary>
        public static readonly string Platform_ClassName = "Page";

        /// <summary>
        /// Called through the Wrappable interface with a platform object; a non-Page throws, and
        /// any Page is mapped the same way Update maps it.
        /// </summary>
        void Wrappable.Init(Object platformObj)
        {
            if (platformObj is Page)
            {
                Page platformPage = platformObj as Page;
                // Example: 2480 px at DpiX 300 gives 2480 / 300 * 1440 = 11904. The double? cast
                // makes the division floating-point, and a null Data makes width null, which later
                // becomes 0.
                double? width = (double?)platformPage.Data?.Width / platformPage.Data?.DpiX * 1440;

                // The height is divided by DpiY, so pages with different horizontal and vertical
                // resolution still get the right size.
                double? height = (double?)platformPage.Data?.Height / platformPage.Data?.DpiY * 1440;

                // The page number as text is the Id, and it is the last part of every cache key
                // for this page.
                Id = platformPage.PageNum.ToString();
                PageNum = platformPage.PageNum;
                Width = width ?? 0;
                Height = height ?? 0;
                // Content-area values are divided by the converted width and height, so they are
                // stored as fractions: a Left of 1190.4 on a width of 11904 gives 0.1. If Data or
                // ContentArea is null, X and Y fall back to 0 and width and height to 1, meaning
                // the whole page.
                ContentAreaRelativeX = platformPage.Data?.ContentArea?.Left / width ?? 0;
                ContentAreaRelativeY = platformPage.Data?.ContentArea?.Top / height ?? 0;
                ContentAreaRelativeWidth = platformPage.Data?.ContentArea?.Width / width ?? 1;
                ContentAreaRelativeHeight = platformPage.Data?.ContentArea?.Height / height ?? 1;
            }
            else
            {
                throw new ArgumentException("Called WrappableFactory.Create<DocumentPageWrapper> with an argument that is not a Page.");
            }
        }

        [Preserve]
        public string Id { get; set; }

        /// <summary>
        /// Same mapping as Init and must stay in step with it. Thumbnail and Preview are left as
        /// they are, so cached images survive a refresh.
        /// </summary>
        void Wrappable.Update(Object platformObj)
        {
            if (platformObj is Page)
            {
                Page platformPage = platformObj as Page;
                double? width = (double?)platformPage.Data?.Width / platformPage.Data?.DpiX * 1440;

                double? height = (double?)platformPage.Data?.Height / platformPage.Data?.DpiY * 1440;

                Id = platformPage.PageNum.ToString();
                PageNum = platformPage.PageNum;
                Width = width ?? 0;
                Height = height ?? 0;
                ContentAreaRelativeX = platformPage.Data?.ContentArea?.Left / width ?? 0;
                ContentAreaRelativeY = platformPage.Data?.ContentArea?.Top / height ?? 0;
                ContentAreaRelativeWidth = platformPage.Data?.ContentArea?.Width / width ?? 1;
                ContentAreaRelativeHeight = platformPage.Data?.ContentArea?.Height / height ?? 1;
            }
            else
            {
                throw new ArgumentException("Called DocumentPageWrapper.Update with an argument that is not a Page.");
            }
        }

        /// <summary>
        /// Needs a login and an already cached Page. It reloads the page from the server, then
        /// updates this record and the cache entry in one write transaction.
        /// </summary>
        public async Task UpdatePlatformPropertiesAsync(CancellationToken token)
        {
            Connector conn = Connector.Instance;
            if (!conn.IsLoggedIn)
                throw new DisconnectedException("Called DocumentPageWrapper.UpdatePlatformPropertiesAsync while not logged in.");

            string fileCabinetDocumentSectionIdPart = GetFileCabinetDocumentSectionId();
            // Example: cabinet "C", section "S" and page Id "3" give the key "C_S_3", the same
            // form GetPlatformPage builds.
            string key = $"{fileCabinetDocumentSectionIdPart}_{Id}";

            Page platformPage = conn.GetCachedObject(key, Platform_ClassName) as Page;
            if (platformPage == null)
                throw new InconsistentObjectStateException("Called DocumentPageWrapper.UpdatePlatformPropertiesAsync while Page is not cached.");

            // The reload runs through the platform task queue, and the reloaded Page replaces the
            // cached one.
            DeserializedHttpResponse<Page> response = await PlatformTaskQueue.Instance.QueueTaskAsync(t => (platformPage.GetPageFromSelfRelationAsync(t)), token);
            platformPage = response.Content;

            // Realm objects belong to the thread that read them. The reference lets the
            // PerformAsync lambda resolve this same page in the realm it is handed.
            ThreadSafeReference.Object<DocumentPageWrapper> pageReference = ThreadSafeReference.Create(this);

            await DB.Instance.PerformAsync(realm =>
            {
                DocumentPageWrapper wrapper = realm.ResolveReference(pageReference);

                using (Transaction trans = realm.BeginWrite())
                {
                    (wrapper as Wrappable).Update(platformPage);
                    // The old entry is cleared before the fresh Page is cached under the same key,
                    // so later lookups get the reloaded object.
                    conn.ClearFromCache(Platform_ClassName, key);
                    conn.CacheObject(platformPage, key);
                    trans.Commit();
                }
            });

            // Cancellation is checked only after the commit, so a cancelled token still leaves the
            // update saved before it throws.
            token.ThrowIfCancellationRequested();
        }

        void Wrappable.Remove()
        {
            // Realm only allows Remove inside a write transaction, so the caller must have one
            // open.
            Realm.Remove(this);
        }

        [Preserve]
        public int PageNum { get; set; }

        [Preserve]
        public double Width { get; set; }

        [Preserve]
        public double Height { get; set; }

        [Preserve]
        public double ContentAreaRelativeX { get; set; }

        [Preserve]
        public double ContentAreaRelativeY { get; set; }

        [Preserve]
        public double ContentAreaRelativeWidth { get; set; }

        [Preserve]
        public double ContentAreaRelativeHeight { get; set; }

        /// <summary>
        /// A null value means "not fetched yet". GetPageThumbnailAsync fills it, and
        /// ApplyStampAsync sets it back to null after a visible stamp.
        /// </summary>
        [Preserve]
        public byte[] Thumbnail { get; set; }

        /// <summary>
        /// Same null-means-unfetched rule as Thumbnail, filled by GetPagePreviewAsync.
        /// </summary>
        [Preserve]
        public byte[] Preview { get; set; }

        /// <summary>
        /// Does nothing if a thumbnail is already stored. Otherwise it downloads the thumbnail
        /// stream and saves its bytes on this page.
        /// </summary>
        public async Task GetPageThumbnailAsync(CancellationToken token)
        {
            if (Thumbnail != null)
                return;

            Connector conn = Connector.Instance;
            if (!conn.IsLoggedIn)
                throw new DisconnectedException("Called DocumentPageWrapper.GetPageThumbnailAsync while not logged in.");

            Stream stream;
            Page platformPage = await GetPlatformPage(token);
            if (platformPage == null)
                throw new InconsistentObjectStateException("Called DocumentPageWrapper.GetPageThumbnailAsync while Page is not cached.");

            stream = (await PlatformTaskQueue.Instance.QueueTaskAsync(t =>
                (platformPage.GetStreamFromThumbnailRelationAsync(t)),
                token)).Content;

            byte[] thumbnailData = null;

            using (MemoryStream ms = new MemoryStream())
            {
                // The whole response is read into memory, 4096 bytes at a time, before anything is
                // written to the database.
                await stream.CopyToAsync(ms, 4096, token);
                thumbnailData = ms.ToArray();
            }

            // The page may have been deleted while the download ran. In that case the bytes are
            // dropped and nothing is written.
            if (IsValid)
            {
                ThreadSafeReference.Object<DocumentPageWrapper> pageReference = ThreadSafeReference.Create(this);

                await DB.Instance.PerformAsync(realm =>
                {
                    DocumentPageWrapper wrapper = realm.ResolveReference(pageReference);

                    using (Transaction trans = realm.BeginWrite())
                    {
                        wrapper.Thumbnail = thumbnailData;
                        trans.Commit();
                    }
                });
            }

            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Works like GetPageThumbnailAsync but uses the low-quality image with annotations, so
        /// stamps show in the preview.
        /// </summary>
        public async Task GetPagePreviewAsync(CancellationToken token)
        {
            if (Preview != null)
                return;

            Connector conn = Connector.Instance;
            if (!conn.IsLoggedIn)
                throw new DisconnectedException("Called DocumentPageWrapper.GetPagePreviewAsync while not logged in.");

            Stream stream;
            Page platformPage = await GetPlatformPage(token);
            if (platformPage == null)
                throw new InconsistentObjectStateException("Called DocumentPageWrapper.GetPagePreviewAsync while Page is not cached or not valid.");

            stream = (await PlatformTaskQueue.Instance.QueueTaskAsync(t =>
                (platformPage.GetStreamFromLowQualityImageWithAnnotationRelationAsync(t)),
                token)).Content;

            byte[] previewData = null;

            using (MemoryStream ms = new MemoryStream())
            {
                await stream.CopyToAsync(ms, 4096, token);
                previewData = ms.ToArray();
            }

            if (IsValid)
            {
                ThreadSafeReference.Object<DocumentPageWrapper> pageReference = ThreadSafeReference.Create(this);

                await DB.Instance.PerformAsync(realm =>
                {
                    DocumentPageWrapper wrapper = realm.ResolveReference(pageReference);

                    using (Transaction trans = realm.BeginWrite())
                    {
                        wrapper.Preview = previewData;
                        trans.Commit();
                    }
                });
            }

            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Finds the platform Page for this page and returns null if no section holds it or it
        /// cannot be restored.
        /// </summary>
        private async Task<Page> GetPlatformPage(CancellationToken token)
        {
            Connector conn = Connector.Instance;

            // Loads every section and takes the first valid one whose Pages list contains this
            // page.
            DocumentSectionWrapper sectionWrapper =
                Realm.All<DocumentSectionWrapper>().ToList().Where(s =>
                s.IsValid && s.Pages != null && s.Pages.Count > 0 &&
                s.Pages.FirstOrDefault(p => p.Equals(this)) != null)
                .FirstOrDefault();

            if (sectionWrapper == null) return null;

            string gabinetId = sectionWrapper.GetFileCabinetId();

            Page platformPage = conn.GetCachedObject($"{gabinetId}_{sectionWrapper.Id}_{this.Id}", Platform_ClassName) as Page;
            if (platformPage != null) return platformPage;

            // Pages are restored in blocks of 50 using integer division: page 0 to 49 is block 0,
            // and page 123 is block 2.
            int blockId = this.PageNum / 50;
            await sectionWrapper.RestorePagesBlockAsync(blockId, token);

            // The cache is read again after the restore and may still return null if the page was
            // not among those restored.
            return conn.GetCachedObject($"{gabinetId}_{sectionWrapper.Id}_{this.Id}", Platform_ClassName) as Page;
        }

        /// <summary>
        /// Returns a server-suggested stamp position when the page offers a "stampBestPosition"
        /// link. Otherwise it returns the fixed point (100, 100).
        /// </summary>
        public async Task<DWPoint> GetBestPositionForStampAsync(StampWrapper stampWrapper, CancellationToken token)
        {
            Connector conn = Connector.Instance;
            if (!conn.IsLoggedIn)
                throw new DisconnectedException("Called DocumentPageWrapper.GetBestPositionForStampAsync while not logged in.");

            Page platformPage = await GetPlatformPage(token);

            // The stamp's current form-field values go with the request, so the suggested position
            // fits the filled-in stamp.
            StampFormFieldValues values = new StampFormFieldValues
            {
                StampId = stampWrapper.Id,
                Field = stampWrapper.FormFields.Select(formFieldWrapper =>
                        formFieldWrapper.GetFormFieldValue()).ToList()
            };

            DWPoint response = null;

            if (platformPage.Links.Any(l => l.rel.Equals("stampBestPosition")))
            {
                // This post is sent directly rather than through PlatformTaskQueue.
                response = (await platformPage.PostToStampBestPositionRelationForDWPointAsync(token, values)).Content;
            }
            else
            {
                response = new DWPoint() {X = 100, Y =100 };
            }

            return response;
        }

        /// <summary>
        /// Places a stamp on the server, then updates local state. A signature stamp closes the
        /// section to further stamps and annotations. A visible stamp clears cached images. The
        /// document is then reloaded, and for some 403 failures it is taken out of its result list.
        /// </summary>
        public async Task ApplyStampAsync(StampWrapper stampWrapper,
            DWPoint positionPoint, string password, CancellationToken token)
        {
            Connector conn = Connector.Instance;
            if (!conn.IsLoggedIn)
                throw new DisconnectedException("Called DocumentPageWrapper.ApplyStampAsync while not logged in.");

            Page page = await GetPlatformPage(token);

            // The same owning-section search as GetPlatformPage; here a missing section is an
            // error instead of a null result.
            DocumentSectionWrapper sectionWrapper =
            Realm.All<DocumentSectionWrapper>().ToList().Where(s =>
            s.IsValid && s.Pages != null && s.Pages.Count > 0 &&
            s.Pages.FirstOrDefault(p => p.Equals(this)) != null)
            .FirstOrDefault();

            if (sectionWrapper == null)
                throw new InvalidOperationException("Callled DocumentPageWrapper.ApplyStampAsync for a page that does not belong to any section or section is not valid.");

            // Finds the first valid document whose Sections contain that section, so the document
            // can be locked and refreshed.
            DocumentWrapper documentWrapper =
            Realm.All<DocumentWrapper>().ToList().Where(d =>
            d.IsValid && d.Sections != null && d.Sections.Count > 0 &&
            d.Sections.FirstOrDefault(s => s.Equals(sectionWrapper)) != null)
            .FirstOrDefault();

            if (documentWrapper == null)
                throw new InvalidOperationException("Callled DocumentPageWrapper.ApplyStampAsync for a page that section does not belong to any document or document is not valid.");

            // The cabinet id comes from the document. It is reused below in both the document key
            // and the page key.
            string gabinetId = documentWrapper.GetFileCabinetId();

            StampPlacement stampPlacement = new StampPlacement
            {
                Location = positionPoint,
                StampId = stampWrapper.Id,
                Password = password,
                Field = stampWrapper.FormFields.Select(formFieldWrapper =>
                        formFieldWrapper.GetFormFieldValue()).ToList()
            };

            // Document key form: "{cabinet}_{document}". If it is not cached, the document's
            // platform objects are restored once before giving up.
            Document platformDocument = conn.GetCachedObject($"{gabinetId}_{documentWrapper.Id}", DocumentWrapper.Platform_ClassName) as Document;
            if (platformDocument == null)
            {
                await documentWrapper.RestorePlatformObjectsAsync(token);

                platformDocument =
                    conn.GetCachedObject($"{gabinetId}_{documentWrapper.Id}", DocumentWrapper.Platform_ClassName) as Document;

                if (platformDocument == null)
                {
                    throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Document, "Called DocumentPageWrapper.ApplyStampAsync for a document that has been deleted on the server.");
                }
            }

            // Interval "00:01:30" is a lock of one minute thirty seconds. The lock is taken before
            // the try, so if locking fails, no unlock is sent.
            LockInfo lockInfo = new LockInfo
            {
                Interval = "00:01:30",
                Operation = "Viewer"
            };
            _ = (await PlatformTaskQueue.Instance.QueueTaskAsync(t =>
                (platformDocument.PostToLockRelationForStringAsync(t, lockInfo)),
                token)).Content;

            try
            {
                // The extra argument to QueueTaskAsync is false for password-protected stamps.
                _ = (await PlatformTaskQueue.Instance.QueueTaskAsync(t =>
                    (page.PostToStampRelationForAnnotationAsync(t, stampPlacement)),
                    token, !stampWrapper.PasswordProtected)).Content;
            }
            finally
            {
                // The unlock is in finally, so it is sent even when the stamp post fails. The
                // delete call itself gets CancellationToken.None.
                _ = (await PlatformTaskQueue.Instance.QueueTaskAsync(t =>
                    (platformDocument.DeleteLockRelationAsync(CancellationToken.None)),
                    token)).Content;
            }

            // After a signature stamp, the section is marked as no longer taking stamps or
            // annotations.
            if (stampWrapper.Signature)
            {
                ThreadSafeReference.Object<DocumentSectionWrapper> sectionReference = ThreadSafeReference.Create(sectionWrapper);

                await DB.Instance.PerformAsync(realm =>
                {
                    DocumentSectionWrapper wrapper = realm.ResolveReference(sectionReference);

                    using (Transaction trans = realm.BeginWrite())
                    {
                        wrapper.AllowStamps = false;
                        wrapper.AllowAnnotations = false;
                        trans.Commit();
                    }
                });

                token.ThrowIfCancellationRequested();
            }

            // A visible stamp changes the page image, so both stored images are cleared; the next
            // Get...Async call downloads them again.
            if (!stampWrapper.IsHidden)
            {
                ThreadSafeReference.Object<DocumentPageWrapper> pageReference = ThreadSafeReference.Create(this);

                await DB.Instance.PerformAsync(realm =>
                {
                    DocumentPageWrapper wrapper = realm.ResolveReference(pageReference);

                    using (Transaction trans = realm.BeginWrite())
                    {
                        wrapper.Thumbnail = null;
                        wrapper.Preview = null;
                        trans.Commit();
                    }
                });

                token.ThrowIfCancellationRequested();
            }

            // Failures from here on are refresh failures after the stamp was posted. The catch
            // below decides whether to rethrow or drop the document from its list.
            try
            {
                if (!stampWrapper.IsHidden)
                {
                    Page platformPage = (await PlatformTaskQueue.Instance.QueueTaskAsync(t =>
                        (page.GetPageFromSelfRelationAsync(t)),
                        token)).Content;

                    // The reloaded Page is cached under the same "{cabinet}_{section}_{page}" key
                    // that GetPlatformPage reads.
                    conn.CacheObject(platformPage, $"{gabinetId}_{sectionWrapper.Id}_{this.Id}");
                }

                var response = await PlatformTaskQueue.Instance.QueueTaskAsync(t =>
                    (platformDocument.GetDocumentFromSelfRelationAsync(t)),
                    token);

                platformDocument = response.Content;
                // The reloaded document is stored under the key form used for the lookup above.
                conn.CacheObject(platformDocument, $"{gabinetId}_{platformDocument.Id}");

                if (documentWrapper != null)
                {
                    ThreadSafeReference.Object<DocumentWrapper> documentReference = ThreadSafeReference.Create(documentWrapper);
                    // Computed before PerformAsync because this page and the stamp are
                    // thread-bound and cannot be read inside the lambda. Only a visible stamp on
                    // page 0 clears the document thumbnail.
                    bool removeDocumentThumbnail = this.PageNum == 0 && !stampWrapper.IsHidden;
                    
                    await DB.Instance.PerformAsync(realm =>
                    {
                        DocumentWrapper wrapper = realm.ResolveReference(documentReference);

                        using (Transaction trans = realm.BeginWrite())
                        {
                            if (removeDocumentThumbnail)
                            {
                                wrapper.Thumbnail = null;
                            }

                            (wrapper as Wrappable).Update(platformDocument);
                            trans.Commit();
                        }
                    });

                    token.ThrowIfCancellationRequested();
                }
            }
            catch (Exception requestException)
            {
                // Looks for a valid query result that lists the document. If there is none, the
                // original exception is rethrown.
                DocumentsQueryResultWrapper resultsWrapper = Realm.All<DocumentsQueryResultWrapper>().ToList().Where(l =>
                    l.IsValid && l.Items != null && l.Items.Count > 0 &&
                    l.Items.FirstOrDefault(d => d.Equals(documentWrapper)) != null)
                    .FirstOrDefault();

                if (resultsWrapper == null)
                    throw requestException;

                // The result must also belong to a dialog through CachedDocuments. Otherwise the
                // exception is rethrown.
                DialogWrapper listWrapper = Realm.All<DialogWrapper>().ToList().Where(d =>
                    d.IsValid && d.CachedDocuments != null && d.CachedDocuments.Equals(resultsWrapper))
                    .FirstOrDefault();

                if (listWrapper == null)
                    throw requestException;

                // Only an HTTP 403, on a stamp set to close the document or open the next one, is
                // handled here. Every other failure reaches the rethrow at the end.
                if (requestException is HttpClientRequestException &&
                        (int)((HttpClientRequestException)requestException).StatusCode == 403)
                {
                    if (stampWrapper.CloseAfterStampSet || stampWrapper.AutomaticallyOpenNextDocument)
                    {
                        if (documentWrapper != null && resultsWrapper != null)
                        {
                            ThreadSafeReference.Object<DocumentWrapper> documentReference = ThreadSafeReference.Create(documentWrapper);
                            ThreadSafeReference.Object<DocumentsQueryResultWrapper> resultsReference = ThreadSafeReference.Create(resultsWrapper);
                            ThreadSafeReference.Object<DialogWrapper> listReference = listWrapper != null ? 
                                ThreadSafeReference.Create(listWrapper) : null;
                            
                            await DB.Instance.PerformAsync(realm =>
                            {
                                DocumentWrapper document = realm.ResolveReference(documentReference);
                                DocumentsQueryResultWrapper result = realm.ResolveReference(resultsReference);
                                DialogWrapper dialogWrapper = listReference != null ? realm.ResolveReference(listReference) : null;

                                using (Transaction trans = realm.BeginWrite())
                                {
                                    // The document is removed from the result list and both
                                    // counters go down by one, so the stored counts match the
                                    // shorter list.
                                    result.Items.Remove(document);
                                    result.Count--;
                                    
                                    if(dialogWrapper != null)
                                        dialogWrapper.ListsCount--;

                                    trans.Commit();
                                }
                            });

                            token.ThrowIfCancellationRequested();
                            // The 403 case returns normally, so the caller sees success with the
                            // document gone from the list.
                            return;
                        }
                    }
                }

                throw requestException;
            }
        }

        /// <summary>
        /// Confirms a workflow decision by placing its stamp on this page. It needs a decision
        /// taken by stamp or auto-stamped, a task holding it and a workflow holding that task.
        /// </summary>
        public async Task ConfirmDecisionWithStampAsync(DecisionWrapper decisionWrapper,
            DWPoint positionPoint, CancellationToken token)
        {
            Connector conn = Connector.Instance;
            if (!conn.IsLoggedIn)
                throw new DisconnectedException("Called DocumentPageWrapper.ApplyDecisionAsync while not logged in.");

            if (!decisionWrapper.TakenByStamp && !decisionWrapper.AutoStamp)
                throw new InvalidOperationException("The decision does not have a stamp.");

            Page page = await GetPlatformPage(token);

            WorkflowTaskWrapper taskWrapper =
            Realm.All<WorkflowTaskWrapper>().ToList().Where(t =>
            t.IsValid && t.Decisions != null && t.Decisions.Count > 0 &&
            t.Decisions.FirstOrDefault(d => d.Equals(decisionWrapper)) != null)
            .FirstOrDefault();

            if (taskWrapper == null)
                throw new InvalidOperationException("The decision does not belong to any task.");

            WorkflowWrapper workflowWrapper =
            Realm.All<WorkflowWrapper>().ToList().Where(w =>
            w.IsValid && w.Tasks != null && w.Tasks.Count > 0 &&
            w.Tasks.FirstOrDefault(t => t.Equals(taskWrapper)) != null)
            .FirstOrDefault();

            if (workflowWrapper == null)
                throw new InvalidOperationException("The decision does not belong to any workflow.");

            // The document comes from the task rather than from this page's section, so both
            // cabinet id and document id are read from it.
            string gabinetId = taskWrapper.Document.GetFileCabinetId();

            Document platformDocument = conn.GetCachedObject($"{gabinetId}_{taskWrapper.Document.Id}", DocumentWrapper.Platform_ClassName) as Document;
            if (platformDocument == null)
            {
                await taskWrapper.Document.RestorePlatformObjectsAsync(token);

                platformDocument =
                    conn.GetCachedObject($"{gabinetId}_{taskWrapper.Document.Id}", DocumentWrapper.Platform_ClassName) as Document;

                if (platformDocument == null)
                {
                    throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Document, "Called DocumentPageWrapper.ConfirmDecisionWithStampAsync for a document that has been deleted on the server.");
                }
            }

            // Interval "00:01:00" is a one-minute lock, taken before the try like in
            // ApplyStampAsync.
            LockInfo lockInfo = new LockInfo
            {
                Interval = "00:01:00",
                Operation = "Viewer"
            };

            _ = (await PlatformTaskQueue.Instance.QueueTaskAsync(t =>
                (platformDocument.PostToLockRelationForStringAsync(t, lockInfo)),
                token)).Content;

            try
            {
                // Servers at or above DW_700 get the newer placement type, which has a numeric
                // DecisionId plus instance and workflow ids. Int32.Parse throws FormatException if
                // the decision Id is not numeric.
                if (conn.DocuWareVersion >= DocuWareVersion.DW_700)
                {
                    DecisionStampPlacement decisionStampPlacement = new DecisionStampPlacement
                    {
                        Location = positionPoint,
                        DecisionId = System.Int32.Parse(decisionWrapper.Id),
                        InstanceId = taskWrapper.InstanceId,
                        WorkflowId = workflowWrapper.Id,
                        TaskId = taskWrapper.Id,
                        Layer = 1,
                        IsController = false
                    };

                    // Field is set only when the decision has form fields. Their values are
                    // fetched one at a time in list order.
                    if (decisionWrapper.FormFields.Count > 0)
                    {
                        decisionStampPlacement.Field = new List<FormFieldValue>();

                        foreach (var taskFormFieldWrapper in decisionWrapper.FormFields)
                        {
                            decisionStampPlacement.Field.Add(await taskFormFieldWrapper.GetDecisionFormFieldValue(token));
                        }
                    }

                    AnnotationsPlacement annotation = new AnnotationsPlacement
                    {
                        Items = new List<object> {
                            decisionStampPlacement
                        }
                    };

                    _ = (await PlatformTaskQueue.Instance.QueueTaskAsync(t =>
                        (page.PostToAnnotationRelationForAnnotationAsync(t, annotation)),
                        token)).Content;
                }
                else
                {
                    // Older servers get the Bpw placement type, with the decision Id kept as a
                    // string and no instance or workflow id.
                    DocuWare.Platform.Bpw.Schemas.DecisionStampPlacement decisionStampPlacement = new DocuWare.Platform.Bpw.Schemas.DecisionStampPlacement
                    {
                        Location = positionPoint,
                        DecisionId = decisionWrapper.Id,
                        TaskId = taskWrapper.Id,
                        Layer = 1,
                        IsController = false
                    };

                    if (decisionWrapper.FormFields.Count > 0)
                    {
                        decisionStampPlacement.Field = new List<FormFieldValue>();

                        foreach (var taskFormFieldWrapper in decisionWrapper.FormFields)
                        {
                            decisionStampPlacement.Field.Add(await taskFormFieldWrapper.GetDecisionFormFieldValue(token));
                        }
                    }

                    AnnotationsPlacement annotation = new AnnotationsPlacement
                    {
                        Items = new List<object> {
                            decisionStampPlacement
                        }
                    };

                    _ = (await PlatformTaskQueue.Instance.QueueTaskAsync(t =>
                        (page.PostToAnnotationRelationForAnnotationAsync(t, annotation)),
                        token)).Content;
                }
            }
            finally
            {
                // The lock is always released. Unlike ApplyStampAsync, no cached page, image or
                // document is refreshed afterwards.
                _ = (await PlatformTaskQueue.Instance.QueueTaskAsync(t =>
                    (platformDocument.DeleteLockRelationAsync(CancellationToken.None)),
                    token)).Content;
            }
        }

        /// <summary>
        /// Returns the "{cabinet}_{section}" prefix of this page's cache key, and throws if no
        /// section holds the page.
        /// </summary>
        internal string GetFileCabinetDocumentSectionId()
        {
            DocumentSectionWrapper sectionWrapper =
                Realm.All<DocumentSectionWrapper>().ToList().Where(s =>
                s.IsValid && s.Pages != null && s.Pages.Count > 0 &&
                s.Pages.FirstOrDefault(p => p.Equals(this)) != null)
                .FirstOrDefault();

            if (sectionWrapper == null)
                throw new InvalidOperationException("This page does not belong to any section.");

            return $"{sectionWrapper.GetFileCabinetId()}_{sectionWrapper.Id}";
        }
    }
}
