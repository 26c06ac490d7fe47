// Stand-in for the Java.Lang core types of the Android platform binding (Mono.Android):
// Java.Lang.Object (base of every platform type), boxed numbers, exceptions, Runnable, Thread, Runtime.
using System;
using System.Threading;
using Android.Runtime;

namespace Java.Lang
{
    public class Object : IJavaObject, IDisposable
    {
        private static long nextHandle = 1;
        private readonly IntPtr handle;

        public Object()
        {
            handle = new IntPtr(Interlocked.Increment(ref nextHandle));
        }

        protected Object(IntPtr javaReference, JniHandleOwnership transfer)
        {
            handle = javaReference != IntPtr.Zero ? javaReference : new IntPtr(Interlocked.Increment(ref nextHandle));
        }

        public IntPtr Handle => IsDisposed ? IntPtr.Zero : handle;

        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            if (!IsDisposed)
            {
                Dispose(true);
                IsDisposed = true;
            }
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public virtual bool Equals(Object obj)
        {
            return base.Equals(obj);
        }

        public override bool Equals(object obj)
        {
            if (obj is Object other)
            {
                return Equals(other);
            }
            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public Class Class => Class.FromType(GetType());

        public static implicit operator Object(int value) => new Integer(value);
        public static implicit operator Object(long value) => new Long(value);
        public static implicit operator Object(bool value) => new Boolean(value);
        public static implicit operator Object(float value) => new Float(value);
        public static implicit operator Object(double value) => new Double(value);
        public static implicit operator Object(string value) => value == null ? null : new String(value);

        public static explicit operator int(Object value) => value is Number n ? n.IntValue() : throw new InvalidCastException("Not a number: " + value);
        public static explicit operator long(Object value) => value is Number n ? n.LongValue() : throw new InvalidCastException("Not a number: " + value);
        public static explicit operator float(Object value) => value is Number n ? n.FloatValue() : throw new InvalidCastException("Not a number: " + value);
        public static explicit operator double(Object value) => value is Number n ? n.DoubleValue() : throw new InvalidCastException("Not a number: " + value);
        public static explicit operator bool(Object value) => value is Boolean b ? b.BooleanValue() : throw new InvalidCastException("Not a boolean: " + value);
        public static explicit operator string(Object value) => value?.ToString();
    }

    public interface ICharSequence : IJavaObject
    {
    }

    public interface IRunnable : IJavaObject
    {
        void Run();
    }

    public interface IComparable : IJavaObject
    {
        int CompareTo(Object o);
    }

    public interface ICloneable : IJavaObject
    {
    }

    public sealed class Class : Object
    {
        public Class(Type type)
        {
            Type = type;
        }

        public Type Type { get; }

        /// <summary>
        /// Gives the .NET full type name, not the Java class name that Android reports.
        /// </summary>
        public string Name => Type.FullName;

        public string SimpleName => Type.Name;

        public static Class FromType(Type type) => new Class(type);

        public override string ToString() => "class " + Name;
    }

    /// <summary>Java.Lang.Runnable: wraps a delegate.</summary>
    public class Runnable : Object, IRunnable
    {
        private readonly Action action;

        public Runnable()
        {
        }

        public Runnable(Action handler)
        {
            action = handler;
        }

        public virtual void Run()
        {
            action?.Invoke();
        }
    }

    public class String : Object, ICharSequence, IComparable
    {
        private readonly string value;

        public String(string value)
        {
            this.value = value ?? string.Empty;
        }

        public int Length() => value.Length;

        /// <summary>
        /// A null argument gives a positive result here, because CompareOrdinal ranks null first,
        /// whereas Java's compareTo throws NullPointerException.
        /// </summary>
        public int CompareTo(Object o) => string.CompareOrdinal(value, o?.ToString());

        public override bool Equals(Object obj) => obj is String s && s.value == value;

        public override int GetHashCode() => value.GetHashCode();

        public override string ToString() => value;

        public static implicit operator string(String s) => s?.value;
    }

    public abstract class Number : Object
    {
        public abstract int IntValue();
        public abstract long LongValue();
        public abstract float FloatValue();
        public abstract double DoubleValue();
    }

    public sealed class Integer : Number, IComparable
    {
        private readonly int value;

        public Integer(int value)
        {
            this.value = value;
        }

        public const int MaxValue = int.MaxValue;
        public const int MinValue = int.MinValue;

        public static Integer ValueOf(int i) => new Integer(i);
        /// <summary>
        /// Bad input throws .NET FormatException or OverflowException, not Java's
        /// NumberFormatException, and int.Parse also accepts surrounding whitespace, which Java
        /// rejects.
        /// </summary>
        public static int ParseInt(string s) => int.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

        public override int IntValue() => value;
        public override long LongValue() => value;
        public override float FloatValue() => value;
        public override double DoubleValue() => value;
        public int CompareTo(Object o) => value.CompareTo(((Number)o).IntValue());
        public override bool Equals(Object obj) => obj is Integer i && i.value == value;
        public override int GetHashCode() => value;
        public override string ToString() => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        public static explicit operator int(Integer i) => i.value;
        public static implicit operator Integer(int i) => new Integer(i);
    }

    public sealed class Long : Number, IComparable
    {
        private readonly long value;

        public Long(long value)
        {
            this.value = value;
        }

        public static int Signum(long i) => Math.Sign(i);
        public static Long ValueOf(long l) => new Long(l);

        public override int IntValue() => (int)value;
        public override long LongValue() => value;
        public override float FloatValue() => value;
        public override double DoubleValue() => value;
        public int CompareTo(Object o) => value.CompareTo(((Number)o).LongValue());
        public override bool Equals(Object obj) => obj is Long l && l.value == value;
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        public static explicit operator long(Long l) => l.value;
    }

    public sealed class Float : Number
    {
        private readonly float value;

        public Float(float value)
        {
            this.value = value;
        }

        public override int IntValue() => (int)value;
        public override long LongValue() => (long)value;
        public override float FloatValue() => value;
        public override double DoubleValue() => value;
        public override bool Equals(Object obj) => obj is Float f && f.value == value;
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        public static explicit operator float(Float f) => f.value;
    }

    public sealed class Double : Number
    {
        private readonly double value;

        public Double(double value)
        {
            this.value = value;
        }

        public override int IntValue() => (int)value;
        public override long LongValue() => (long)value;
        public override float FloatValue() => (float)value;
        public override double DoubleValue() => value;
        public override bool Equals(Object obj) => obj is Double d && d.value == value;
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        public static explicit operator double(Double d) => d.value;
    }

    public sealed class Boolean : Object
    {
        private readonly bool value;

        public Boolean(bool value)
        {
            this.value = value;
        }

        public bool BooleanValue() => value;
        public override bool Equals(Object obj) => obj is Boolean b && b.value == value;
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value ? "true" : "false";

        public static explicit operator bool(Boolean b) => b.value;
    }

    public sealed class StringBuilder : Object, ICharSequence
    {
        private readonly System.Text.StringBuilder builder = new System.Text.StringBuilder();

        public StringBuilder()
        {
        }

        public StringBuilder(string s)
        {
            builder.Append(s);
        }

        public StringBuilder Append(string s)
        {
            builder.Append(s);
            return this;
        }

        public int Length() => builder.Length;

        public override string ToString() => builder.ToString();
    }

    public sealed class Runtime : Object
    {
        private static readonly Runtime runtime = new Runtime();

        private Runtime()
        {
        }

        public static Runtime GetRuntime() => runtime;

        public int AvailableProcessors() => Environment.ProcessorCount;

        /// <summary>
        /// Fixed at long.MaxValue and, below, free memory fixed at zero, where Java reports the
        /// real heap limit and free heap.
        /// </summary>
        public long MaxMemory() => long.MaxValue;

        public long TotalMemory() => GC.GetTotalMemory(false);

        public long FreeMemory() => 0;
    }

    /// <summary>Java.Lang.System (named JavaSystem in the binding).</summary>
    public static class JavaSystem
    {
        public static long CurrentTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        public static long NanoTime() => (long)(System.Diagnostics.Stopwatch.GetTimestamp() * (1e9 / System.Diagnostics.Stopwatch.Frequency));

        /// <summary>
        /// Always null, unlike Java, which returns standard properties such as line.separator.
        /// </summary>
        public static string GetProperty(string key) => null;

        public static string LineSeparator() => "\n";

        public static void Gc() => GC.Collect();
    }

    /// <summary>Java.Lang.Thread: a real .NET thread running a runnable.</summary>
    public class Thread : Object, IRunnable
    {
        private readonly IRunnable target;
        private readonly Action action;
        private System.Threading.Thread thread;

        public Thread()
        {
        }

        public Thread(string name)
        {
            Name = name;
        }

        public Thread(IRunnable runnable)
        {
            target = runnable;
        }

        public Thread(Action action)
        {
            this.action = action;
        }

        public string Name { get; set; }

        public bool IsAlive => thread != null && thread.IsAlive;

        public virtual void Run()
        {
            if (target != null)
            {
                target.Run();
            }
            else
            {
                action?.Invoke();
            }
        }

        public virtual void Start()
        {
            // Threads are background here, so they never keep the process alive, whereas Java
            // threads are non-daemon by default; calling Start twice starts a second thread
            // instead of throwing as Java does.
            thread = new System.Threading.Thread(Run) { IsBackground = true, Name = Name };
            thread.Start();
        }

        public void Join()
        {
            thread?.Join();
        }

        public void Join(long millis)
        {
            thread?.Join(TimeSpan.FromMilliseconds(millis));
        }

        public void Interrupt()
        {
            // A blocked thread receives .NET ThreadInterruptedException, not Java's
            // InterruptedException.
            thread?.Interrupt();
        }

        public static void Sleep(long millis)
        {
            // An interrupted sleep throws ThreadInterruptedException here, not
            // InterruptedException.
            System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(millis));
        }
    }

    /// <summary>Java.Lang.Throwable: a .NET exception that is also a Java object.</summary>
    public class Throwable : System.Exception, IJavaObject
    {
        private static long nextHandle = 1L << 40;
        private readonly IntPtr handle = new IntPtr(Interlocked.Increment(ref nextHandle));

        public Throwable()
        {
        }

        public Throwable(string message) : base(message)
        {
        }

        public Throwable(string message, Throwable cause) : base(message, cause)
        {
        }

        public IntPtr Handle => handle;

        public Throwable Cause => InnerException as Throwable;

        public string LocalizedMessage => Message;

        public void PrintStackTrace()
        {
            Console.Error.WriteLine(ToString());
        }

        public void Dispose()
        {
        }
    }

    public class Exception : Throwable
    {
        public Exception()
        {
        }

        public Exception(string message) : base(message)
        {
        }

        public Exception(string message, Throwable cause) : base(message, cause)
        {
        }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException()
        {
        }

        public RuntimeException(string message) : base(message)
        {
        }

        public RuntimeException(string message, Throwable cause) : base(message, cause)
        {
        }
    }

    public class IllegalArgumentException : RuntimeException
    {
        public IllegalArgumentException()
        {
        }

        public IllegalArgumentException(string message) : base(message)
        {
        }
    }

    public class IllegalStateException : RuntimeException
    {
        public IllegalStateException()
        {
        }

        public IllegalStateException(string message) : base(message)
        {
        }
    }

    public class IndexOutOfBoundsException : RuntimeException
    {
        public IndexOutOfBoundsException()
        {
        }

        public IndexOutOfBoundsException(string message) : base(message)
        {
        }
    }

    public class NullPointerException : RuntimeException
    {
        public NullPointerException()
        {
        }

        public NullPointerException(string message) : base(message)
        {
        }
    }

    public class SecurityException : RuntimeException
    {
        public SecurityException()
        {
        }

        public SecurityException(string message) : base(message)
        {
        }
    }

    public class UnsupportedOperationException : RuntimeException
    {
        public UnsupportedOperationException()
        {
        }

        public UnsupportedOperationException(string message) : base(message)
        {
        }
    }

    public class InterruptedException : Exception
    {
        public InterruptedException()
        {
        }

        public InterruptedException(string message) : base(message)
        {
        }
    }

    public class ClassNotFoundException : Exception
    {
        public ClassNotFoundException()
        {
        }

        public ClassNotFoundException(string message) : base(message)
        {
        }
    }
}
