/*
 * Exception for account storage failures. Every constructor starts both flags false;
 * AccountListImpl sets UserPresentable through object initializers for some errors.
 */
using System;

namespace Mobile4.Droid.Accounts
{
    public class CredentialsStorageException : Exception
    {
        public bool UserPresentable { get; set; }
        public bool Ignorable { get; set; }

        public CredentialsStorageException()
        {
            UserPresentable = false;
            Ignorable = false;
        }

        public CredentialsStorageException(string message) : base(message)
        {
            UserPresentable = false;
            Ignorable = false;
        }

        public CredentialsStorageException(string message, Exception inner) : base(message, inner)
        {
            UserPresentable = false;
            Ignorable = false;
        }
    }
}
