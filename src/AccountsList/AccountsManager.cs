using System;
using System.Collections.Generic;

namespace Mobile4.AccountsList
{
    /// <summary>
    /// The app's access to the stored accounts; the platform's account list does the work and is
    /// set once at start.
    /// </summary>
    public class AccountsManager
    {
        private static readonly AccountsManager instance = new AccountsManager();

        private AccountsManager()
        {
        }

        public static AccountsManager Instance
        {
            get
            {
                return instance;
            }
        }

        public IAccountsList AccountsList { get; set; }

        public List<Account> Accounts
        {
            get
            {
                return AccountsList.Accounts;
            }
        }

        public Account CreateAccount(Account.Data accountData)
        {
            return AccountsList.CreateAccount(accountData);
        }

        public Account CreateAccount(string urlBase, string organization, string username, string password)
        {
            return CreateAccount(urlBase, organization, username, password, null, default);
        }

        /// <summary>
        /// id is the access token and sessionExpires its expiry. serverHost may lack the scheme
        /// (a stored account's host): the address is then the stored account's on that host.
        /// </summary>
        public Account CreateAccount(string serverHost, string organizationName, string username, string password, string id, DateTime sessionExpires)
        {
            string url = URLTools.IsValidUrl(serverHost) ? serverHost : Accounts.Find(a => string.Equals(URLTools.UrlWithoutScheme(a.URL), URLTools.UrlWithoutScheme(serverHost), StringComparison.OrdinalIgnoreCase))?.URL ?? serverHost;
            return CreateAccount(new Account.Data(url, organizationName, username, password, id, sessionExpires));
        }

        public void AddAccount(Account account)
        {
            AccountsList.AddAccount(account);
        }

        public void RemoveAccount(Account account)
        {
            AccountsList.RemoveAccount(account);
        }
    }
}
