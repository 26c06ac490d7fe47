using System;

namespace Mobile4.AccountsList
{
    /// <summary>
    /// A sign-in to one server: address, organization (none when blank), user name, and either a
    /// password or an access token with its expiry. An account is identified by address,
    /// organization and user name, without regard to case. A new account is pending until the
    /// account list stores it.
    /// </summary>
    public abstract class Account
    {
        /// <summary>
        /// The values of an account. A value type: a copy can be changed and handed to Update, and
        /// two copies are equal when all values are.
        /// </summary>
        public struct Data : IEquatable<Data>
        {
            public string URL { get; set; }
            public string Organization { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public string AccessToken { get; set; }
            public DateTime AccessTokenExpiration { get; set; }

            public Data(string url, string organization, string username, string password, string accessToken = null, DateTime accessTokenExpiration = default)
            {
                URL = url;
                Organization = organization;
                Username = username;
                Password = password;
                AccessToken = accessToken;
                AccessTokenExpiration = accessTokenExpiration;
            }

            public bool Equals(Data other)
            {
                return URL == other.URL &&
                    Organization == other.Organization &&
                    Username == other.Username &&
                    Password == other.Password &&
                    AccessToken == other.AccessToken &&
                    AccessTokenExpiration == other.AccessTokenExpiration;
            }

            public override bool Equals(object obj)
            {
                return obj is Data other && Equals(other);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(URL, Organization, Username, Password, AccessToken, AccessTokenExpiration);
            }

            public static bool operator ==(Data left, Data right)
            {
                return left.Equals(right);
            }

            public static bool operator !=(Data left, Data right)
            {
                return !left.Equals(right);
            }
        }

        private Data accountData;

        /// <summary>
        /// Throws ArgumentException for data that is not valid (see IsAccountDataValid).
        /// </summary>
        protected Account(Data accountData)
        {
            if (!IsAccountDataValid(accountData))
            {
                throw new ArgumentException("Invalid account data.", nameof(accountData));
            }

            this.accountData = accountData;
            IsPending = true;
        }

        public Data AccountData
        {
            get
            {
                return accountData;
            }
        }

        public string URL => accountData.URL;
        public string Organization => accountData.Organization;
        public string Username => accountData.Username;
        public string Password => accountData.Password;
        public string AccessToken => accountData.AccessToken;
        public DateTime AccessTokenExpiration => accountData.AccessTokenExpiration;

        /// <summary>
        /// True until the account list has stored the account, and again after it removed it.
        /// </summary>
        public bool IsPending { get; protected set; }

        /// <summary>
        /// An account signed in through the identity service carries a token instead of a
        /// password.
        /// </summary>
        public bool IsIdSAccount => !string.IsNullOrEmpty(accountData.AccessToken);

        public bool IsValid => IsAccountDataValid(accountData);

        public abstract string SavedStoreDialogsString { get; set; }

        public virtual void Update(Data accountData)
        {
            this.accountData = accountData;
        }

        /// <summary>
        /// Valid: a web address, and either a token that has not expired or a user name with a
        /// password.
        /// </summary>
        public static bool IsAccountDataValid(Data accountData)
        {
            if (!URLTools.IsValidUrl(accountData.URL))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(accountData.AccessToken))
            {
                return accountData.AccessTokenExpiration.ToUniversalTime() > DateTime.UtcNow;
            }

            return !string.IsNullOrWhiteSpace(accountData.Username) && !string.IsNullOrEmpty(accountData.Password);
        }

        /// <summary>
        /// Same address, organization and user name, without regard to case.
        /// </summary>
        public bool IsEqual(Account account)
        {
            return account != null &&
                string.Equals(URL, account.URL, StringComparison.OrdinalIgnoreCase) &&
                OrgUsernameEqualTo(account.Organization, account.Username);
        }

        public bool OrgUsernameEqualTo(string organization, string username)
        {
            return NamesEqual(Organization, organization) && NamesEqual(Username, username);
        }

        /// <summary>
        /// Blank names count as none; other names are compared trimmed and without regard to case.
        /// </summary>
        internal static bool NamesEqual(string name, string otherName)
        {
            string a = string.IsNullOrWhiteSpace(name) ? string.Empty : name.Trim();
            string b = string.IsNullOrWhiteSpace(otherName) ? string.Empty : otherName.Trim();
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
