/*
 * Contract for keeping a list of Account objects that callers build from Account.Data, then add or
 * remove.
 */
using System.Collections.Generic;

namespace Mobile4.AccountsList
{
    public interface IAccountsList
    {
        List<Account> Accounts { get; }
        Account CreateAccount( Account.Data accountData );
        void AddAccount( Account account );
        void RemoveAccount( Account account );
    }
}
