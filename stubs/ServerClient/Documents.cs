// Stands in for the document objects of the server client library: search results with paging,
// documents with index fields, flags and suggestions, downloads, locks, index updates and transfers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DocuWare.Services.Http;

namespace DocuWare.Platform.ServerClient
{
    /// <summary>
    /// Plain data classes stand in for search results with paging state, documents with flags,
    /// index fields and suggestions, and the argument objects for download, lock, index update and
    /// transfer. A Document needs its internal Conn and FileCabinetId set before use. Each of its
    /// relation methods forwards to Rel.Run with a lambda that calls one operation keyed by that
    /// cabinet id and the document's Id. A query result pages by handing its internal Next state
    /// back the same way.
    /// </summary>
    public class DocumentsQueryResult
    {
        internal ServiceConnection Conn;
        internal DocumentServer.QueryState Next;

        public string Title { get; set; }

        public DocumentsQueryResultCount Count { get; set; }

        public List<Document> Items { get; set; } = new List<Document>();

        public Task<DeserializedHttpResponse<DocumentsQueryResult>> GetDocumentsQueryResultFromNextRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.NextPage(Next));
        }
    }

    public class DocumentsQueryResultCount
    {
        public int Value { get; set; }

        public bool HasMore { get; set; }
    }

    public class DocumentFlags
    {
        public bool IsDBRecord { get; set; }

        public bool IsEmail { get; set; }

        public bool HasAppendedDocuments { get; set; }
    }

    public class Document
    {
        internal ServiceConnection Conn;
        internal string FileCabinetId;

        public int Id { get; set; }

        public string Title { get; set; }

        public DocumentFlags Flags { get; set; }

        public IntellixTrust IntellixTrust { get; set; }

        public int SectionCount { get; set; }

        public List<DocumentIndexField> Fields { get; set; } = new List<DocumentIndexField>();

        public List<SuggestionField> Suggestions { get; set; } = new List<SuggestionField>();

        public List<Section> Sections { get; set; }

        public string FileDownloadRelationLink { get; set; }

        public long FileSize { get; set; }

        public Task<DeserializedHttpResponse<Document>> GetDocumentFromSelfRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetDocument(FileCabinetId, Id));
        }

        public Task<DeserializedHttpResponse<Stream>> GetStreamFromThumbnailRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.DocumentThumbnail(FileCabinetId, Id));
        }

        public Task<DeserializedHttpResponse<Stream>> PostToFileDownloadRelationForStreamAsync(CancellationToken cancellationToken, FileDownload download)
        {
            return Rel.Run(Conn, s => s.Download(FileCabinetId, Id, download));
        }

        public Task<DeserializedHttpResponse<string>> PostToLockRelationForStringAsync(CancellationToken cancellationToken, LockInfo lockInfo)
        {
            return Rel.Run(Conn, s => s.Lock(FileCabinetId, Id, lockInfo));
        }

        public Task<DeserializedHttpResponse<string>> DeleteLockRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.Unlock(FileCabinetId, Id));
        }

        public Task<DeserializedHttpResponse<DocumentIndexFields>> PutToFieldsRelationForDocumentIndexFieldsAsync(CancellationToken cancellationToken, UpdateIndexFieldsInfo info)
        {
            return Rel.Run(Conn, s => s.UpdateFields(FileCabinetId, Id, info));
        }
    }

    public class FileDownload
    {
        public bool KeepAnnotations { get; set; }

        public FileDownloadType TargetFileType { get; set; }
    }

    public class LockInfo
    {
        public string Interval { get; set; }

        public string Operation { get; set; }
    }

    public class UpdateIndexFieldsInfo
    {
        public string DialogId { get; set; }

        public List<DocumentIndexField> Field { get; set; } = new List<DocumentIndexField>();
    }

    public class DocumentIndexFields
    {
        public List<DocumentIndexField> Field { get; set; } = new List<DocumentIndexField>();
    }

    public class DocumentsTransferInfo
    {
        public List<Document> Documents { get; set; } = new List<Document>();

        public bool KeepSource { get; set; }

        public string SourceFileCabinetId { get; set; }
    }

    public class StoreDocument
    {
    }

    public class DocumentIndexFieldValueBase
    {
        public object Item { get; set; }

        public ItemChoiceType ItemElementName { get; set; }
    }

    public class DocumentIndexField : DocumentIndexFieldValueBase
    {
        public string FieldName { get; set; }

        public string FieldLabel { get; set; }

        public bool ReadOnly { get; set; }

        public bool IsNull { get; set; }

        public static DocumentIndexField Create(string name, string value)
        {
            return new DocumentIndexField { FieldName = name, Item = value, ItemElementName = ItemChoiceType.String, IsNull = value == null };
        }

        public static DocumentIndexField Create(string name, DateTime value)
        {
            return new DocumentIndexField { FieldName = name, Item = value, ItemElementName = ItemChoiceType.DateTime };
        }

        public static DocumentIndexField Create(string name, DocumentIndexFieldKeywords value)
        {
            return new DocumentIndexField { FieldName = name, Item = value, ItemElementName = ItemChoiceType.Keywords, IsNull = value == null };
        }
    }

    public class DocumentIndexFieldValue : DocumentIndexFieldValueBase
    {
    }

    public class DocumentIndexFieldKeywords
    {
        public List<string> Keyword { get; set; } = new List<string>();
    }

    public class SuggestionField
    {
        public string DBName { get; set; }

        public string Name { get; set; }

        public IntellixFieldTrust Confidence { get; set; }

        public List<DocumentIndexFieldValue> Value { get; set; } = new List<DocumentIndexFieldValue>();
    }
}
