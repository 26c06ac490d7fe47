using System;
using System.Globalization;
using Android.Content;
using Mobile4.AccountsList;

namespace Mobile4.Droid.Util
{
    /// <summary>
    /// Carries an account in an intent's extras. As the existing account (an account being edited)
    /// its keys take the Existing_Account_ prefix, so they stay apart from the plain Server_Url,
    /// Organization_Name and Username that the screens pass along for the new values.
    /// </summary>
    public static class AccountSerializer
    {
        private const string Password_Key = "Password";

        public static void Serialize(Account account, Intent intent, bool asExistingAccount)
        {
            if (account == null)
            {
                return;
            }

            string prefix = asExistingAccount ? Constants.Existing_Account_Prefix : string.Empty;
            intent.PutExtra(prefix + Constants.Server_Url_Key, account.URL);
            intent.PutExtra(prefix + Constants.Organization_Name_Key, account.Organization);
            intent.PutExtra(prefix + Constants.Username_Key, account.Username);
            intent.PutExtra(prefix + Password_Key, account.Password);
            intent.PutExtra(prefix + Constants.Access_Token_Key, account.AccessToken);
            intent.PutExtra(prefix + Constants.Access_Token_Expiration_Date_Time_Key, account.AccessTokenExpiration.ToString("o", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The account the extras carry. With nullIfInvalid, missing or invalid values give null
        /// instead of the ArgumentException of the account's constructor.
        /// </summary>
        public static Account ToAccount(Intent intent, bool asExistingAccount, bool nullIfInvalid)
        {
            string prefix = asExistingAccount ? Constants.Existing_Account_Prefix : string.Empty;
            string expiration = intent.GetStringExtra(prefix + Constants.Access_Token_Expiration_Date_Time_Key);
            var accountData = new Account.Data(
                intent.GetStringExtra(prefix + Constants.Server_Url_Key),
                intent.GetStringExtra(prefix + Constants.Organization_Name_Key),
                intent.GetStringExtra(prefix + Constants.Username_Key),
                intent.GetStringExtra(prefix + Password_Key),
                intent.GetStringExtra(prefix + Constants.Access_Token_Key),
                expiration == null ? DateTime.MinValue : DateTime.Parse(expiration, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));

            if (nullIfInvalid && !Account.IsAccountDataValid(accountData))
            {
                return null;
            }
            return AccountsManager.Instance.CreateAccount(accountData);
        }
    }
}
