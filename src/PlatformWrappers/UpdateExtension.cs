/*
 * Syncs a realm-backed local list with a freshly fetched remote list, matching items by Id. A full
 * outer join pairs the two sides. Local items with no remote match are taken out of the list and
 * removed; unmatched remote items are wrapped by the factory and inserted at their remote index;
 * matched pairs are updated in place. After that, items that have an assigned link get it resolved
 * again against the synced items. The result lists the updated Ids first and the inserted Ids
 * second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Realms;

namespace Mobile4.PlatformWrappers
{
    internal static class UpdateExtension
    {
        internal static List<List<string>> UpdateList<S, L, R>(this IList<L> localList, List<R> remoteList, Func<R, string> remoteItemIdSelector, S realm, Func<S, R, L> wrapFactory) where S:Realm where L : RealmObject, Wrappable where R : class
        {
            var insertedItems = new List<string>();
            var updatedItems = new List<string>();

            // The local snapshot and the join are both materialized before the loop, so removing
            // from and inserting into localList doesn't disturb iteration.
            var joinedItems = localList.ToList().FullOuterJoin(remoteList,
                localItem => localItem.Id,
                remoteItemIdSelector,
                (localItem, remoteItem, id) => new JoinResult<L, R>(localItem, remoteItem)
            ).ToList();

            var itemDict = new Dictionary<string, L>();

            foreach (var joinedItem in joinedItems)
            {
                // The item no longer exists remotely, so it is removed from the list and its own
                // Remove is called.
                if (joinedItem.RemoteItem == null && joinedItem.LocalItem != null)
                {
                    localList.Remove(joinedItem.LocalItem);
                    joinedItem.LocalItem.Remove();
                }
                else if (joinedItem.RemoteItem != null && joinedItem.LocalItem == null)
                {
                    // Inserts at the item's remote index, or appends when the index is past the
                    // end. For example, with remote [a,b,c] and local [a,c], b has index 1 and
                    // lands between a and c.
                    var index = remoteList.IndexOf(joinedItem.RemoteItem);
                    var newItem = wrapFactory(realm, joinedItem.RemoteItem);
                    if (index > localList.Count - 1)
                    {
                        localList.Add(newItem);
                    }
                    else
                    {
                        localList.Insert(index, newItem);
                    }
                    // itemDict gathers every surviving item by Id for the link pass below; a
                    // repeated Id would make Add throw.
                    itemDict.Add(newItem.Id, newItem);
                    insertedItems.Add(newItem.Id);
                }
                else if (joinedItem.RemoteItem != null && joinedItem.LocalItem != null)
                {
                    joinedItem.LocalItem.Update(joinedItem.RemoteItem);
                    itemDict.Add(joinedItem.LocalItem.Id, joinedItem.LocalItem);
                    updatedItems.Add(joinedItem.LocalItem.Id);
                }
            }

            foreach (var item in localList)
            {
                // Links are reset only after all inserts and removals, so they point at items in
                // the synced list. An empty or unknown AssignedId clears the link.
                if (item is WrappableWithAssigned)
                {
                    WrappableWithAssigned itemWithAssigned = item as WrappableWithAssigned;
                    if (!string.IsNullOrEmpty(itemWithAssigned.AssignedId) && itemDict.ContainsKey(itemWithAssigned.AssignedId))
                    {
                        itemWithAssigned.SetAssigned(itemDict[itemWithAssigned.AssignedId]);
                    }
                    else
                    {
                        itemWithAssigned.SetAssigned(null);
                    }
                }
            }

            // Index 0 holds updated Ids and index 1 inserted Ids; removed Ids are not reported.
            var list = new List<List<string>>(2);
            list.Insert(0, updatedItems);
            list.Insert(1, insertedItems);

            return list;
        }


        /// <summary>
        /// Full outer join: every key found on either side is visited once, and every pairing of
        /// items with that key is projected. A side lacking the key supplies its default, which is
        /// null for reference types. A key with two items on one side and three on the other yields
        /// six results. The lookups are built at call time, while projection runs when the result
        /// is enumerated.
        /// </summary>
        internal static IEnumerable<TResult> FullOuterJoin<TA, TB, TKey, TResult>(
            this IEnumerable<TA> a,
            IEnumerable<TB> b,
            Func<TA, TKey> selectKeyA,
            Func<TB, TKey> selectKeyB,
            Func<TA, TB, TKey, TResult> projection,
            TA defaultA = default,
            TB defaultB = default,
            IEqualityComparer<TKey> cmp = null)
        {
            cmp = cmp ?? EqualityComparer<TKey>.Default;
            var alookup = a.ToLookup(selectKeyA, cmp);
            var blookup = b.ToLookup(selectKeyB, cmp);

            // The key set uses the same comparer, so keys that are equal under cmp merge into one.
            var keys = new HashSet<TKey>(alookup.Select(p => p.Key), cmp);
            keys.UnionWith(blookup.Select(p => p.Key));

            var join = from key in keys
                       from xa in alookup[key].DefaultIfEmpty(defaultA)
                       from xb in blookup[key].DefaultIfEmpty(defaultB)
                       select projection(xa, xb, key);

            return join;
        }


        /// <summary>
        /// Read-only pair of one local and one remote item; either one may be null.
        /// </summary>
        internal class JoinResult<L, R>
        {
            private L localItem;
            private R remoteItem;

            internal JoinResult(L localItem, R remoteItem)
            {
                this.localItem = localItem;
                this.remoteItem = remoteItem;
            }

            internal L LocalItem
            {
                get { return this.localItem; }
            }

            internal R RemoteItem
            {
                get { return this.remoteItem; }
            }
        }
    }
}
