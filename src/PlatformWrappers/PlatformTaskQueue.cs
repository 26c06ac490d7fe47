/*
 * Limits concurrent HTTP requests to MaxTasksInQueue and waits on the rest. It can retry a request
 * once after reconnecting when the first response is 401 and waitAfterRequest is true.
 * QueueTaskAsync either starts a PlatformTask with OnTaskCompleted subscribed or stores it in
 * pendingTasks. Each completion hands its slot to the next pending task or decrements
 * tasksRunning. RunningChanged reports true for the first request of a busy period and false when
 * the count reaches zero, which also resets connectionChecked. The static connectionChecked and
 * connected flags, guarded by the semaphore, are shared by every task, so one reconnect serves
 * concurrent 401s.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using DocuWare.Services.Http;
using Mobile4.Droid;
using Mobile4.Droid.Connect;

namespace Mobile4.PlatformWrappers
{
	public class PlatformTaskQueue
	{
		private static PlatformTaskQueue singleton;
		/// <summary>
		/// New waiting tasks are inserted at index 0 and also taken from index 0, so the most
		/// recently queued one starts first.
		/// </summary>
		private readonly List<IRunnableTask> pendingTasks;
		/// <summary>
		/// Counts occupied slots; when a pending task takes over a finished slot, the count stays
		/// the same.
		/// </summary>
		private int tasksRunning;
		private static bool connectionChecked;
		private static bool connected;
		private static SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

		public int MaxTasksInQueue { get; } = 5;

		private PlatformTaskQueue()
		{
			pendingTasks = new List<IRunnableTask>();
		}

		public static PlatformTaskQueue Instance
		{
			get
			{
				if (singleton == null)
					singleton = new PlatformTaskQueue();

				return singleton;
			}
		}

		public event TasksRunningChangedHandler RunningChanged;

		private void OnTaskCompleted(object sender, EventArgs e)
		{
			var task = sender as IRunnableTask;

			// Unsubscribing means each task releases a slot through this handler at most once,
			// even if it raises OnCompleted again.
			task.OnCompleted -= OnTaskCompleted;

			if (pendingTasks.Count > 0)
			{
				var pendingTask = pendingTasks[0];

				pendingTasks.RemoveAt(0);
				pendingTask.OnCompleted += OnTaskCompleted;
				pendingTask.Run();
			}
			else
				tasksRunning--;


			// Example: one task running, none pending; its completion takes the count from 1 to 0,
			// which signals idle and allows a fresh reconnect check.
			if (tasksRunning.Equals(0))
			{
				connectionChecked = false;
				RunningChanged?.Invoke(false);
			}
		}

		public Task<DeserializedHttpResponse<T>> QueueTaskAsync<T>(Func<CancellationToken, Task<DeserializedHttpResponse<T>>> function, CancellationToken token, bool waitAfterRequest = true)
		{
			// This is checked before the count rises, so only the request that starts a busy
			// period raises true.
			if (tasksRunning.Equals(0))
				RunningChanged?.Invoke(true);

			var task = new PlatformTask<T>(function, waitAfterRequest, token);
			var completionSource = task.TaskCompletionSource;

			if (tasksRunning < MaxTasksInQueue)
			{
				tasksRunning++;
				task.OnCompleted += OnTaskCompleted;
				task.Run();
			}
			else
				pendingTasks.Insert(0, task);

			return completionSource.Task;
		}

		private class PlatformTask<T> : IRunnableTask
		{
			private Func<CancellationToken, Task<DeserializedHttpResponse<T>>> function;
			private CancellationToken token;
			private bool retried;
			private bool reconnectIfUnauthorized;

			public PlatformTask(Func<CancellationToken, Task<DeserializedHttpResponse<T>>> function, bool reconnectIfUnauthorized, CancellationToken token)
			{
				this.function = function;
				this.token = token;
				this.reconnectIfUnauthorized = reconnectIfUnauthorized;
				TaskCompletionSource = new TaskCompletionSource<DeserializedHttpResponse<T>>();
			}

			public TaskCompletionSource<DeserializedHttpResponse<T>> TaskCompletionSource { get; private set; }

			public event EventHandler OnCompleted;

			public void Run()
			{
				// A task cancelled before it starts frees its slot without calling the function.
				if (token.IsCancellationRequested)
				{
					TaskCompletionSource.TrySetCanceled(token);

					OnCompleted?.Invoke(this, EventArgs.Empty);
					return;
				}

				try
				{
					// The function runs synchronously here, so exceptions thrown before it returns
					// a task land in the catch below.
					RunTask(function(token));
				}
				catch (Exception ex)
				{
					// The slot is released before the caller's task completes; this
					// TaskCompletionSource has no RunContinuationsAsynchronously, so awaiting code
					// may run inline during TrySet.
					OnCompleted?.Invoke(this, EventArgs.Empty);

					if (token.IsCancellationRequested)
						TaskCompletionSource.TrySetCanceled(token);
					else
						TaskCompletionSource.TrySetException(ex);
				}
			}

			private void RunTask(Task<DeserializedHttpResponse<T>> task)
			{
				var awaiter = task.GetAwaiter();

				awaiter.OnCompleted(() =>
				{
					try
					{
						var response = awaiter.GetResult();

						// The retried flag allows only one reconnect per task; a second 401 after
						// rerunning is returned as the result.
						if (reconnectIfUnauthorized && (int)response.StatusCode == 401 && !retried)
						{
							retried = true;
							// Reconnect itself raises OnCompleted and completes the source on
							// every path, so this branch does neither.
							Reconnect(response);
						}
						else
						{
							OnCompleted?.Invoke(this, EventArgs.Empty);
							TaskCompletionSource.TrySetResult(response);
						}
					}
					catch (Exception ex)
					{
						OnCompleted?.Invoke(this, EventArgs.Empty);

						if (token.IsCancellationRequested)
							TaskCompletionSource.TrySetCanceled(token);
						else
							TaskCompletionSource.TrySetException(ex);
					}
				});
			}

			private async void Reconnect(DeserializedHttpResponse<T> response)
			{
				// The semaphore lets only one task run the reconnect check, so concurrent 401s
				// cause a single ReconnectAsync and the rest reuse the connected result. It is
				// released only in the continuation, so other tasks wait asynchronously until the
				// reconnect finishes.
				await semaphore.WaitAsync();

				// connectionChecked stays true until the queue goes idle, so later 401s in the
				// same busy period reuse the stored connected value.
				if(!connectionChecked)
				{
					connectionChecked = true;

					var awaiter = ConnectorHelper.ReconnectAsync(BaseActivity.CurrentActivity).GetAwaiter();

					awaiter.OnCompleted(() =>
					{
						try
						{
							awaiter.GetResult();
							connected = true;
						}
						catch
						{
							connected = false;
						}
						finally
						{
							semaphore.Release();
						}

						if(token.IsCancellationRequested)
						{
							TaskCompletionSource.TrySetCanceled(token);
							OnCompleted?.Invoke(this, EventArgs.Empty);
						}
						else if(connected)
							Run();
						else
						{
							OnCompleted?.Invoke(this, EventArgs.Empty);
							// If reconnecting fails, the caller receives the original 401
							// response, not an exception.
							TaskCompletionSource.TrySetResult(response);
						}
					});
				}
				else
				{
					semaphore.Release();

					if (token.IsCancellationRequested)
					{
						TaskCompletionSource.TrySetCanceled(token);
						OnCompleted?.Invoke(this, EventArgs.Empty);
					}
					else if(connected)
						Run();
					else
					{
						OnCompleted?.Invoke(this, EventArgs.Empty);
						TaskCompletionSource.TrySetResult(response);
					}
				}
			}
		}

		/// <summary>
		/// Lets one list hold PlatformTask instances of different T.
		/// </summary>
		private interface IRunnableTask
		{
			void Run();
			event EventHandler OnCompleted;
		}
	}
}
