// Stands in for the collection change notifications of the object database, part of a small
// working replacement of the object database. After each commit a subscribed query is evaluated
// again; the callback gets the positions of the objects that came in (in the new results) and of
// those whose stored values changed (in the old results). It runs on the synchronization context
// of the subscribing thread (first once with no changes, as the original does), or on the
// committing thread when the subscriber had none.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;

namespace Realms
{
    public delegate void NotificationCallbackDelegate<T>(IRealmCollection<T> sender, ChangeSet changes, Exception error);

    /// <summary>
    /// The live results a notification hands to its callback, read by position.
    /// </summary>
    public interface IRealmCollection<out T> : IReadOnlyList<T>
    {
    }

    public class ChangeSet
    {
        internal ChangeSet(int[] insertedIndices, int[] modifiedIndices)
        {
            InsertedIndices = insertedIndices;
            ModifiedIndices = modifiedIndices;
        }

        public int[] InsertedIndices { get; }

        public int[] ModifiedIndices { get; }
    }

    public static class CollectionExtensions
    {
        public static IDisposable SubscribeForNotifications<T>(this IQueryable<T> results, NotificationCallbackDelegate<T> callback) where T : RealmObject
        {
            if (results is not RealmQuery<T> query)
            {
                throw new ArgumentException("Only queries of a Realm can be subscribed to.", nameof(results));
            }
            var subscription = new Subscription(query.Realm, () => results.ToList<RealmObject>(), changes => callback(query, changes, null));
            return query.Realm.Store.Subscribe(subscription);
        }
    }

    internal sealed class Subscription : IDisposable
    {
        private readonly Func<List<RealmObject>> evaluate;
        private readonly Action<ChangeSet> callback;
        private readonly SynchronizationContext context;
        private List<RealmObject> last;

        internal Subscription(Realm realm, Func<List<RealmObject>> evaluate, Action<ChangeSet> callback)
        {
            Realm = realm;
            this.evaluate = evaluate;
            this.callback = callback;
            context = SynchronizationContext.Current;
            last = evaluate();
            context?.Post(_ => callback(null), null);
        }

        internal Realm Realm { get; }

        /// <summary>
        /// The delivery of this commit's changes, or null when the results did not change.
        /// </summary>
        internal Action Changes(Dictionary<long, JsonObject> before, Dictionary<long, JsonObject> after)
        {
            var current = evaluate();
            var previous = last;
            last = current;

            var oldIds = new HashSet<long>(previous.Select(o => o.ObjectId));
            var newIds = new HashSet<long>(current.Where(o => !o.Removed).Select(o => o.ObjectId));
            var inserted = Enumerable.Range(0, current.Count).Where(i => !oldIds.Contains(current[i].ObjectId)).ToArray();
            var modified = Enumerable.Range(0, previous.Count).Where(i =>
            {
                var id = previous[i].ObjectId;
                return newIds.Contains(id) && before.TryGetValue(id, out var was) && after.TryGetValue(id, out var now)
                    && !JsonNode.DeepEquals(was["values"], now["values"]);
            }).ToArray();
            var deleted = oldIds.Any(id => !newIds.Contains(id));
            if (inserted.Length == 0 && modified.Length == 0 && !deleted)
            {
                return null;
            }

            var changes = new ChangeSet(inserted, modified);
            if (context is null)
            {
                return () => callback(changes);
            }
            return () => context.Post(_ => callback(changes), null);
        }

        public void Dispose()
        {
            Realm.Store.Unsubscribe(this);
        }
    }
}
