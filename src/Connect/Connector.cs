using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DocuWare.Platform.ServerClient;
using Mobile4.AccountsList;

namespace Mobile4.Connect
{
    /// <summary>
    /// The one session with the document server. It signs an account in and out, tells the
    /// server's version as an int (7.4 gives 704), and keeps the server objects the wrappers
    /// fetched, keyed by class name and id. The cache belongs to a session: it is emptied whenever
    /// a session starts or ends.
    /// </summary>
    public class Connector
    {
        private static readonly Connector instance = new Connector();

        private readonly Dictionary<string, object> cache = new Dictionary<string, object>();

        private Connector()
        {
        }

        public static Connector Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// The platform hooks; the application sets them once at start.
        /// </summary>
        public IConnectorExtension Extension { get; set; }

        public HttpMessageHandler MessageHandler
        {
            get
            {
                return Extension?.MessageHandler;
            }
        }

        public ServiceConnection ServiceConnection { get; private set; }

        /// <summary>
        /// The account of the last session, or before the first session the account first asked
        /// to connect; it stays after a disconnect or a failed connect so that a reconnect knows
        /// whom to sign in.
        /// </summary>
        public Account CurrentAccount { get; private set; }

        /// <summary>
        /// The version of the last session's server: major * 100 + minor, e.g. 610 for 6.10.
        /// </summary>
        public int DocuWareVersion { get; private set; }

        public bool IsLoggedIn
        {
            get
            {
                return ServiceConnection != null;
            }
        }

        /// <summary>
        /// Signs the account in, with its token when it has one, otherwise with user name and
        /// password. A session already open is closed once the new one stands.
        /// </summary>
        public async Task ConnectAsync(Account account, CancellationToken token)
        {
            var serviceUri = new Uri(account.URL);
            CurrentAccount ??= account;
            ServiceConnection connection;
            if (account.IsIdSAccount)
            {
                connection = await ServiceConnection.CreateWithTokenAsync(serviceUri, account.AccessToken, account.Organization, MessageHandler, token);
            }
            else
            {
                connection = await ServiceConnection.CreateAsync(serviceUri, account.Username, account.Password, account.Organization, MessageHandler, token);
            }

            if (token.IsCancellationRequested)
            {
                connection.Disconnect();
                token.ThrowIfCancellationRequested();
            }

            ServiceConnection previous = ServiceConnection;
            ClearCache();
            ServiceConnection = connection;
            CurrentAccount = account;
            DocuWareVersion = ToVersionNumber(connection.ServiceDescription.Version);
            previous?.Disconnect();
        }

        public async Task DisconnectAsync(CancellationToken token)
        {
            ServiceConnection connection = ServiceConnection;
            ServiceConnection = null;
            ClearCache();
            if (connection != null)
            {
                await connection.DisconnectAsync();
            }
        }

        /// <summary>
        /// Opens a new session for the current account.
        /// </summary>
        public async Task ReconnectAsync(CancellationToken token)
        {
            Account account = CurrentAccount;
            if (account == null)
            {
                return;
            }

            if (IsLoggedIn)
            {
                await DisconnectAsync(token);
            }
            await ConnectAsync(account, token);
        }

        /// <summary>
        /// The address of the identity service the server signs in through, or null when it has
        /// none.
        /// </summary>
        public Task<string> GetIdentityServiceUrlAsync(Uri host, CancellationToken token)
        {
            return ServiceConnection.GetIdentityServiceUrlAsync(host, MessageHandler, token);
        }

        /// <summary>
        /// Without a class name the object's own class name is the key, so a platform object is
        /// found again under the name of its class.
        /// </summary>
        public void CacheObject(object obj, string id, string className = null)
        {
            string key = CacheKey(className ?? obj.GetType().Name, id);
            lock (cache)
            {
                cache[key] = obj;
            }
        }

        public object GetCachedObject(string id, string className)
        {
            lock (cache)
            {
                cache.TryGetValue(CacheKey(className, id), out object obj);
                return obj;
            }
        }

        public void ClearFromCache(string className, string id)
        {
            lock (cache)
            {
                cache.Remove(CacheKey(className, id));
            }
        }

        private void ClearCache()
        {
            lock (cache)
            {
                cache.Clear();
            }
        }

        private static string CacheKey(string className, string id)
        {
            return className + "/" + id;
        }

        private static int ToVersionNumber(string version)
        {
            string[] parts = (version ?? string.Empty).Split('.');
            int major, minor = 0;
            if (!int.TryParse(parts[0], out major))
            {
                return 0;
            }
            if (parts.Length > 1)
            {
                int.TryParse(parts[1], out minor);
            }
            return major * 100 + minor;
        }
    }
}
