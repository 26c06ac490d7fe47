using System.Security.Cryptography;
using Mobile4.AccountsList;
using Android.Nfc;
using Android.OS;

namespace Mobile4.Droid.Accounts
{
    /// <summary>
    /// Android account that skips sync updates while it is pending.
    /// </summary>
    public class AccountImpl : Account
    {
        public AccountImpl(Data accountData) : base(accountData) {
        }

        internal void SetPendingStatus(bool pending) {
            IsPending = pending;
        }

        /// <summary>
        /// The base update always runs; only the sync to the account list is skipped for invalid
        /// data or a pending account.
        /// </summary>
        public override void Update(Data accountData) {
            // Do not use account to sync if the account was constructed with invalid data (default constructor)
            if (IsAccountDataValid(accountData) && !IsPending) {
                (AccountsManager.Instance.AccountsList as AccountListImpl).UpdateAccount(this, accountData);
            }

            base.Update(accountData);
        }

        public override string SavedStoreDialogsString { get; set; }
    }
}
