using System;
using System.Linq;
using Mobile4.AccountsList;
using Mobile4.Connect;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.Util
{
    /// <summary>
    /// Comparisons of account values as the login screens enter them, and the stored record of the
    /// current account.
    /// </summary>
    public static class AccountExtras
    {
        /// <summary>
        /// Blank means no organization; names are compared without regard to case.
        /// </summary>
        public static bool OrganizationNameEquals(string organizationName, string otherOrganizationName)
        {
            return Account.NamesEqual(organizationName, otherOrganizationName);
        }

        public static bool UsernameEquals(string username, string otherUsername)
        {
            return Account.NamesEqual(username, otherUsername);
        }

        public static bool UrlOrgUserPassEqualTo(this Account account, Account otherAccount)
        {
            return UrlOrgUserPassEqualTo(account, otherAccount.URL, otherAccount.Organization, otherAccount.Username, otherAccount.Password);
        }

        /// <summary>
        /// Same address, organization and user name (without regard to case) and the same
        /// password.
        /// </summary>
        public static bool UrlOrgUserPassEqualTo(this Account account, string urlString, string organization, string username, string password)
        {
            return string.Equals(account.URL, urlString, StringComparison.OrdinalIgnoreCase) &&
                OrganizationNameEquals(account.Organization, organization) &&
                UsernameEquals(account.Username, username) &&
                account.Password == password;
        }

        /// <summary>
        /// Enough to prefill a login: a web address and a user name; the organization may be
        /// blank.
        /// </summary>
        public static bool IsUrlOrgUserValid(string url, string organization, string username)
        {
            return URLTools.IsValidUrl(url) && !string.IsNullOrWhiteSpace(username);
        }

        /// <summary>
        /// The stored record of the connector's current account (before any session, the remembered
        /// one, as when the app starts offline), or null.
        /// </summary>
        public static RealmAccount CurrentRealmAccount()
        {
            Account account = Connector.Instance.CurrentAccount ?? Mobile4.Droid.Connect.ConnectorHelper.LoadCurrentAccount(BaseActivity.CurrentActivity);
            if (account == null)
            {
                return null;
            }
            return RealmHelper.Instance.Realm.All<RealmAccount>().ToList().FirstOrDefault(r => r.IsEqualToAccount(account));
        }
    }
}
