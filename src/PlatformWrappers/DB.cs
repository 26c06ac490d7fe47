/*
 * Runs all Realm work on one dedicated background thread. The constructor starts a thread that
 * opens its own Realm, takes queued actions one at a time until adding is completed, and then
 * disposes that Realm. PerformAsyncInternal wraps each action so that its outcome completes a
 * task. PerformAsync awaits that task and then refreshes the caller's Realm.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Realms;

namespace Mobile4.PlatformWrappers
{
	public class DB
	{
		private static DB singleton;
		private Thread databaseThread;
		private readonly BlockingCollection<Action<Realm>> tasks;
		private Realm realm;

		private DB()
		{
			tasks = new BlockingCollection<Action<Realm>>();

			databaseThread = new Thread(() =>
			{
				realm = RealmHelper.Instance.Realm;

				while (!tasks.IsCompleted)
				{
					try
					{
						// Take blocks until an action arrives; if adding completes while it waits,
						// it throws, the catch swallows that, and the loop then exits.
						var task = tasks.Take();
						task(realm);
					}
					catch
					{
						// ignored
					}
				}
				
				realm.Dispose();
			});
			
			databaseThread.Start();
		}

		/// <summary>
		/// Completing the collection lets the worker loop end and dispose its Realm.
		/// </summary>
		~DB() => tasks.CompleteAdding();

		public static DB Instance
		{
			get
			{
				if(singleton == null)
				{
					var realm = RealmHelper.Instance.Realm;
					
					realm.Refresh();
					
					singleton = new DB();
				}

				return singleton;
			}
		}

		public Task PerformAsyncInternal(Action<Realm> action)
		{
			// Makes awaiting continuations run off the database thread, so callers never block the
			// queue.
			var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

			tasks.Add(realm =>
			{
				try
				{
					action(realm);
					tcs.SetResult(true);
				}
				catch(Exception ex)
				{
					tcs.SetException(ex);
				}
			});

			return tcs.Task;
		}
		
		public async Task PerformAsync(Action<Realm> action)
		{
			// Captures the caller's Realm and thread id before the await, because execution may
			// resume on another thread.
			var _realm = RealmHelper.Instance.Realm;
			var callerThreadId = Thread.CurrentThread.ManagedThreadId;
			
			try
			{
				await PerformAsyncInternal(action);
			}
			finally
			{
				// Refreshes the caller's Realm so it sees writes made on the database thread,
				// even when the action failed, provided execution resumed on the caller's thread.
				if(Thread.CurrentThread.ManagedThreadId == callerThreadId)
					_realm.Refresh();
			}
		}
	}
}
