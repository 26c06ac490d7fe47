// Stand-in for Android.OS.Looper / Handler / HandlerThread / SystemClock of the Android platform (Mono.Android).
// One main looper: a queue of (due time, action) plus a SynchronizationContext that posts into it, so async
// continuations started on the main thread come back to it. The host makes its own thread the main thread
// with Looper.PrepareMainLooper() and pumps it with Looper.MainLooper.RunUntilIdle(...). Other loopers
// (HandlerThread) loop on their own thread. Delayed work runs when due; the host may move the looper's clock
// forward (fast-forward of short delays) through RunUntilIdle's fastForwardMillis.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Android.Runtime;

namespace Android.OS
{
    public sealed class Looper : Java.Lang.Object
    {
        private static Looper mainLooper;
        [ThreadStatic]
        private static Looper current;
        private static long clockSkewMillis;
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        private readonly object gate = new object();
        private readonly List<Work> queue = new List<Work>();
        private long sequence;
        private bool quitting;

        private Looper(Thread thread)
        {
            Thread = thread;
        }

        private sealed class Work
        {
            public long Due;
            public long Seq;
            public Action Action;
        }

        /// <summary>The thread the looper belongs to.</summary>
        public Thread Thread { get; }

        /// <summary>Uptime of the stand-in device in milliseconds (includes fast-forwarded time).</summary>
        public static long UptimeMillis => clock.ElapsedMilliseconds + Interlocked.Read(ref clockSkewMillis);

        public static Looper MainLooper
        {
            get
            {
                if (mainLooper == null)
                {
                    PrepareMainLooper();
                }
                return mainLooper;
            }
        }

        public static Looper MyLooper() => current;

        public bool IsCurrentThread => Thread == Thread.CurrentThread;

        /// <summary>Host: makes the calling thread the main (UI) thread and installs its SynchronizationContext.
        /// Calling it again from another thread moves the main looper (with its pending work) to that thread.</summary>
        public static void PrepareMainLooper()
        {
            var thread = Thread.CurrentThread;
            lock (typeof(Looper))
            {
                if (mainLooper == null || mainLooper.Thread != thread)
                {
                    var looper = new Looper(thread);
                    if (mainLooper != null)
                    {
                        lock (mainLooper.gate)
                        {
                            looper.queue.AddRange(mainLooper.queue);
                            looper.sequence = mainLooper.sequence;
                        }
                    }
                    mainLooper = looper;
                }
            }
            current = mainLooper;
            SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(mainLooper));
        }

        public static void Prepare()
        {
            if (current == null)
            {
                current = new Looper(Thread.CurrentThread);
                SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(current));
            }
        }

        /// <summary>Runs the current thread's looper until Quit (for loopers other than the main one).</summary>
        public static void Loop()
        {
            var looper = current ?? throw new Java.Lang.RuntimeException("No Looper; Looper.prepare() wasn't called on this thread.");
            while (true)
            {
                Action action;
                lock (looper.gate)
                {
                    while (true)
                    {
                        if (looper.quitting && (looper.quitSafely == false || looper.queue.Count == 0))
                        {
                            return;
                        }
                        var next = looper.PeekDue(out long wait);
                        if (next != null)
                        {
                            looper.queue.Remove(next);
                            action = next.Action;
                            break;
                        }
                        Monitor.Wait(looper.gate, wait < 0 ? Timeout.Infinite : (int)Math.Min(wait, int.MaxValue));
                    }
                }
                RunSafely(action);
            }
        }

        private bool quitSafely;

        public void Quit()
        {
            lock (gate)
            {
                quitting = true;
                queue.Clear();
                Monitor.PulseAll(gate);
            }
        }

        public void QuitSafely()
        {
            lock (gate)
            {
                quitting = true;
                quitSafely = true;
                Monitor.PulseAll(gate);
            }
        }

        // Returns the first due item, or null and the wait (ms) until the next (-1: queue empty).
        private Work PeekDue(out long wait)
        {
            wait = -1;
            if (queue.Count == 0)
            {
                return null;
            }
            Work first = null;
            foreach (var w in queue)
            {
                if (first == null || w.Due < first.Due || (w.Due == first.Due && w.Seq < first.Seq))
                {
                    first = w;
                }
            }
            long now = UptimeMillis;
            if (first.Due <= now)
            {
                return first;
            }
            wait = first.Due - now;
            return null;
        }

        internal void Enqueue(Action action, long delayMillis)
        {
            if (action == null)
            {
                return;
            }
            lock (gate)
            {
                queue.Add(new Work { Due = UptimeMillis + Math.Max(0, delayMillis), Seq = sequence++, Action = action });
                Monitor.PulseAll(gate);
            }
        }

        internal bool Remove(Action action)
        {
            lock (gate)
            {
                return queue.RemoveAll(w => w.Action == action) > 0;
            }
        }

        internal void RemoveAll(Func<Action, bool> predicate)
        {
            lock (gate)
            {
                queue.RemoveAll(w => predicate(w.Action));
            }
        }

        /// <summary>Host: queues work on this looper (delay in ms).</summary>
        public void Post(Action action, long delayMillis = 0)
        {
            Enqueue(action, delayMillis);
        }

        /// <summary>Number of queued items (due or not).</summary>
        public int PendingCount
        {
            get
            {
                lock (gate)
                {
                    return queue.Count;
                }
            }
        }

        /// <summary>Milliseconds until the next queued item is due (0 if due now), or -1 if the queue is empty.</summary>
        public long MillisUntilNext
        {
            get
            {
                lock (gate)
                {
                    var w = PeekDue(out long wait);
                    return w != null ? 0 : wait;
                }
            }
        }

        /// <summary>Host, on the looper's thread: runs every item that is due now (and those they post that are due).
        /// Returns the number of items run.</summary>
        public int RunPending()
        {
            int count = 0;
            while (RunOne())
            {
                count++;
            }
            return count;
        }

        private bool RunOne()
        {
            Action action;
            lock (gate)
            {
                var w = PeekDue(out _);
                if (w == null)
                {
                    return false;
                }
                queue.Remove(w);
                action = w.Action;
            }
            RunSafely(action);
            return true;
        }

        /// <summary>Host, on the looper's thread: pumps the queue until nothing has been due for quietMillis, or
        /// maxMillis have passed. Delayed items due within fastForwardMillis are run at once by moving the clock
        /// forward. Returns true if the queue ended idle (nothing due now).</summary>
        public bool RunUntilIdle(int maxMillis = 10000, int quietMillis = 50, int fastForwardMillis = 0)
        {
            var sw = Stopwatch.StartNew();
            var quiet = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < maxMillis)
            {
                if (RunPending() > 0)
                {
                    quiet.Restart();
                    continue;
                }
                long next = MillisUntilNext;
                if (next > 0 && next <= fastForwardMillis)
                {
                    Interlocked.Add(ref clockSkewMillis, next);
                    continue;
                }
                if (quiet.ElapsedMilliseconds >= quietMillis)
                {
                    return true;
                }
                lock (gate)
                {
                    long wait = MillisUntilNext;
                    int ms = (int)Math.Min(quietMillis, wait < 0 ? quietMillis : Math.Max(1, wait));
                    Monitor.Wait(gate, Math.Max(1, ms));
                }
            }
            return MillisUntilNext != 0;
        }

        /// <summary>Host: moves the device clock forward (delayed work becomes due sooner).</summary>
        public static void AdvanceClock(long millis)
        {
            Interlocked.Add(ref clockSkewMillis, millis);
            var m = mainLooper;
            if (m != null)
            {
                lock (m.gate)
                {
                    Monitor.PulseAll(m.gate);
                }
            }
        }

        /// <summary>Exceptions thrown by queued work are reported here (the host prints them); default: stderr.</summary>
        public static Action<Exception> UnhandledException { get; set; } = e => Console.Error.WriteLine("Unhandled exception on looper: " + e);

        private static void RunSafely(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                UnhandledException?.Invoke(e);
            }
        }

        internal void RunOrPost(Action action)
        {
            if (IsCurrentThread)
            {
                action();
            }
            else
            {
                Enqueue(action, 0);
            }
        }

        /// <summary>Runs the action on this looper's thread and waits for it (inline if already there).</summary>
        internal void Send(Action action)
        {
            if (IsCurrentThread)
            {
                action();
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Exception error = null;
                Enqueue(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    finally
                    {
                        done.Set();
                    }
                }, 0);
                done.Wait();
                if (error != null)
                {
                    throw error;
                }
            }
        }
    }

    internal sealed class LooperSynchronizationContext : SynchronizationContext
    {
        private readonly Looper looper;

        public LooperSynchronizationContext(Looper looper)
        {
            this.looper = looper;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            looper.Enqueue(() => d(state), 0);
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            looper.Send(() => d(state));
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }
    }

    public class Handler : Java.Lang.Object
    {
        private readonly Looper looper;
        private readonly Action<Message> callback;

        public Handler() : this(Looper.MyLooper() ?? Looper.MainLooper)
        {
        }

        public Handler(Looper looper)
        {
            this.looper = looper;
        }

        public Handler(Action<Message> handler) : this()
        {
            callback = handler;
        }

        public Handler(Looper looper, Action<Message> handler) : this(looper)
        {
            callback = handler;
        }

        protected Handler(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
            looper = Looper.MainLooper;
        }

        public Looper Looper => looper;

        public bool Post(Action action)
        {
            looper.Enqueue(action, 0);
            return true;
        }

        public bool Post(Java.Lang.IRunnable r)
        {
            return Post(r.Run);
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            looper.Enqueue(action, delayMillis);
            return true;
        }

        public bool PostDelayed(Java.Lang.IRunnable r, long delayMillis)
        {
            return PostDelayed(r.Run, delayMillis);
        }

        public void RemoveCallbacks(Action action)
        {
            looper.Remove(action);
        }

        public void RemoveCallbacksAndMessages(Java.Lang.Object token)
        {
            looper.RemoveAll(a => true);
        }

        public bool SendEmptyMessage(int what)
        {
            return SendMessage(new Message { What = what });
        }

        public bool SendMessage(Message msg)
        {
            looper.Enqueue(() => HandleMessage(msg), 0);
            return true;
        }

        public virtual void HandleMessage(Message msg)
        {
            callback?.Invoke(msg);
        }
    }

    public sealed class Message : Java.Lang.Object
    {
        public int What { get; set; }
        public int Arg1 { get; set; }
        public int Arg2 { get; set; }
        public Java.Lang.Object Obj { get; set; }
    }

    public class HandlerThread : Java.Lang.Thread
    {
        private Looper looper;
        private readonly ManualResetEventSlim started = new ManualResetEventSlim();

        public HandlerThread(string name) : base(name)
        {
        }

        public HandlerThread(string name, int priority) : base(name)
        {
        }

        public Looper Looper
        {
            get
            {
                started.Wait();
                return looper;
            }
        }

        public override void Run()
        {
            Looper.Prepare();
            looper = Looper.MyLooper();
            started.Set();
            Looper.Loop();
        }

        public bool Quit()
        {
            var l = Looper;
            l?.Quit();
            return l != null;
        }

        public bool QuitSafely()
        {
            var l = Looper;
            l?.QuitSafely();
            return l != null;
        }
    }

    public static class SystemClock
    {
        public static long ElapsedRealtime() => Looper.UptimeMillis;

        public static long UptimeMillis() => Looper.UptimeMillis;

        public static long CurrentThreadTimeMillis() => Looper.UptimeMillis;

        public static void Sleep(long ms) => Thread.Sleep(TimeSpan.FromMilliseconds(ms));
    }
}
