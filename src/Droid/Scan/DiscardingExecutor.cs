using Android.Runtime;
using Java.Lang;
using Java.Util.Concurrent;

using Log = Android.Util.Log;

using System;

namespace Mobile4.Droid.Scan
{
    /// <summary>
    /// A implementation of ThreadPoolExecutor that discards the input when all threads and the queue are occupied for work.
    /// </summary>
    public class DiscardingExecutor : ThreadPoolExecutor
    {
        private const string TAG = "DiscardingExecutor";

        /// <summary>
        /// Counts the tasks that are accepted but not yet finished. Each Consumer holds one permit
        /// until AfterExecute or rejection gives it back.
        /// </summary>
        private Semaphore permissionPool;

        public bool IsShutdownRequested { get; private set; }

        /// <summary>
        /// The pool has a fixed size and an unbounded queue, so in practice the permits limit the
        /// backlog, not the queue.
        /// </summary>
        public DiscardingExecutor(int corePoolSize, int maxPendingTasks, long keepAliveTime, TimeUnit unit) :
            base(corePoolSize, corePoolSize, keepAliveTime, unit, new LinkedBlockingQueue())
        {
            permissionPool = new Semaphore(maxPendingTasks);
            RejectedExecutionHandler = new RejectionHandler(this);
        }

        /// <summary>
        /// This runs even when the task threw, so the permit is returned either way.
        /// </summary>
        protected override void AfterExecute(IRunnable r, Throwable t)
        {
            base.AfterExecute(r, t);

            if (r is JavaRunnable && ((JavaRunnable)r).requiresPermission)
            {
                permissionPool.Release();
            }
        }

        /// <summary>
        /// Executes the given runnable on a thread in this ExecutorService.
        /// 
        /// It is ensured that the work gets done when it was accepted for execution. Therefore, the given runnable is
        /// always enqueued for execution and this requires an appropriate size of the backing queue.
        /// </summary>
        /// <param name="data">The data operated on by the two actions.</param>
        /// <param name="supplier">The supplier for some data, that should be accessed in consumer afterwards.</param>
        /// <param name="consumer">The consumer for some value supplied by the given supplier.</param>
        /// <typeparam name="D">Data object type supplied by supplier and operated upon by consumer. </typeparam>
        /// <typeparam name="T">Object type supplied by supplier and consumed by consumer. </typeparam>
        public void ExecuteCritical<D, T>(D data, Func<D, T> supplier, Action<T> consumer)
        {
            if (IsShutdownRequested || !permissionPool.TryAcquire())
            {
                // If the shutdown has already been requested it is not allowed to queue
                // more runnables. If the permission to execute has not been acquired, the maximum capacity of
                // queued runnables is reached and it is forbidden to queue additional ones.
                // Discard if not acquired because best effort is sufficient (available frame to process soon).

                return;
            }

            // Partition the given runnable into 2 parts, where the first one prepares the data that is consumed by the
            // second one executed on this executor.
            var result = supplier(data);
            // The supplier runs on the caller's thread before the task is queued. If the supplier
            // throws, the acquired permit is never released.
            Execute(new Consumer<T>(result, consumer));
        }

        /// <summary>
        /// Executes the given runnable on a thread in this ExecutorService.
        /// 
        /// It is ensured that the work gets done when it was accepted for execution. Therefore, the given runnable is
        /// always enqueued for execution and this requires an appropriate size of the backing queue.
        /// </summary>
        /// <param name="work">The data given as input to the consumer.</param>
        /// <param name="consumer">The consumer for some object.</param>
        public void ExecuteCritical<D>(D work, Action<D> consumer, Action<D> alternativeAction)
        {
            // If the shutdown has already been requested it is not allowed to queue
            // more runnables. If the permission to execute has not been acquired, the maximum capacity of
            // queued runnables is reached and it is forbidden to queue additional ones.
            if (IsShutdownRequested || !permissionPool.TryAcquire())
            {
                // Make sure the critical action is executed, therefore the method name.
                // And even for cases where the executor cannot accept tasks anymore.
                alternativeAction(work);
                return;
            }

            // Handle the given consumer runnable.
            Execute(new Consumer<D>(work, consumer));
        }

        /// <summary>
        /// Executes the given runnable on a thread in this ExecutorService.
        /// 
        /// This submission is not certain to be executed. The work might be discarded if the enqueued work exceeds a
        /// size threshold.
        /// </summary>
        /// <param name="work">The work to execute.</param>
        public void Execute(Action work)
        {
            // This task takes no permit, so it is never discarded for capacity and does not count
            // against the limit.
            Execute(new Runnable(work));
        }

        /// <summary>
        /// Sets the flag first, so ExecuteCritical calls stop acquiring permits before the pool
        /// refuses them.
        /// </summary>
        public override void Shutdown()
        {
            IsShutdownRequested = true;
            base.Shutdown();
        }

        protected abstract class JavaRunnable : Java.Lang.Object, IRunnable
        {
            /// <summary>
            /// True only for Consumer tasks. It tells which completions and rejections must return
            /// a permit.
            /// </summary>
            public bool requiresPermission = false;

            public abstract void Run();
        }

        protected class Consumer<T> : JavaRunnable
        {
            T work;

            Action<T> consumer;

            public Consumer(T work, Action<T> consumer)
            {
                this.work = work;
                this.consumer = consumer;
                requiresPermission = true;
            }

            public override void Run()
            {
                // Use data stored in the supplier.
                consumer(work);
            }
        }

        protected class Runnable : JavaRunnable
        {
            System.Action work;

            public Runnable(System.Action work)
            {
                this.work = work;
            }

            public override void Run()
            {
                work();
            }
        }

        /// <summary>
        /// A rejection handler that is attached immediately to the executor in the constructor.
        /// </summary>
        private class RejectionHandler : Java.Lang.Object, IRejectedExecutionHandler
        {
            DiscardingExecutor executor;

            public RejectionHandler(DiscardingExecutor executor)
            {
                this.executor = executor;
            }

            public void RejectedExecution(IRunnable r, ThreadPoolExecutor executor)
            {
                Log.Debug(TAG, "task rejected for execution");

                if (r is JavaRunnable && ((JavaRunnable)r).requiresPermission)
                {
                    // The execution permission was acquired but no corresponding execution is actually performed.
                    this.executor.permissionPool.Release();
                }
            }
        }
    }
}
