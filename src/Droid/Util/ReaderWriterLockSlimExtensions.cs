using System;
using System.Threading;

namespace Mobile4.Droid.Util
{
    public static class ReaderWriterLockSlimExtensions
    {
        /// <summary>
        /// Runs the function under the write lock when write is set, else under the read lock.
        /// </summary>
        public static T ReadWrite<T>(this ReaderWriterLockSlim readerWriterLock, bool write, Func<T> function)
        {
            if (write)
            {
                readerWriterLock.EnterWriteLock();
            }
            else
            {
                readerWriterLock.EnterReadLock();
            }

            try
            {
                return function();
            }
            finally
            {
                if (write)
                {
                    readerWriterLock.ExitWriteLock();
                }
                else
                {
                    readerWriterLock.ExitReadLock();
                }
            }
        }
    }
}
