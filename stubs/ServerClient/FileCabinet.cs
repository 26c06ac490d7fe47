// Stands in for the file cabinet and document tray objects of the server client library: rights,
// stamps, documents, the custom search dialog, sequences (auto numbers) and the upload of a file.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DocuWare.Services.Http;
using DocuWare.Services.Http.Client;
using DocuWare.Services.Http.Content;

namespace DocuWare.Platform.ServerClient
{
    public class FileCabinets
    {
        public List<FileCabinet> FileCabinet { get; set; } = new List<FileCabinet>();
    }

    public class FileCabinet : IHttpClientProxy
    {
        internal ServiceConnection Conn;

        public string Id { get; set; }

        public string Name { get; set; }

        public string Color { get; set; }

        public bool IsBasket { get; set; }

        public bool Default { get; set; }

        public bool Usable { get; set; }

        public string DocumentsRelationLink { get; set; }

        public string AssignedCabinetId { get; set; }

        public string IntellixDialogId { get; set; }

        public List<Right> Rights { get; set; } = new List<Right>();

        public HttpClientProxy Proxy { get; set; }

        public Task<DeserializedHttpResponse<FileCabinet>> GetFileCabinetFromSelfRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetFileCabinet(Id));
        }

        public Task<DeserializedHttpResponse<Stamps>> GetStampsFromStampsRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetStamps(Id));
        }

        public Task<DeserializedHttpResponse<Dialog>> GetDialogFromCustomSearchRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetCustomSearchDialog(Id));
        }

        public Task<DeserializedHttpResponse<SequenceResult>> PostToNextSequenceElementRelationForSequenceResultAsync(CancellationToken cancellationToken, SequenceRequest request)
        {
            return Rel.Run(Conn, s => s.NextSequenceElement(Id, request));
        }

        /// <summary>Uploads one file as a new document; the file's stream is read in blocks (which drives a progress-reporting stream),
        /// away from the caller's thread, as a request body is sent.</summary>
        public Task<DeserializedHttpResponse<Document>> EasyUploadSingleDocumentAsync(IFileUploadInfo file, Document document, CancellationToken cancellationToken = default)
        {
            return Task.Run(() =>
            {
                Conn.Session.Check();
                byte[] bytes = DocumentServer.Server.ReadUpload(file, cancellationToken);
                return Rel.Run(Conn, s => s.Upload(Id, file.Name, bytes, document));
            });
        }
    }

    public class SequenceRequest
    {
        public string SequenceId { get; set; }
    }

    public class SequenceResult
    {
        public string NextElement { get; set; }
    }
}
