// Stands in for Android.Accounts: the device's AccountManager (accounts with their passwords and user
// data, kept in <device folder>/system/accounts.json so they survive a restart), Account, and the
// authenticator base class the app's authenticator service derives from.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Android.App;
using Android.Content;
using Android.OS;

namespace Android.Accounts
{
    public class Account : Java.Lang.Object, IParcelable
    {
        public Account(string name, string type)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new Java.Lang.IllegalArgumentException("the name must not be empty: " + name);
            }
            if (string.IsNullOrEmpty(type))
            {
                throw new Java.Lang.IllegalArgumentException("the type must not be empty: " + type);
            }
            Name = name;
            Type = type;
        }

        public string Name { get; }

        public string Type { get; }

        public override bool Equals(object obj) => obj is Account a && a.Name == Name && a.Type == Type;

        public override int GetHashCode() => (Name + "\n" + Type).GetHashCode();

        public override string ToString() => "Account {name=" + Name + ", type=" + Type + "}";
    }

    public class AccountAuthenticatorResponse : Java.Lang.Object
    {
    }

    public abstract class AbstractAccountAuthenticator : Java.Lang.Object
    {
        private readonly Binder binder = new Binder();

        /// <summary>
        /// The context is ignored here; Android's AbstractAccountAuthenticator throws
        /// IllegalArgumentException for a null context.
        /// </summary>
        protected AbstractAccountAuthenticator(Context context)
        {
        }

        /// <summary>
        /// In this stub it is a bare Binder that forwards no calls to the abstract methods below,
        /// unlike Android, whose binder dispatches the account manager's requests to them.
        /// </summary>
        public IBinder IBinder => binder;

        public abstract Bundle AddAccount(AccountAuthenticatorResponse response, string accountType, string authTokenType, string[] requiredFeatures, Bundle options);

        public abstract Bundle ConfirmCredentials(AccountAuthenticatorResponse response, Account account, Bundle options);

        public abstract Bundle EditProperties(AccountAuthenticatorResponse response, string accountType);

        public abstract Bundle GetAuthToken(AccountAuthenticatorResponse response, Account account, string authTokenType, Bundle options);

        public abstract string GetAuthTokenLabel(string authTokenType);

        public abstract Bundle HasFeatures(AccountAuthenticatorResponse response, Account account, string[] features);

        public abstract Bundle UpdateCredentials(AccountAuthenticatorResponse response, Account account, string authTokenType, Bundle options);
    }

    public class AccountManager : Java.Lang.Object
    {
        private static AccountManager instance;
        private static string instanceFile;

        private readonly string file;
        private readonly List<StoredAccount> accounts;

        private class StoredAccount
        {
            public string Name { get; set; }
            public string Type { get; set; }
            public string Password { get; set; }
            public Dictionary<string, string> UserData { get; set; } = new Dictionary<string, string>();
        }

        private AccountManager(string file)
        {
            this.file = file;
            accounts = File.Exists(file)
                ? JsonSerializer.Deserialize<List<StoredAccount>>(File.ReadAllText(file)) ?? new List<StoredAccount>()
                : new List<StoredAccount>();
        }

        /// <summary>The account manager of the device folder now in use (re-read when the folder changes).</summary>
        public static AccountManager Get(Context context)
        {
            // The context is ignored, so a null context is accepted, and the instance is chosen by
            // the device folder's accounts file; Android's AccountManager.get rejects a null
            // context with IllegalArgumentException and returns the manager for the given context.
            string path = System.IO.Path.Combine(ActivityManagerStandIn.DeviceFolder, "system", "accounts.json");
            lock (typeof(AccountManager))
            {
                if (instance == null || instanceFile != path)
                {
                    instance = new AccountManager(path);
                    instanceFile = path;
                }
                return instance;
            }
        }

        private void Save()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            string tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(accounts, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, file, true);
        }

        private StoredAccount Find(Account account)
        {
            return accounts.FirstOrDefault(a => a.Name == account.Name && a.Type == account.Type);
        }

        public Account[] GetAccountsByType(string type)
        {
            lock (accounts)
            {
                return accounts.Where(a => type == null || a.Type == type).Select(a => new Account(a.Name, a.Type)).ToArray();
            }
        }

        public bool AddAccountExplicitly(Account account, string password, Bundle userdata)
        {
            if (account == null)
            {
                throw new Java.Lang.IllegalArgumentException("account is null");
            }
            lock (accounts)
            {
                if (Find(account) != null)
                {
                    return false;
                }
                var stored = new StoredAccount { Name = account.Name, Type = account.Type, Password = password };
                if (userdata != null)
                {
                    foreach (var key in userdata.KeySet())
                    {
                        stored.UserData[key] = userdata.Get(key)?.ToString();
                    }
                }
                accounts.Add(stored);
                Save();
                return true;
            }
        }

        public bool RemoveAccountExplicitly(Account account)
        {
            lock (accounts)
            {
                var stored = Find(account);
                if (stored == null)
                {
                    return false;
                }
                accounts.Remove(stored);
                Save();
                return true;
            }
        }

        public string GetPassword(Account account)
        {
            lock (accounts)
            {
                return Find(account)?.Password;
            }
        }

        public void SetPassword(Account account, string password)
        {
            lock (accounts)
            {
                var stored = Find(account);
                if (stored != null)
                {
                    stored.Password = password;
                    Save();
                }
            }
        }

        public string GetUserData(Account account, string key)
        {
            lock (accounts)
            {
                var stored = Find(account);
                return stored != null && stored.UserData.TryGetValue(key, out var value) ? value : null;
            }
        }

        public void SetUserData(Account account, string key, string value)
        {
            lock (accounts)
            {
                var stored = Find(account);
                if (stored != null)
                {
                    if (value == null)
                    {
                        stored.UserData.Remove(key);
                    }
                    else
                    {
                        stored.UserData[key] = value;
                    }
                    Save();
                }
            }
        }
    }
}
