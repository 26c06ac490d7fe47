// Stands in for the connection object of the server client library: the entry point of a session with
// the document server, whose service description, organizations and top-level relations hang off it.
// Here the "server" is the in-process replacement in Server/ (state loaded from server-data.json, or from the
// state file that earlier starts left in the device folder).
//
// FOR THE CONNECTION CORE (Mobile4.Connect.Connector) - the factory and its errors:
//   ServiceConnection.CreateAsync(Uri serviceUri, string userName, string password,
//       string organization = null, HttpMessageHandler httpClientHandler = null, CancellationToken cancellationToken = default)
//   ServiceConnection.CreateWithTokenAsync(Uri serviceUri, string token,
//       string organization = null, HttpMessageHandler httpClientHandler = null, CancellationToken cancellationToken = default)
//   ServiceConnection.GetIdentityServiceUrlAsync(Uri serviceUri, HttpMessageHandler httpClientHandler = null, CancellationToken cancellationToken = default)
//       -> the identity service URL of the data file when serviceUri is the data file's "SsoServerUrl"
//          (where single sign-on is tried), else null (sign-in with user name and password)
//   connection.Disconnect() / connection.DisconnectAsync(): ends the session; later calls answer 401.
// - serviceUri: its host and port must be the data file's "ServerUrl" or "SsoServerUrl" host and port (any path is accepted);
//   another host throws WebException (ConnectFailure), as an unreachable server does. So does any call while
//   ServerReplacement.Online is false (the host's "offline" command).
// - organization: null or "" picks the user's organization; otherwise its name or id must match.
// - a wrong user, password, organization or token throws HttpClientRequestException with StatusCode 401
//   (Unauthorized) and Error.StatusCode 401.
// - the token is one of a user's "Tokens" in the data file or one issued by ServerReplacement.IssueToken.
// - ServiceDescription.Version is the data file's "Version" (e.g. "7.4.2").
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DocumentServer;
using DocuWare.Services.Http;

namespace DocuWare.Platform.ServerClient
{
    /// <summary>A session with the document server for one user of one organization.</summary>
    public class ServiceConnection
    {
        internal Session Session;

        internal ServiceConnection(Session session)
        {
            Session = session;
            session.Conn = this;
            ServiceDescription = new ServiceDescription { Version = session.Server.Data.Version, Conn = this };
        }

        public ServiceDescription ServiceDescription { get; }

        /// <summary>The organizations of this session (loaded on every read).</summary>
        public Organizations Organizations
        {
            get
            {
                Session.Check();
                return Session.GetOrganizations();
            }
        }

        public static Task<ServiceConnection> CreateAsync(Uri serviceUri, string userName, string password, string organization = null, HttpMessageHandler httpClientHandler = null, CancellationToken cancellationToken = default)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                Session session = Server.Current.Login(serviceUri, userName, password, null, organization);
                return Task.FromResult(new ServiceConnection(session));
            }
            catch (Exception e)
            {
                return Task.FromException<ServiceConnection>(e);
            }
        }

        public static Task<ServiceConnection> CreateWithTokenAsync(Uri serviceUri, string token, string organization = null, HttpMessageHandler httpClientHandler = null, CancellationToken cancellationToken = default)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                Session session = Server.Current.Login(serviceUri, null, null, token, organization);
                return Task.FromResult(new ServiceConnection(session));
            }
            catch (Exception e)
            {
                return Task.FromException<ServiceConnection>(e);
            }
        }

        public static Task<string> GetIdentityServiceUrlAsync(Uri serviceUri, HttpMessageHandler httpClientHandler = null, CancellationToken cancellationToken = default)
        {
            try
            {
                Server server = Server.Current;
                server.CheckReachable(serviceUri);
                return Task.FromResult(Server.Answers(serviceUri, server.Data.SsoServerUrl) ? server.Data.IdentityServiceUrl : null);
            }
            catch (Exception e)
            {
                return Task.FromException<string>(e);
            }
        }

        public void Disconnect()
        {
            Session.Closed = true;
        }

        public Task DisconnectAsync()
        {
            Disconnect();
            return Task.CompletedTask;
        }
    }

    /// <summary>What the server says about itself.</summary>
    public class ServiceDescription
    {
        internal ServiceConnection Conn;

        public string Version { get; set; }

        public Task<DeserializedHttpResponse<Organizations>> GetOrganizationsFromOrganizationsRelationAsync(CancellationToken cancellationToken = default)
        {
            return Rel.Run(Conn, s => s.GetOrganizations());
        }
    }

    /// <summary>The relations that start at the connection itself.</summary>
    public static class SchemaExtensions
    {
        public static Task<DeserializedHttpResponse<Document>> GetFromDocumentForDocumentAsync(this ServiceConnection serviceConnection, CancellationToken cancellationToken, int documentId, string fileCabinetId)
        {
            return Rel.Run(serviceConnection, s => s.GetDocument(fileCabinetId, documentId));
        }

        public static Task<DeserializedHttpResponse<Document>> GetFromDocumentForDocumentAsync(this ServiceConnection serviceConnection, int documentId, string fileCabinetId)
        {
            return Rel.Run(serviceConnection, s => s.GetDocument(fileCabinetId, documentId));
        }

        public static Task<DeserializedHttpResponse<DocumentsQueryResult>> GetFromDocumentsForDocumentsQueryResultAsync(this ServiceConnection serviceConnection, string fileCabinetId, string[] orderBy, int page, int count, bool includeSuggestions)
        {
            return Rel.Run(serviceConnection, s => s.ListDocuments(fileCabinetId, orderBy, page, count, includeSuggestions));
        }

        public static Task<DeserializedHttpResponse<Pages>> GetFromPagesBlockForPagesAsync(this ServiceConnection serviceConnection, string sectionId, string fileCabinetId, int firstPage, int count)
        {
            return Rel.Run(serviceConnection, s => s.GetPages(fileCabinetId, sectionId, firstPage, count));
        }
    }

    /// <summary>Runs one relation call on the in-process server and wraps its answer.</summary>
    internal static class Rel
    {
        internal static Task<DeserializedHttpResponse<T>> Run<T>(ServiceConnection conn, Func<Session, T> work)
        {
            try
            {
                Session session = conn.Session;
                session.Check();
                T result;
                lock (session.Server)
                {
                    result = work(session);
                }
                return Task.FromResult(new DeserializedHttpResponse<T>(result));
            }
            catch (Exception e) when (!(e is DocuWare.Services.Http.Client.HttpClientRequestException || e is System.Net.WebException || e is OperationCanceledException))
            {
                // A fault inside the server itself (its data do not fit together) answers 500, as a server does.
                return Task.FromException<DeserializedHttpResponse<T>>(DocumentServer.Errors.Make(System.Net.HttpStatusCode.InternalServerError, 0, e.Message));
            }
            catch (Exception e)
            {
                return Task.FromException<DeserializedHttpResponse<T>>(e);
            }
        }
    }
}

namespace DocuWare.Platform.ServerClient.Client
{
    /// <summary>The namespace is imported by the app (DateTimeFieldView.cs) without any member used.</summary>
    public static class NamespaceMarker
    {
    }
}
