/*
 * Stores a server document's metadata as a Realm object and keeps it in step with the platform
 * Document held in the connector's object cache. Each async operation requires a login and looks
 * up the cached Document under a key made of the file cabinet id, an underscore and the document
 * id. On a cache miss it calls RestorePlatformObjectsAsync and retries the lookup, and throws
 * ObjectGoneException if the Document is still missing. Realm writes go through
 * DB.Instance.PerformAsync, which resolves a ThreadSafeReference to this object and writes inside
 * a transaction. Init and Update copy scalar values and rebuild the child field wrappers, and
 * Remove deletes child wrappers before the object itself.
 */
using DocuWare.Platform.ServerClient;
using DocuWare.Services.Http;
using Mobile4.Connect;
using Mobile4.ErrorHandling;
using Mobile4.Upload;
using Mobile4.Utils;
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
    public class DocumentWrapper : RealmObject, Wrappable
    {
        /// <summary>
        /// Class name passed to every cache lookup and ClearFromCache call, together with the
        /// cabinet-and-id key.
        /// </summary>
        public static readonly string Platform_ClassName = "Document";

        #region Realm properties
        /// <summary>
        /// Server document id kept as text; RestorePlatformObjectsAsync parses it with
        /// Convert.ToInt32, so a non-numeric value throws there.
        /// </summary>
        public string Id { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// When true, GetDocumentThumbnailAsync returns at once without requesting a thumbnail.
        /// </summary>
        public bool IsDBRecord { get; set;  }

        public bool IsEmail { get; set; }

        public bool HasAppendedDocuments { get; set; }

        /// <summary>
        /// A value above 1 forces HasAppendedDocuments to true and gives original-format downloads
        /// a .zip file name.
        /// </summary>
        public int SectionCount { get; set; }

        /// <summary>
        /// Getter-only list owned by Realm; Init and Update empty it and refill it from the
        /// server's index fields.
        /// </summary>
        public IList<DocumentIndexFieldWrapper> Fields { get; }

        /// <summary>
        /// Holds the server's SuggestionField entries, wrapped in the same wrapper type as Fields
        /// and rebuilt along with it.
        /// </summary>
        public IList<DocumentIndexFieldWrapper> Suggestions { get; }

        /// <summary>
        /// Stays null until GetDocumentThumbnailAsync stores the downloaded bytes; once set, that
        /// method does not fetch it again.
        /// </summary>
        public byte[] Thumbnail { get; set; }

        public IList<DocumentSectionWrapper> Sections { get; }

        /// <summary>
        /// Integer cast of the server's IntellixTrust enum value.
        /// </summary>
        public int IntellixTrust { get; set; }

        public string UploadTaskID { get; set; }
        #endregion

        #region Wrappable implementation
        /// <summary>
        /// Called through the Wrappable interface when a wrapper is created from a platform
        /// Document. It sets Id and then fills every other property the same way Update does.
        /// </summary>
        void Wrappable.Init(object platformObj)
        {
            if (platformObj is Document document)
            {
                Id = document.Id.ToString();
                Title = document.Title;
                // Comparing with true turns a null Flags into false, so a Document without Flags
                // clears all three flags.
                IsDBRecord = document.Flags?.IsDBRecord == true;
                IsEmail = document.Flags?.IsEmail == true;
                HasAppendedDocuments = document.Flags?.HasAppendedDocuments == true;
                IntellixTrust = (int)document.IntellixTrust;
                SectionCount = document.SectionCount;
                // A document with more than one section counts as having appended documents even
                // when the flag is off. For example, null Flags with SectionCount 3 ends with
                // HasAppendedDocuments true.
                if (!HasAppendedDocuments && document.SectionCount > 1)
                {
                    HasAppendedDocuments = true;
                }
                // Clearing first keeps repeated calls from adding duplicates. The old child
                // wrappers are deleted from Realm, not just unlinked.
                ClearDocumentFieldValues();
                InsertDocumentFieldValues(document);
            }
            else
            {
                throw new ArgumentException("Called WrappableFactory.Create<DocumentWrapper> with an argument that is not a Document.");
            }
        }

        /// <summary>
        /// Same as Init, except that Id is left unchanged. The callers in this class run it inside
        /// a Realm write transaction, because it sets managed properties and creates child
        /// wrappers.
        /// </summary>
        public void Update(object platformObj)
        {
            if (platformObj is Document document)
            {
                Title = document.Title;
                IsDBRecord = document.Flags?.IsDBRecord == true;
                IsEmail = document.Flags?.IsEmail == true;
                HasAppendedDocuments = document.Flags?.HasAppendedDocuments == true;
                IntellixTrust = (int)document.IntellixTrust;
                SectionCount = document.SectionCount;
                if (!HasAppendedDocuments && document.SectionCount > 1)
                {
                    HasAppendedDocuments = true;
                }
                ClearDocumentFieldValues();
                InsertDocumentFieldValues(document);
            }
            else
            {
                throw new ArgumentException("Called DocumentWrapper.Update with an argument that is not a Document.");
            }
        }

        /// <summary>
        /// Reloads the document from the server, rebuilds its section wrappers in Realm, and then
        /// asks each section to refresh itself.
        /// </summary>
        public async Task UpdatePlatformPropertiesAsync(CancellationToken token)
        {
            var conn = Connector.Instance;
            if (!conn.IsLoggedIn)
            {
                throw new DisconnectedException("Called DocumentWrapper.UpdatePlatformPropertiesAsync while not logged in.");
            }

            // Throws InvalidOperationException when no file cabinet lists this document.
            var fileCabinetId = GetFileCabinetId();

            // For example, cabinet id "abc" and document id "42" give the key "abc_42".
            var fileCabinetDocumentId = fileCabinetId + "_" + Id;
            var platformDocument = conn.GetCachedObject(fileCabinetDocumentId, Platform_ClassName) as Document;
            // A cache miss is filled by RestorePlatformObjectsAsync, which already fetches a fresh
            // copy. A cache hit may be stale, so the else branch reloads it through the self
            // relation.
            if (platformDocument == null)
            {
                await RestorePlatformObjectsAsync(token);
                platformDocument = conn.GetCachedObject(fileCabinetDocumentId, Platform_ClassName) as Document;
                if (platformDocument == null)
                {
                    throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Document, "Called DocumentWrapper.UpdatePlatformPropertiesAsync for a document that has been deleted on the server.");
                }
            }
            else
            {
                var documentResult = await PlatformTaskQueue.Instance.QueueTaskAsync(t => platformDocument.GetDocumentFromSelfRelationAsync(t), token);
                platformDocument = documentResult.Content;
                // The old entry is cleared before the reloaded Document is cached under the same
                // key.
                conn.ClearFromCache(Platform_ClassName, fileCabinetDocumentId);
                conn.CacheObject(platformDocument, fileCabinetDocumentId);
            }
            // Guarantees a list for the ForEach and UpdateList calls inside the write block, even
            // when the server sent no sections.
            if (platformDocument.Sections == null)
            {
                platformDocument.Sections = new List<Section>();
            }

            // The reference lets PerformAsync resolve this object on its own Realm instance.
            var documentReference = ThreadSafeReference.Create(this);
            await DB.Instance.PerformAsync(realm =>
            {
                var documentWrapper = realm.ResolveReference(documentReference);
                using var transaction = realm.BeginWrite();

                // First, clear any existing section references
                if (documentWrapper.Sections != null && documentWrapper.Sections.Count > 0)
                {
                    // The sections are copied first, so that the Realm list can be cleared and
                    // each old section wrapper deleted without changing the list during iteration.
                    var sectionWrapperList = documentWrapper.Sections.ToList();
                    documentWrapper.Sections.Clear();
                    foreach (var sectionWrapper in sectionWrapperList)
                    {
                        ((Wrappable)sectionWrapper).Remove();
                    }
                }
                   
                // Update the document and its sections so that the wrapper collection is properly populated when we get the references right below.
                // Otherwise, the relationship between section references will be out of scope.
                ((Wrappable)documentWrapper).Update(platformDocument);
                // Each section is cached under cabinet id plus section id, so section wrappers can
                // find their platform object later.
                platformDocument.Sections.ForEach(section =>
                {
                    conn.CacheObject(section, fileCabinetId + "_" + section.Id);
                });
                // Matches remote sections to wrappers by section Id, and creates missing wrappers
                // through WrappableFactory.Create in the same transaction.
                UpdateExtension.UpdateList(documentWrapper.Sections, platformDocument.Sections, remoteItem => remoteItem.Id, realm, WrappableFactory.Create<DocumentSectionWrapper>);

                transaction.Commit();
            });

            // Cancellation is checked only after the commit, so a cancel request does not undo the
            // write already made.
            token.ThrowIfCancellationRequested();

            // Update the sections at last. We do this because we need to be able to remove all the existing sections,
            // in case they have been deleted on the server, but only after the document has been updated and the correct
            // references to existing sections have been found.
            foreach (var sectionWrapper in Sections)
            {
                // Sections refresh one after another; an exception from one section stops the loop
                // for the rest.
                await ((Wrappable)sectionWrapper).UpdatePlatformPropertiesAsync(token);
            }
        }

        /// <summary>
        /// Deletes the field and suggestion wrappers, then the section wrappers, and then this
        /// object. It needs an open write transaction, and this object is removed last because its
        /// lists cannot be read once it is deleted.
        /// </summary>
        public void Remove()
        {
            ClearDocumentFieldValues();
            if (Sections != null && Sections.Count > 0)
            {
                // ToList is required for a new list to be made, in order to avoid modifying the list while iterating it
                var sectionWrapperList = Sections.ToList();
                // Unlinks the sections before deleting them, using the copy taken just above.
                Sections.Clear();
                foreach (var sectionWrapper in sectionWrapperList)
                {
                    ((Wrappable)sectionWrapper).Remove();
                }
            }
            
            Realm.Remove(this);
        }
        #endregion

    #region Wrapper-specific
        //populates the referenced list
        private void InsertDocumentFieldValues(Document document)
        {
            // A null Document leaves both lists unchanged.
            if (document != null)
            {

                if (document.Fields != null)
                {
                    foreach (DocumentIndexField field in document.Fields)
                    {
                        // Passes this object's Realm, so the new field wrapper is stored in the
                        // same database as its parent.
                        DocumentIndexFieldWrapper value = WrappableFactory.Create<DocumentIndexFieldWrapper>(Realm, field);
                        Fields.Add(value);
                    }
                }

                if (document.Suggestions != null)
                {
                    foreach (SuggestionField field in document.Suggestions)
                    {
                        DocumentIndexFieldWrapper value = WrappableFactory.Create<DocumentIndexFieldWrapper>(Realm, field);
                        Suggestions.Add(value);
                    }
                }
            }
        }

        //deletes the referenced list
        private void ClearDocumentFieldValues()
        {
            // Copy, clear, then delete, as with the sections in Remove, so that the list is not
            // changed while it is being iterated.
            if (Fields != null && Fields.Count > 0)
            {
                var documentIndexFieldWrapperList = Fields.ToList();
                Fields.Clear();
                foreach (var documentIndexFieldWrapper in documentIndexFieldWrapperList)
                {
                    ((Wrappable)documentIndexFieldWrapper).Remove();
                }
            }

            if (Suggestions != null && Suggestions.Count > 0)
            {
                var documentIndexFieldWrapperList = Suggestions.ToList();
                Suggestions.Clear();
                foreach (var documentIndexFieldWrapper in documentIndexFieldWrapperList)
                {
                    ((Wrappable)documentIndexFieldWrapper).Remove();
                }
            }
        }

        /// <summary>
        /// Builds a download file name from the ToFileName form of Title. Any download type other
        /// than OriginalFormat gets ".pdf". For OriginalFormat, more than one section gets ".zip";
        /// otherwise the first DWEXTENSION value is lower-cased and appended as it is, with no dot
        /// added. For example, a value of ".DOCX" gives "&lt;name&gt;.docx", and a missing field or
        /// value gives no extension.
        /// </summary>
        public string GetFileNameForDocumentDownload(DownloadTypeEnum downloadType)
        {
            string fileName = Title.ToFileName();
            if (downloadType == DownloadTypeEnum.OriginalFormat)
            {
                if (SectionCount > 1)
                {
                    fileName += ".zip";
                }
                else
                {
                    DocumentIndexFieldWrapper extensionField = Fields.FirstOrDefault(f => f.Name == "DWEXTENSION");
                    if (extensionField != null && extensionField.Values.Count > 0)
                    {
                        var extensionString = extensionField.Values[0].String;
                        if (extensionString != null)
                        {
                            fileName += extensionString.ToLower();
                        }
                    }
                }
            }
            else
            {
                fileName += ".pdf";
            }
            return fileName;
        }

        /// <summary>
        /// Fetches the Document the same way UpdatePlatformPropertiesAsync does, but refreshes only
        /// this wrapper's properties and fields, leaving the section wrappers as they are.
        /// </summary>
        public async Task UpdateDocumentFromSelfRelationAsync(CancellationToken token)
        {
            var conn = Connector.Instance;
            if (!conn.IsLoggedIn)
            {
                throw new DisconnectedException("Called DocumentWrapper.UpdateDocumentFromSelfRelationAsync while not logged in.");
            }

            var fileCabinetId = GetFileCabinetId();

            var fileCabinetDocumentId = fileCabinetId + "_" + Id;
            var platformDocument = conn.GetCachedObject(fileCabinetDocumentId, Platform_ClassName) as Document;
            if (platformDocument == null)
            {
                await RestorePlatformObjectsAsync(token);
                platformDocument = conn.GetCachedObject(fileCabinetDocumentId, Platform_ClassName) as Document;
                if (platformDocument == null)
                {
                    throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Document, "Called DocumentWrapper.UpdateDocumentFromSelfRelationAsync for a document that has been deleted on the server.");
                }
            }
            else
            {
                var documentResult = await PlatformTaskQueue.Instance.QueueTaskAsync(t => platformDocument.GetDocumentFromSelfRelationAsync(t), token);
                platformDocument = documentResult.Content;
                conn.ClearFromCache(Platform_ClassName, fileCabinetDocumentId);
                conn.CacheObject(platformDocument, fileCabinetDocumentId);
            }

            // False once the object has been deleted from Realm; the reloaded Document then stays
            // in the cache and nothing is written.
            if (IsValid)
            {
                ThreadSafeReference.Object<DocumentWrapper> documentReference = ThreadSafeReference.Create(this);
                await DB.Instance.PerformAsync(realm =>
                {
                    var documentWrapper = realm.ResolveReference(documentReference);
                    using (var transaction = realm.BeginWrite())
                    {
                        // The reference can resolve to null if the document was deleted in the
                        // meantime, and the empty transaction is still committed.
                        if (documentWrapper != null)
                        {
                            ((Wrappable)documentWrapper).Update(platformDocument);
                        }
                        transaction.Commit();
                    }
                });

                token.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Downloads the thumbnail stream once and stores its bytes. Unlike the update methods, a
        /// cache hit is used as it is, without a reload.
        /// </summary>
        public async Task GetDocumentThumbnailAsync(CancellationToken token)
        {
            if (Thumbnail != null || IsDBRecord)
            {
                return;
            }

            var conn = Connector.Instance;
            if (!conn.IsLoggedIn)
            {
                throw new DisconnectedException("Called DocumentWrapper.GetDocumentThumbnailAsync while not logged in.");
            }

            var fileCabinetId = GetFileCabinetId();

            var fileCabinetDocumentId = fileCabinetId + "_" + Id;
            var platformDocument = conn.GetCachedObject(fileCabinetDocumentId, Platform_ClassName) as Document;
            if (platformDocument == null)
            {
                await RestorePlatformObjectsAsync(token);
                platformDocument = conn.GetCachedObject(fileCabinetDocumentId, Platform_ClassName) as Document;
                if (platformDocument == null)
                {
                    throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Document, "Called DocumentWrapper.GetDocumentThumbnailAsync for a document that has been deleted on the server.");
                }
                // This check runs only on the restore path, where the wrapper may have been
                // deleted during the await.
                if (!IsValid)
                {
                    return;
                }
            }

            // The reference is created before the network await, while the code still runs on the
            // thread that owns this object.
            var documentReference = ThreadSafeReference.Create(this);
            var streamResult = await PlatformTaskQueue.Instance.QueueTaskAsync(t => platformDocument.GetStreamFromThumbnailRelationAsync(t), token);

            byte[] thumbnailData = null;
            using (var ms = new MemoryStream())
            {
                // Buffers the whole thumbnail in memory, using 4096-byte copy chunks, before it is
                // written to Realm.
                await streamResult.Content.CopyToAsync(ms, 4096, token);
                thumbnailData = ms.ToArray();
            }

            await DB.Instance.PerformAsync(realm =>
            {
                DocumentWrapper documentWrapper = realm.ResolveReference(documentReference);
                // If the wrapper was deleted during the download, the bytes are discarded.
                if (documentWrapper != null)
                {
                    using (var transaction = realm.BeginWrite())
                    {
                        documentWrapper.Thumbnail = thumbnailData;
                        transaction.Commit();
                    }
                }
            });

            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Streams the document content into a file at path and reports cumulative bytes through
        /// progressReporter.
        /// </summary>
        public async Task DownloadDocumentContentAsync(string path, DownloadTypeEnum type, IProgress<FileProgress> progressReporter, CancellationToken token)
        {
            var conn = Connector.Instance;
            if (!conn.IsLoggedIn)
            {
                throw new DisconnectedException("Called DocumentWrapper.DownloadDocumentContentAsync while not logged in.");
            }

            var fileCabinetId = GetFileCabinetId();

            var fileCabinetDocumentId = fileCabinetId + "_" + Id;
            var platformDocument = conn.GetCachedObject(fileCabinetDocumentId, Platform_ClassName) as Document;
            if (platformDocument == null)
            {
                await RestorePlatformObjectsAsync(token);
                platformDocument = conn.GetCachedObject(fileCabinetDocumentId, Platform_ClassName) as Document;
                if (platformDocument == null)
                {
                    throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Document, "Called DocumentWrapper.DownloadDocumentContentAsync for a document that has been deleted on the server.");
                }
            }

            // A cached Document without a file-download link is reloaded through its self relation
            // before the download request is posted.
            if (string.IsNullOrEmpty(platformDocument.FileDownloadRelationLink))
            {
                var documentResult = await PlatformTaskQueue.Instance.QueueTaskAsync(t => platformDocument.GetDocumentFromSelfRelationAsync(t), token);
                platformDocument = documentResult.Content;
                conn.ClearFromCache(Platform_ClassName, fileCabinetDocumentId);
                conn.CacheObject(platformDocument, fileCabinetDocumentId);
            }

            // KeepAnnotations is set only for PDFWithAnnotations. Every type except OriginalFormat
            // asks for PDF, and OriginalFormat asks for Auto.
            var streamResult = await PlatformTaskQueue.Instance.QueueTaskAsync
                (
                     cancellationToken => platformDocument.PostToFileDownloadRelationForStreamAsync
                     (
                         cancellationToken,
                         new FileDownload
                         {
                             KeepAnnotations = type == DownloadTypeEnum.PDFWithAnnotations,
                             TargetFileType = type != DownloadTypeEnum.OriginalFormat ? FileDownloadType.PDF : FileDownloadType.Auto
                         }
                     ),
                     token
                );

            // The copy runs through Task.Run. File.Create replaces any existing file at path, and
            // the using blocks dispose both streams even when the copy throws or is cancelled.
            await Task.Run(async () =>
            {
                var inputStream = streamResult.Content;
                using (var outputStream = File.Create(path))
                {
                    using (inputStream)
                    {
                        int progress = 0;
                        // Reads in chunks of up to 16384 bytes; a read may return fewer.
                        byte[] buffer = new byte[16384];

                        int charactersReadThisIteration;
                        while ((charactersReadThisIteration = await inputStream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                        {
                            progress += charactersReadThisIteration;
                            await outputStream.WriteAsync(buffer, 0, charactersReadThisIteration, token);
                            // The reported total is compared with the server's FileSize. For a
                            // 40000-byte file, full reads give reports at 16384, 32768 and 40000.
                            progressReporter?.Report(new FileProgress(progress, platformDocument.FileSize));
                        }
                    }
                }
            }, token);
        }

        /// <summary>
        /// Fetches the Document by cabinet and document id through the service connection and
        /// caches it under the cabinet-and-id key.
        /// </summary>
        public async Task RestorePlatformObjectsAsync(CancellationToken token)
        {
            var conn = Connector.Instance;
            if (!conn.IsLoggedIn)
            {
                throw new DisconnectedException("Called DocumentWrapper.RestorePlatformObjectsAsync while not logged in.");
            }

            var fileCabinetId = GetFileCabinetId();

            // Throws FormatException or OverflowException when Id is not a 32-bit integer string.
            var documentId = Convert.ToInt32(Id);
            var documentQueryResult = await PlatformTaskQueue.Instance.QueueTaskAsync(t => conn.ServiceConnection.GetFromDocumentForDocumentAsync(t, documentId, fileCabinetId), token);
            var platformDocument = documentQueryResult.Content;
            // If this wrapper has been deleted, the fetched Document is discarded. A caller's
            // second cache lookup then finds nothing, unless an entry was already there, and the
            // caller throws ObjectGoneException.
            if (IsValid)
            {
                conn.CacheObject(platformDocument, fileCabinetId + "_" + Id);
            }
        }

        internal string GetFileCabinetId()
        {
            // Loads every FileCabinetWrapper and scans each valid cabinet's Documents for this
            // object. If several cabinets list it, the first one found wins.
            var fileCabinetWrapper = Realm.All<FileCabinetWrapper>().ToList().FirstOrDefault(f => f.IsValid && f.Documents != null && f.Documents.FirstOrDefault(d => d.Equals(this)) != null);
            if (fileCabinetWrapper == null)
            {
                throw new InvalidOperationException("This document does not belong to any file cabinet.");
            }
            return fileCabinetWrapper.Id;
        }
        #endregion
    }
}
