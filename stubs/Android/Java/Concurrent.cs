// Stands in for Java.Util.Concurrent: a thread pool executor running its tasks on real threads,
// its work queue, time units and a counting semaphore.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Java.Util.Concurrent
{
    public interface IExecutor
    {
        void Execute(Java.Lang.IRunnable command);
    }

    public interface IExecutorService : IExecutor
    {
        void Shutdown();
        bool IsShutdown { get; }
        bool IsTerminated { get; }
    }

    public interface IBlockingQueue
    {
    }

    public interface IRejectedExecutionHandler
    {
        void RejectedExecution(Java.Lang.IRunnable r, ThreadPoolExecutor executor);
    }

    public class RejectedExecutionException : Java.Lang.RuntimeException
    {
        public RejectedExecutionException(string message) : base(message)
        {
        }
    }

    public class LinkedBlockingQueue : Java.Lang.Object, IBlockingQueue
    {
        internal readonly BlockingCollection<Java.Lang.IRunnable> Items = new BlockingCollection<Java.Lang.IRunnable>(new ConcurrentQueue<Java.Lang.IRunnable>());
    }

    public sealed class TimeUnit : Java.Lang.Object
    {
        private readonly long ticksPerUnit;

        private TimeUnit(long ticksPerUnit)
        {
            this.ticksPerUnit = ticksPerUnit;
        }

        public static TimeUnit Milliseconds { get; } = new TimeUnit(TimeSpan.TicksPerMillisecond);
        public static TimeUnit Seconds { get; } = new TimeUnit(TimeSpan.TicksPerSecond);

        public TimeSpan ToTimeSpan(long duration) => TimeSpan.FromTicks(duration * ticksPerUnit);
    }

    public class Semaphore : Java.Lang.Object
    {
        private readonly SemaphoreSlim semaphore;

        public Semaphore(int permits)
        {
            semaphore = new SemaphoreSlim(permits);
        }

        public bool TryAcquire() => semaphore.Wait(0);

        public void Acquire() => semaphore.Wait();

        public void Release() => semaphore.Release();
    }

    public abstract class AbstractExecutorService : Java.Lang.Object, IExecutorService
    {
        public abstract void Execute(Java.Lang.IRunnable command);
        public abstract void Shutdown();
        public abstract bool IsShutdown { get; }
        public abstract bool IsTerminated { get; }
    }

    /// <summary>
    /// Runs the queued tasks on up to corePoolSize threads. After Shutdown no task is accepted (the
    /// rejection handler is called), queued tasks still run, then the threads end.
    /// </summary>
    public class ThreadPoolExecutor : AbstractExecutorService
    {
        private readonly BlockingCollection<Java.Lang.IRunnable> queue;
        private readonly int corePoolSize;
        private readonly List<System.Threading.Thread> threads = new List<System.Threading.Thread>();
        private readonly object sync = new object();
        private volatile bool shutdown;
        private int liveThreads;

        public ThreadPoolExecutor(int corePoolSize, int maximumPoolSize, long keepAliveTime, TimeUnit unit, IBlockingQueue workQueue)
        {
            // maximumPoolSize and keepAliveTime are ignored, so threads never time out, and a core
            // size of 0 is raised to 1. A null or foreign workQueue is replaced by a private
            // queue, whereas Java throws NullPointerException for null.
            this.corePoolSize = Math.Max(1, corePoolSize);
            queue = (workQueue as LinkedBlockingQueue)?.Items ?? new BlockingCollection<Java.Lang.IRunnable>();
        }

        public IRejectedExecutionHandler RejectedExecutionHandler { get; set; }

        public override bool IsShutdown => shutdown;

        public bool IsTerminating => shutdown && Volatile.Read(ref liveThreads) > 0;

        public override bool IsTerminated => shutdown && Volatile.Read(ref liveThreads) == 0;

        public override void Execute(Java.Lang.IRunnable command)
        {
            if (command == null)
            {
                throw new Java.Lang.NullPointerException();
            }
            lock (sync)
            {
                if (!shutdown)
                {
                    if (threads.Count < corePoolSize)
                    {
                        var thread = new System.Threading.Thread(Work) { IsBackground = true, Name = "pool-thread-" + threads.Count };
                        threads.Add(thread);
                        liveThreads++;
                        thread.Start();
                    }
                    queue.Add(command);
                    return;
                }
            }
            if (RejectedExecutionHandler != null)
            {
                RejectedExecutionHandler.RejectedExecution(command, this);
            }
            else
            {
                throw new RejectedExecutionException("executor is shut down");
            }
        }

        public override void Shutdown()
        {
            lock (sync)
            {
                if (shutdown)
                {
                    return;
                }
                shutdown = true;
                queue.CompleteAdding();
                if (threads.Count == 0)
                {
                    liveThreads = 0;
                }
            }
        }

        protected virtual void AfterExecute(Java.Lang.IRunnable r, Java.Lang.Throwable t)
        {
        }

        private void Work()
        {
            try
            {
                foreach (var task in queue.GetConsumingEnumerable())
                {
                    Java.Lang.Throwable error = null;
                    try
                    {
                        task.Run();
                    }
                    catch (System.Exception e)
                    {
                        // A .NET exception that is not a Java one is handed on as null, as the
                        // stand-in has no wrapper for it.
                        error = e as Java.Lang.Throwable;
                    }
                    // After AfterExecute the exception is swallowed and the thread keeps taking
                    // tasks, whereas Java rethrows it from the worker, which ends that thread and
                    // starts a replacement.
                    AfterExecute(task, error);
                }
            }
            finally
            {
                Interlocked.Decrement(ref liveThreads);
            }
        }
    }
}
