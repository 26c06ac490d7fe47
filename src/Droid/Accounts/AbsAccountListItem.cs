/*
 * Base for every row in the accounts list: it holds the account the row belongs to, rejects a null
 * account with ArgumentException, and reports validity from that account.
 */
using System;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Views;
using Android.Widget;
using Mobile4;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.Accounts
{
    public abstract class AbsAccountListItem
    {
        private RealmAccount realmAccount;

        protected AbsAccountListItem(RealmAccount realmAccount)
        {
            this.realmAccount = realmAccount ?? throw new ArgumentException();
        }

        public virtual bool IsValid => realmAccount.IsValid;

        public RealmAccount Account => realmAccount;
    }
}
