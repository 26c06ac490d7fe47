// Part of a small working replacement of the object database: the list behind a stored object's
// list property. Once its owner is managed, an unmanaged object put into the list is added to the
// owner's database, and objects removed from the database drop out of the list. Enumeration walks
// a copy, so other threads may change the list meanwhile.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Realms
{
    internal interface IRealmList
    {
        Type ElementType { get; }

        object[] Items();

        void Reset(IEnumerable<object> items);
    }

    internal sealed class RealmList<T> : IList<T>, IRealmList
    {
        private readonly RealmObject owner;
        private readonly List<T> items = new List<T>();
        private long purgedAt;

        internal RealmList(RealmObject owner)
        {
            this.owner = owner;
        }

        public Type ElementType => typeof(T);

        public int Count
        {
            get
            {
                lock (items)
                {
                    Purge();
                    return items.Count;
                }
            }
        }

        public bool IsReadOnly => false;

        public T this[int index]
        {
            get
            {
                lock (items)
                {
                    Purge();
                    return items[index];
                }
            }
            set
            {
                Attach(value);
                lock (items)
                {
                    Purge();
                    items[index] = value;
                }
            }
        }

        /// <summary>
        /// No write transaction is checked before the list changes, here or in the other changing
        /// members. Realm throws a RealmInvalidTransactionException when a managed list is changed
        /// outside a write.
        /// </summary>
        public void Add(T item)
        {
            Attach(item);
            lock (items)
            {
                Purge();
                items.Add(item);
            }
        }

        public void Insert(int index, T item)
        {
            Attach(item);
            lock (items)
            {
                Purge();
                items.Insert(index, item);
            }
        }

        public bool Remove(T item)
        {
            lock (items)
            {
                Purge();
                return items.Remove(item);
            }
        }

        public void RemoveAt(int index)
        {
            lock (items)
            {
                Purge();
                items.RemoveAt(index);
            }
        }

        public void Clear()
        {
            lock (items)
            {
                items.Clear();
            }
        }

        public bool Contains(T item)
        {
            lock (items)
            {
                Purge();
                return items.Contains(item);
            }
        }

        public int IndexOf(T item)
        {
            lock (items)
            {
                Purge();
                return items.IndexOf(item);
            }
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            lock (items)
            {
                Purge();
                items.CopyTo(array, arrayIndex);
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            T[] copy;
            lock (items)
            {
                Purge();
                copy = items.ToArray();
            }
            return ((IEnumerable<T>)copy).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        object[] IRealmList.Items()
        {
            lock (items)
            {
                Purge();
                var copy = new object[items.Count];
                for (var i = 0; i < items.Count; i++)
                {
                    copy[i] = items[i];
                }
                return copy;
            }
        }

        void IRealmList.Reset(IEnumerable<object> values)
        {
            lock (items)
            {
                items.Clear();
                foreach (var value in values)
                {
                    items.Add((T)value);
                }
            }
        }

        private void Attach(T item)
        {
            if (owner.IsManaged && item is RealmObject realmObject && !realmObject.IsManaged)
            {
                owner.OwnerRealm.Add(realmObject);
            }
        }

        // Drops the objects removed from the database since the last look (caller holds the lock).
        private void Purge()
        {
            var store = owner.Store;
            if (store is null || purgedAt == store.RemovalCount)
            {
                return;
            }
            purgedAt = store.RemovalCount;
            items.RemoveAll(item => item is RealmObject realmObject && realmObject.Removed);
        }
    }
}
