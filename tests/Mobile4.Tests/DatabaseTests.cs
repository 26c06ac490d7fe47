/*
 * Tests the database helpers on a database kept in a fresh device folder: merging a wrapper list
 * with a server list inside one write transaction, and running work on the database's own thread
 * with exceptions passed back to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mobile4.PlatformWrappers;
using Xunit;
using PlatformFileCabinet = DocuWare.Platform.ServerClient.FileCabinet;

namespace Mobile4.Tests
{
    public class DatabaseTests
    {
        static DatabaseTests()
        {
            // Set in the static constructor so the folder is chosen before either test opens the
            // database; the value ends with the directory separator.
            RealmHelper.DatabaseFolder = Phone.NewDevice() + Path.DirectorySeparatorChar;
        }

        [Fact]
        public void UpdateListAddsNewItemsUpdatesKeptOnesAndRemovesGoneOnes()
        {
            var realm = RealmHelper.Instance.Realm;
            var local = new List<FileCabinetWrapper>();
            List<List<string>> changes;
            // Creating, updating and removing wrappers all write, so they share one transaction
            // committed at the end.
            using (var transaction = realm.BeginWrite())
            {
                local.Add(WrappableFactory.Create<FileCabinetWrapper>(realm, new PlatformFileCabinet { Id = "a", Name = "Old A" }));
                local.Add(WrappableFactory.Create<FileCabinetWrapper>(realm, new PlatformFileCabinet { Id = "b", Name = "Old B" }));
                var remote = new List<PlatformFileCabinet>
                {
                    new PlatformFileCabinet { Id = "b", Name = "New B" },
                    new PlatformFileCabinet { Id = "c", Name = "C" },
                };
                // Merges by Id: b is kept and renamed, c is added and a removed; changes lists the
                // updated ids first, then the added ones.
                changes = local.UpdateList(remote, r => r.Id, realm, WrappableFactory.Create<FileCabinetWrapper>);
                transaction.Commit();
            }

            Assert.Equal(new[] { "b" }, changes[0]);
            Assert.Equal(new[] { "c" }, changes[1]);
            Assert.Equal(new[] { "New B", "C" }, local.Select(c => c.Name));
            // The removed item is gone from the database as well as from the list.
            Assert.Null(realm.All<FileCabinetWrapper>().ToList().FirstOrDefault(c => c.Id == "a"));
        }

        [Fact]
        public async Task PerformAsyncRunsTheWorkOnTheDatabaseThread()
        {
            int callerThread = Environment.CurrentManagedThreadId;
            int workThread = 0;

            // Records which thread runs the work so it can be compared with the caller's.
            await DB.Instance.PerformAsync(realm =>
            {
                workThread = Environment.CurrentManagedThreadId;
                using var transaction = realm.BeginWrite();
                realm.Add(new SortOrderWrapper { Field = "DWSTOREDATETIME" });
                transaction.Commit();
            });

            Assert.NotEqual(0, workThread);
            Assert.NotEqual(callerThread, workThread);
            Assert.Contains(RealmHelper.Instance.Realm.All<SortOrderWrapper>().ToList(), s => s.Field == "DWSTOREDATETIME");
            // An exception thrown inside the work reaches the awaiting caller.
            await Assert.ThrowsAsync<InvalidOperationException>(() => DB.Instance.PerformAsync(realm => throw new InvalidOperationException()));
        }
    }
}
