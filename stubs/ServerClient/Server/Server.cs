// Part of the in-process replacement of the document server: loading the data file (or the state file in the
// device folder) and saving the state, the switch that takes the server off the network, sign-in and the errors
// the server answers with.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using DocuWare.Services.Http.Client;
using DocuWare.Services.Http.Content;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DocumentServer
{
    /// <summary>The server's whole state: the data file's content plus what calls changed since (kept in the state file).</summary>
    internal partial class Server
    {
        private static Server current;
        private static readonly object loadLock = new object();

        public ServerData Data;
        // Issued tokens are signed with a key made from the data file, so that a later start of the program (a new
        // process, a new server replacement) accepts them until they expire, as the real server does.
        private byte[] tokenKey;

        public static Server Current
        {
            get
            {
                lock (loadLock)
                {
                    if (current == null)
                    {
                        current = Load(ResolveDataFile());
                    }
                    return current;
                }
            }
        }

        public static void Reset()
        {
            lock (loadLock)
            {
                current = null;
            }
        }

        public static string ResolveDataFile()
        {
            if (!string.IsNullOrEmpty(ServerReplacement.DataFile))
            {
                return ServerReplacement.DataFile;
            }
            string fromEnvironment = Environment.GetEnvironmentVariable(ServerReplacement.DataFileVariable);
            if (!string.IsNullOrEmpty(fromEnvironment))
            {
                return fromEnvironment;
            }
            return Path.Combine(AppContext.BaseDirectory, "server-data.json");
        }

        /// <summary>The state file in the device folder (null: no device folder, the state lasts as long as the process).</summary>
        public static string StateFile => ServerReplacement.DeviceFolder == null ? null : Path.Combine(ServerReplacement.DeviceFolder, "server-state.json");

        public static Server Load(string path)
        {
            byte[] tokenKey = System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path));
            // The state that earlier starts on the device folder left, if they started from the same data file.
            ServerData saved = StateFile != null && File.Exists(StateFile) ? JsonConvert.DeserializeObject<ServerData>(File.ReadAllText(StateFile)) : null;
            ServerData data = saved?.StartedFrom == Convert.ToHexString(tokenKey) ? saved : JsonConvert.DeserializeObject<ServerData>(File.ReadAllText(path));
            Server server = new Server { Data = data, tokenKey = tokenKey };
            foreach (OrgData org in data.Organizations)
            {
                foreach (CabinetData cabinet in org.FileCabinets)
                {
                    AddSystemField(cabinet, "DWEXTENSION", "Text", "Type");
                    AddSystemField(cabinet, "DWSTOREDATETIME", "DateTime", "Stored on");
                    AddSystemField(cabinet, "DWMODDATETIME", "DateTime", "Modified on");
                    foreach (DocData doc in cabinet.Documents)
                    {
                        foreach (KeyValuePair<string, JToken> field in doc.Fields)
                        {
                            object value = Values.FromJson(field.Value, Values.FieldType(cabinet, field.Key));
                            if (value != null)
                            {
                                doc.Values[field.Key] = value;
                            }
                        }
                        Values.InitDocument(cabinet, doc);
                    }
                }
            }
            return server;
        }

        /// <summary>Writes the state file (after each call that changed the state; the caller holds the lock).</summary>
        public void Save()
        {
            if (StateFile == null)
            {
                return;
            }
            foreach (DocData doc in Data.Organizations.SelectMany(o => o.FileCabinets).SelectMany(c => c.Documents))
            {
                doc.Fields = doc.Values.ToDictionary(v => v.Key, v => JToken.FromObject(v.Value));
            }
            Data.StartedFrom = Convert.ToHexString(tokenKey);
            // Written beside and moved over, so that another process of the program never reads half a file.
            File.WriteAllText(StateFile + ".new", JsonConvert.SerializeObject(Data));
            File.Move(StateFile + ".new", StateFile, true);
        }

        private static void AddSystemField(CabinetData cabinet, string name, string type, string label)
        {
            if (!cabinet.Fields.Any(f => f.DBName == name))
            {
                cabinet.Fields.Add(new FieldDef { DBName = name, Type = type, Label = label });
            }
        }

        /// <summary>The time the device's link takes to send one block of an upload (4 KB in 0.3 s): an upload
        /// takes long enough to be watched and cancelled.</summary>
        public const int UploadBlockMillis = 300;

        /// <summary>Reads an upload's file in blocks at the link's pace (a stream that reports progress sees every block).</summary>
        public static byte[] ReadUpload(IFileUploadInfo file, CancellationToken cancellationToken)
        {
            using (Stream stream = file.CreateStream())
            using (MemoryStream copy = new MemoryStream())
            {
                byte[] buffer = new byte[4096];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellationToken.WaitHandle.WaitOne(UploadBlockMillis);
                    cancellationToken.ThrowIfCancellationRequested();
                    copy.Write(buffer, 0, read);
                }
                return copy.ToArray();
            }
        }

        public void CheckReachable(Uri serviceUri)
        {
            if (!ServerReplacement.Online)
            {
                throw Errors.Unreachable(serviceUri?.Host);
            }
            if (!Answers(serviceUri, Data.ServerUrl) && !Answers(serviceUri, Data.SsoServerUrl))
            {
                throw Errors.Unreachable(serviceUri?.Host);
            }
        }

        /// <summary>True if the address has the host and port of the given server address.</summary>
        public static bool Answers(Uri serviceUri, string serverUrl)
        {
            if (serviceUri == null || serverUrl == null)
            {
                return false;
            }
            Uri own = new Uri(serverUrl);
            return string.Equals(serviceUri.Host, own.Host, StringComparison.OrdinalIgnoreCase) && serviceUri.Port == own.Port;
        }

        public Session Login(Uri serviceUri, string userName, string password, string token, string organization)
        {
            CheckReachable(serviceUri);
            lock (this)
            {
                UserData user = null;
                OrgData org = null;
                if (token != null)
                {
                    string[] parts = token.Split('.');
                    if (parts.Length == 4 && parts[3] == Sign(parts[0] + "." + parts[1] + "." + parts[2])
                        && long.Parse(parts[2]) > DateTime.UtcNow.Ticks)
                    {
                        org = Data.Organizations.FirstOrDefault(o => o.Id == parts[1]);
                        user = org?.Users.FirstOrDefault(u => u.Name == parts[0]);
                    }
                    else
                    {
                        foreach (OrgData o in Data.Organizations)
                        {
                            user = o.Users.FirstOrDefault(u => u.Tokens.Contains(token));
                            if (user != null)
                            {
                                org = o;
                                break;
                            }
                        }
                    }
                    if (user == null)
                    {
                        throw Errors.Unauthorized("The token is not valid.");
                    }
                }
                else
                {
                    foreach (OrgData o in Data.Organizations)
                    {
                        user = o.Users.FirstOrDefault(u => string.Equals(u.Name, userName, StringComparison.OrdinalIgnoreCase));
                        if (user != null && (string.IsNullOrEmpty(organization) || MatchesOrganization(o, organization)))
                        {
                            org = o;
                            break;
                        }
                        user = null;
                    }
                    if (user == null || user.Password != password)
                    {
                        throw Errors.Unauthorized("The user name or the password is not correct.");
                    }
                }
                if (!string.IsNullOrEmpty(organization) && !MatchesOrganization(org, organization))
                {
                    throw Errors.Unauthorized("The organization '" + organization + "' is not known.");
                }
                return new Session { Server = this, Org = org, User = user };
            }
        }

        private static bool MatchesOrganization(OrgData org, string organization)
        {
            return string.Equals(org.Name, organization, StringComparison.OrdinalIgnoreCase) || string.Equals(org.Id, organization, StringComparison.OrdinalIgnoreCase);
        }

        public bool CheckPassword(string userName, string password, string organization)
        {
            lock (this)
            {
                return Data.Organizations.Any(o => (string.IsNullOrEmpty(organization) || MatchesOrganization(o, organization))
                    && o.Users.Any(u => string.Equals(u.Name, userName, StringComparison.OrdinalIgnoreCase) && u.Password == password));
            }
        }

        public bool CompleteTask(string taskId)
        {
            lock (this)
            {
                TaskData task = Data.Organizations.SelectMany(o => o.Workflows).SelectMany(w => w.Tasks).FirstOrDefault(t => t.Id == taskId && !t.Done);
                if (task != null)
                {
                    task.Done = true;
                    Save();
                }
                return task != null;
            }
        }

        private string Sign(string content)
        {
            return Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(tokenKey, System.Text.Encoding.UTF8.GetBytes(content)));
        }

        public string IssueToken(string userName, string organization)
        {
            lock (this)
            {
                foreach (OrgData org in Data.Organizations)
                {
                    if (!string.IsNullOrEmpty(organization) && !MatchesOrganization(org, organization))
                    {
                        continue;
                    }
                    UserData user = org.Users.FirstOrDefault(u => string.Equals(u.Name, userName, StringComparison.OrdinalIgnoreCase));
                    if (user != null)
                    {
                        string content = user.Name + "." + org.Id + "." + DateTime.UtcNow.AddHours(1).Ticks;
                        return content + "." + Sign(content);
                    }
                }
                throw new ArgumentException("No user " + userName);
            }
        }
    }

    /// <summary>The errors the document server answers with.</summary>
    internal static class Errors
    {
        /// <summary>What the native HTTP handler raises when no connection can be made.</summary>
        public static WebException Unreachable(string host)
        {
            return new WebException("The server " + host + " could not be reached (no such host or no network).", WebExceptionStatus.ConnectFailure);
        }

        public static HttpClientRequestException Make(HttpStatusCode status, int internalCode, string message)
        {
            Error error = new Error
            {
                StatusCode = (int)status,
                InternalCode = internalCode,
                Message = message,
                Status = status.ToString(),
                Exception = "ServerException"
            };
            // The client library's exception names the request's address: here the server's own.
            Uri.TryCreate(Server.Current.Data.ServerUrl, UriKind.Absolute, out Uri uri);
            return new HttpClientRequestException(status, error, uri: uri);
        }

        public static HttpClientRequestException Unauthorized(string message)
        {
            return Make(HttpStatusCode.Unauthorized, 0, message);
        }

        public static HttpClientRequestException Forbidden(string message)
        {
            return Make(HttpStatusCode.Forbidden, 0, message);
        }

        public static HttpClientRequestException NotFound(int internalCode, string message)
        {
            return Make(HttpStatusCode.NotFound, internalCode, message);
        }

        /// <summary>A request whose content fails the server's checks (a mandatory field left empty).</summary>
        public static HttpClientRequestException Unprocessable(string message)
        {
            return Make(HttpStatusCode.UnprocessableEntity, 0, message);
        }
    }
}

namespace DocuWare.Services.Http.Client
{
    /// <summary>
    /// Settings of the in-process replacement of the document server (for the host and the tests):
    /// - Online: false makes every call (and every sign-in) fail with WebException (ConnectFailure) as an unreachable
    ///   server does (the host's offline/online commands).
    /// - DataFile: the data file to load; when null, the environment variable named by DataFileVariable
    ///   (SERVER_REPLACEMENT_DATA), else server-data.json next to the assembly.
    /// - DeviceFolder: the device folder (the host's); the server keeps its state there in server-state.json, written
    ///   after each call that changes it and read at the server's start instead of the data file, as long as the data
    ///   file is the one it started from. Null: the state lasts as long as the process.
    /// - Reset(): sets Online again, drops all changes (the state file too) and reloads the starting state from the data file on the next call;
    ///   sessions opened before answer 401 (and so are renewed by the app).
    /// - IssueToken(user, organization): a token that CreateWithTokenAsync accepts for that user
    ///   (for the identity service stand-in).
    /// - IdentityServiceUrl, CheckPassword(user, password, organization): the data file's identity service address and
    ///   its check of a user's password (for the identity service stand-in).
    /// - CompleteTask(taskId): another user completes an open workflow task; it leaves the lists and counts.
    /// </summary>
    public static class ServerReplacement
    {
        public const string DataFileVariable = "SERVER_REPLACEMENT_DATA";

        private static volatile bool online = true;

        public static bool Online
        {
            get { return online; }
            set { online = value; }
        }

        public static string DataFile { get; set; }

        public static string DeviceFolder { get; set; }

        public static void Reset()
        {
            online = true;
            if (DeviceFolder != null)
            {
                File.Delete(DocumentServer.Server.StateFile);
            }
            DocumentServer.Server.Reset();
        }

        public static string IssueToken(string userName, string organization = null)
        {
            return DocumentServer.Server.Current.IssueToken(userName, organization);
        }

        public static string IdentityServiceUrl => DocumentServer.Server.Current.Data.IdentityServiceUrl;

        public static bool CheckPassword(string userName, string password, string organization = null)
        {
            return DocumentServer.Server.Current.CheckPassword(userName, password, organization);
        }

        public static bool CompleteTask(string taskId)
        {
            return DocumentServer.Server.Current.CompleteTask(taskId);
        }
    }
}

namespace DocumentServer
{
    /// <summary>The internal codes the server puts into a 404's error (Error.InternalCode); the app reads them.</summary>
    internal static class Codes
    {
        public const int FileCabinetHidden = 1002;
        public const int SearchDialogRemoved = 1005;
        public const int StoreDialogRemoved = 1006;
        public const int InfoDialogRemoved = 1007;
        public const int WorkflowStepDialogRemoved = 1008;
        public const int StampDeleted = 1009;
        public const int DecisionRemoved = 1010;
        public const int WorkflowHidden = 1011;
        public const int DocumentNotFound = 2001;
        public const int ObjectNotFound = 2002;
        /// <summary>A gone task is answered as a document not found: the app removes its task locally on 2001.</summary>
        public const int TaskNotFound = DocumentNotFound;
    }
}
