/*
 * Keeps the app's accounts in the Android AccountManager under one account type. Each stored
 * account is named with a key "url|organization|username", built by CreateAccountKey and matched
 * without regard to case. Password accounts store an encrypted password plus the
 * "Encrypt_Update_Key" flag. Token accounts keep the OpenID token and its expiry in user data. The
 * Accounts getter turns the stored names and data back into AccountImpl objects. The pending
 * status on AccountImpl tracks storage: AddAccount requires pending and clears it, RemoveAccount
 * requires not pending and sets it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Android.Accounts;
using Android.Content;
using Android.OS;
using Mobile4.AccountsList;
using Account = Mobile4.AccountsList.Account;
using AndroidAccount = Android.Accounts.Account;
using Mobile3Localization = Mobile4.Droid.Localization.StringResources;

namespace Mobile4.Droid.Accounts
{
    public class AccountListImpl : IAccountsList
    {
        /// <summary>
        /// Every lookup, add and listing is limited to accounts of this type.
        /// </summary>
        private readonly string type;
        private readonly AccountManager accountManager;

        private const string Mobile3_Saved_Dialogs_Key = "targets_v2";
        private const char KeyPartsSeparator = '|';
        private const string True = "true";

        public AccountListImpl()
        {
            type = "com.docuware.genericconnector";
            accountManager = AccountManager.Get(Android.App.Application.Context);
        }

        /// <summary>
        /// Scans all stored accounts of the type and returns the first whose name matches without
        /// regard to case. For example, "HOST|Org|User" finds "host|org|user". A null key or no
        /// match gives null.
        /// </summary>
        private AndroidAccount GetAccount(string usernameKey)
        {
            if (usernameKey != null)
            {
                AndroidAccount[] accounts = accountManager.GetAccountsByType(type);
                foreach (var account in accounts)
                {
                    if (account.Name.Equals(usernameKey, StringComparison.OrdinalIgnoreCase))
                    {
                        return account;
                    }
                }
            }
            return null;
        }

        private static string CreateAccountKey(Account.Data accountData)
        {
            // A null organization concatenates as empty, giving "url||username"; the Accounts
            // getter reads an empty middle part back as null.
            return (accountData.URL + KeyPartsSeparator + accountData.Organization + KeyPartsSeparator + accountData.Username);
        }

        private static string CreateAccountKey(Account account)
        {
            return CreateAccountKey(account.AccountData);
        }

        /// <summary>
        /// Both the method-level monitor on this instance and the lock on accountManager are taken.
        /// Throws when no stored account has the current key. A key change re-creates the entry;
        /// otherwise the stored credentials are rewritten in place.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void UpdateAccount(Account account, Account.Data accountData)
        {
            lock (accountManager)
            {
                string accountKey = CreateAccountKey(account);
                AndroidAccount accountToUpdate = GetAccount(accountKey);

                if (accountToUpdate == null)
                {
                    throw new CredentialsStorageException(Mobile3Localization.error_update_account);
                }

                if (accountKey != CreateAccountKey(accountData))
                {
                    // The key of the account has changed, so we remove the account and create a new one.
                    // A new key that another stored account holds leaves the old entry as it was.
                    AndroidAccount existing = GetAccount(CreateAccountKey(accountData));
                    // A match that is the same stored entry is not a conflict. For example,
                    // changing only case from "h|Org|u" to "h|org|u" finds the same entry by name,
                    // so the account is removed and re-added.
                    if (existing != null && !existing.Name.Equals(accountToUpdate.Name))
                    {
                        throw new CredentialsStorageException(Mobile3Localization.account_already_exists) { UserPresentable = true };
                    }

                    // RemoveAccount derives the key from the caller's unchanged data and marks the
                    // caller's object pending on success.
                    RemoveAccount(account);

                    var newAccount = new AccountImpl(accountData);
                    // Saved dialogs are carried over; the password or token for the new entry
                    // comes from accountData inside AddAccount.
                    newAccount.SavedStoreDialogsString = account.SavedStoreDialogsString;

                    AddAccount(newAccount);
                    (account as AccountImpl).SetPendingStatus(false);

                }
                else
                {
                    // Update an existing account

                    if (!string.IsNullOrEmpty(accountData.AccessToken))
                    {
                       
                        // The expiry is written with the invariant culture, matching the parse in
                        // the Accounts getter. The password is emptied and the encryption flag
                        // removed.
                        accountManager.SetUserData(accountToUpdate, "OpenID_Token", accountData.AccessToken);
                        accountManager.SetUserData(accountToUpdate, "OpenID_Token_Exp", accountData.AccessTokenExpiration.ToString(CultureInfo.InvariantCulture));
                        accountManager.SetPassword(accountToUpdate, String.Empty);
                        accountManager.SetUserData(accountToUpdate, "Encrypt_Update_Key", null);
                    }
                    else
                    {
                        var oldPassword = account.Password;
                        var newPassword = accountData.Password;

                        // Passing the same non-null password again throws. A null old password
                        // skips this check.
                        if (oldPassword != null && oldPassword == newPassword)
                        {
                            throw new InvalidOperationException("Called AccountListImpl.UpdateAccount, whereas credentials have not changed.");
                        }

                        var encryptedPassword = AccountExtensions.Encrypt(newPassword);
                        accountManager.SetPassword(accountToUpdate, encryptedPassword);
                        accountManager.SetUserData(accountToUpdate, "Encrypt_Update_Key", True);
                        // Clearing the token matters because the Accounts getter reads any entry
                        // with a non-empty token as a token account.
                        accountManager.SetUserData(accountToUpdate, "OpenID_Token", null);
                    }
                }
            }
        }

        public Account CreateAccount(Account.Data accountData)
        {
            // Only builds the object; nothing is stored until AddAccount is called with it.
            return new AccountImpl(accountData);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddAccount(Account account)
        {
            // The type check is exact, so a subclass of AccountImpl is rejected as well as null.
            if (account == null || account.GetType() != typeof(AccountImpl))
            {
                throw new CredentialsStorageException(Mobile3Localization.error_no_connection) { UserPresentable = true };
            }

            var accountImpl = account as AccountImpl;

            // An account that is already stored (not pending) cannot be added again.
            if (!accountImpl.IsPending)
            {
                throw new InvalidOperationException();
            }

            lock (accountManager)
            {
                string usernameKey = CreateAccountKey(account);
                var userData = new Bundle();

                // Mobile3 Compatibility: saved dialogs
                if (!string.IsNullOrEmpty(account.SavedStoreDialogsString))
                {
                    userData.PutString(Mobile3_Saved_Dialogs_Key, account.SavedStoreDialogsString);
                }

                var androidAccount = new AndroidAccount(usernameKey, type);
                if (!string.IsNullOrEmpty(account.AccessToken))
                {
                    // AddAccountExplicitly returns false when it cannot add the account; that case
                    // is reported as an existing account.
                    if (!accountManager.AddAccountExplicitly(androidAccount, null, userData))
                    {
                        throw new CredentialsStorageException(Mobile3Localization.account_already_exists) { UserPresentable = true };
                    }

                    accountManager.SetUserData(androidAccount, "OpenID_Token", account.AccessToken);
                    accountManager.SetUserData(androidAccount, "OpenID_Token_Exp", account.AccessTokenExpiration.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    // The password path stores the encrypted value and sets the flag that tells
                    // the Accounts getter to decrypt it.
                    var encryptedPassword = AccountExtensions.Encrypt(account.Password);

                    if (!accountManager.AddAccountExplicitly(androidAccount, encryptedPassword, userData))
                    {
                        throw new CredentialsStorageException(Mobile3Localization.account_already_exists) { UserPresentable = true };
                    }

                    accountManager.SetUserData(androidAccount, "Encrypt_Update_Key", True);
                }

                // Cleared only after storage succeeded; any throw above leaves the object pending.
                accountImpl.SetPendingStatus(false);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void RemoveAccount(Account account)
        {
            // Null or non-AccountImpl input returns quietly instead of throwing.
            if (account == null || account.GetType() != typeof(AccountImpl))
            {
                return;
            }

            var accountImpl = account as AccountImpl;

            // A pending account is not stored, so removing it throws.
            if (accountImpl.IsPending)
            {
                throw new InvalidOperationException();
            }

            lock (accountManager)
            {
                string userNameKey = CreateAccountKey(account);

                AndroidAccount accountToRemove = GetAccount(userNameKey);

                if (accountToRemove == null)
                {
                    var e = new CredentialsStorageException(Mobile3Localization.error_update_account) { UserPresentable = true };
                    throw e;
                }

                // Any exception in this block, including the one thrown below on a false result,
                // reaches the catch. There it is rethrown as a new CredentialsStorageException
                // with the original as inner exception and UserPresentable left false.
                try
                {
                    if (!accountManager.RemoveAccountExplicitly(accountToRemove))
                    {
                        var e = new CredentialsStorageException(Mobile3Localization.error_remove_account);
                        e.UserPresentable = true;
                        throw e;
                    }

                    // Marks the object as no longer stored, so AddAccount accepts it again.
                    accountImpl.SetPendingStatus(true);
                }
                catch (Exception exception)
                {
                    throw new CredentialsStorageException(Mobile3Localization.error_remove_account, exception);
                }
            }
        }

        /// <summary>
        /// Each read builds a new list from storage. Changing a returned object does not change
        /// what is stored.
        /// </summary>
        public List<Account> Accounts
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                List<Account> accounts = new List<Account>();
                lock (accountManager)
                {
                    AndroidAccount[] androidAccounts = accountManager.GetAccountsByType(type);
                    foreach (var androidAccount in androidAccounts)
                    {
                        string url, organization, username;

                        var accountKeys = androidAccount.Name.Split(KeyPartsSeparator); // account key format: "url|organization|username"
                        // A name with four parts is read with the second and third joined as the
                        // organization. For example, "u|a|b|n" gives url "u", organization "a|b"
                        // and username "n".
                        if (accountKeys.Length == 4) // account key format: "protocol|urlpart1|urlpart2|username"
                        {
                            url = accountKeys[0];
                            organization = accountKeys[1] + KeyPartsSeparator + accountKeys[2];
                            username = accountKeys[3];
                        }
                        else
                        {
                            url = accountKeys[0];
                            // An empty organization part, as in "url||user", becomes null.
                            organization = accountKeys[1].Length > 0 ? accountKeys[1] : null;
                            username = accountKeys[2];
                        }

                        AccountImpl account = null;

                        var accessToken = accountManager.GetUserData(androidAccount, "OpenID_Token");

                        if (!string.IsNullOrEmpty(accessToken))
                        {
                            // Parsed with RoundtripKind and the invariant culture, matching the
                            // format written in AddAccount and UpdateAccount.
                            DateTime accessTokenExp = DateTime.Parse(accountManager.GetUserData(androidAccount, "OpenID_Token_Exp"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

                            // OpenID connect not migrate in teams
                            // Mobile4 -> Teams -> Mobile4 : Resolve crash
                            try
                            {
                                account = new AccountImpl(new Account.Data(url, organization, username, null, accessToken, accessTokenExp));
                                account.SavedStoreDialogsString = accountManager.GetUserData(androidAccount, Mobile3_Saved_Dialogs_Key);
                            }
                            catch
                            {
                                var accountData = new Account.Data(url, organization, username, null, accessToken, DateTime.Now.AddDays(1));

                                if (Account.IsAccountDataValid(accountData))
                                {
                                    var accountToDelete = new AccountImpl(accountData);
                                    accountToDelete.SetPendingStatus(false);
                                    RemoveAccount(accountToDelete);
                                }

                                continue;
                            }
                        }
                        else
                        {
                            string password = accountManager.GetPassword(androidAccount);

                            // Only the exact string "true" counts as the flag. Unflagged passwords
                            // are returned as stored.
                            bool passwordNeedDecrypt = accountManager.GetUserData(androidAccount, "Encrypt_Update_Key") == True;

                            if (passwordNeedDecrypt)
                            {
                                password = AccountExtensions.Decrypt(password);
                            }

                            // Mobile3 Compatibility: saved dialogs
                            var savedStoreDialogs = accountManager.GetUserData(androidAccount, Mobile3_Saved_Dialogs_Key);

                            account = new AccountImpl(new Account.Data(url, organization, username, password, null, DateTime.MinValue));

                            account.SavedStoreDialogsString = savedStoreDialogs;
                        }

                        // Every returned account is marked as stored, so it can be passed directly
                        // to UpdateAccount or RemoveAccount.
                        account.SetPendingStatus(false);
                        accounts.Add(account);
                    }
                }

                return accounts;
            }
        }

        /// <summary>
        /// Encrypts the password of every password account stored without the flag, from the value
        /// the Accounts getter produced, and sets the flag. Flagged accounts stay unchanged; token
        /// accounts have no password, so they are skipped.
        /// </summary>
        public void EncryptAccounts()
        {
            foreach (var account in Accounts)
            {
                string accountKey = CreateAccountKey(account);
                AndroidAccount accountToUpdate = GetAccount(accountKey);
                // The flag is read from the stored user data, while the token test uses the listed
                // account object.
                bool needEncrypt = accountManager.GetUserData(accountToUpdate, "Encrypt_Update_Key") != True && string.IsNullOrEmpty(account.AccessToken);
                if (needEncrypt)
                {
                    var encryptedPassword = AccountExtensions.Encrypt(account.Password);
                    accountManager.SetPassword(accountToUpdate, encryptedPassword);
                    accountManager.SetUserData(accountToUpdate, "Encrypt_Update_Key", True);
                }
            }
        }
    }
}
