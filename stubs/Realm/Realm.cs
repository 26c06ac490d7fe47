// Stands in for the Realm class of the object database, part of a small working replacement of
// the object database: a handle on the one store of its database file in this process (see
// RealmStore), with queries, adding and removing objects, write transactions and thread-safe
// references.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Realms
{
    public class Realm : IDisposable
    {
        private readonly Dictionary<string, List<object>> oldObjects;
        private long seenVersion;

        internal Realm(RealmConfiguration config, RealmStore store, Dictionary<string, List<object>> oldObjects)
        {
            Config = config;
            Store = store;
            this.oldObjects = oldObjects;
            seenVersion = store?.Version ?? 0;
        }

        public RealmConfiguration Config { get; }

        internal RealmStore Store { get; private set; }

        public static Realm GetInstance(RealmConfiguration config)
        {
            var realm = new Realm(config, null, null);
            realm.Store = RealmStore.Open(config, realm);
            realm.seenVersion = realm.Store.Version;
            return realm;
        }

        /// <summary>
        /// The live objects of class T, in the order they were added.
        /// </summary>
        public IQueryable<T> All<T>() where T : RealmObject
        {
            return new RealmQuery<T>(this, () => Store.Snapshot<T>());
        }

        /// <summary>
        /// The objects of the named class as dynamic objects; in a migration's old realm, the
        /// objects as the file held them before the migration.
        /// </summary>
        public IQueryable<dynamic> All(string className)
        {
            if (oldObjects is not null)
            {
                return (oldObjects.TryGetValue(className, out var old) ? old : new List<object>()).AsQueryable();
            }
            return new RealmQuery<object>(this, () => Store.Snapshot(className));
        }

        public T Add<T>(T obj, bool update = false) where T : RealmObject
        {
            return Store.Add(obj, update, this);
        }

        public void Remove(RealmObject obj)
        {
            Store.Remove(obj);
        }

        public Transaction BeginWrite()
        {
            Store.BeginWrite();
            return new Transaction(Store);
        }

        /// <summary>
        /// True when writes were committed since this instance last looked.
        /// </summary>
        public bool Refresh()
        {
            var current = Store.Version;
            var changed = current != seenVersion;
            seenVersion = current;
            return changed;
        }

        /// <summary>
        /// The referenced object, or null once it was removed.
        /// </summary>
        public T ResolveReference<T>(ThreadSafeReference.Object<T> reference) where T : RealmObject
        {
            return reference.Value.Removed ? null : reference.Value;
        }

        /// <summary>
        /// Ends the notifications subscribed through this instance.
        /// </summary>
        public void Dispose()
        {
            Store?.UnsubscribeAll(this);
        }
    }

    /// <summary>
    /// A write transaction: Commit writes the database file; Dispose without Commit undoes the
    /// changes made since it began.
    /// </summary>
    public class Transaction : IDisposable
    {
        private RealmStore store;

        internal Transaction(RealmStore store)
        {
            this.store = store;
        }

        public void Commit()
        {
            var current = store ?? throw new InvalidOperationException("The transaction has already ended.");
            List<Action> notifications;
            try
            {
                notifications = current.Commit();
            }
            finally
            {
                store = null;
                current.EndWrite();
            }
            notifications.ForEach(deliver => deliver());
        }

        public void Dispose()
        {
            var current = store;
            if (current is null)
            {
                return;
            }
            store = null;
            try
            {
                current.Rollback();
            }
            finally
            {
                current.EndWrite();
            }
        }
    }
}
