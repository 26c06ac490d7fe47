using System;

namespace Mobile4.AccountsList
{
    /// <summary>
    /// An account with the same address, organization and user name is already stored.
    /// </summary>
    public class DuplicateAccountException : Exception
    {
        public DuplicateAccountException()
        {
        }
    }
}
