// Stand-in for Android.Runtime and Java.Interop of the Android platform binding (Mono.Android):
// IJavaObject, JniHandleOwnership, JavaCast, Register/GeneratedEnum/Preserve attributes, Export.
using System;

namespace Android.Runtime
{
    public interface IJavaObject : IDisposable
    {
        IntPtr Handle { get; }
    }

    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2,
    }

    public static class Extensions
    {
        /// <summary>Returns the object itself as TResult (no Java peer to convert).</summary>
        public static TResult JavaCast<TResult>(this IJavaObject instance) where TResult : class, IJavaObject
        {
            // Mono.Android checks the Java type and may return a new peer, but this plain cast
            // throws InvalidCastException unless the object itself already implements TResult.
            return (TResult)(object)instance;
        }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public sealed class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name)
        {
            Name = name;
        }

        public RegisterAttribute(string name, string signature, string connector)
        {
            Name = name;
            Signature = signature;
            Connector = connector;
        }

        public string Name { get; }
        public string Signature { get; set; }
        public string Connector { get; set; }
        public bool DoNotGenerateAcw { get; set; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers { get; set; }
        public bool Conditional { get; set; }
    }

    public static class JNIEnv
    {
        /// <summary>
        /// This stub always returns IntPtr.Zero, while Mono.Android gives the calling thread's JNI
        /// environment pointer.
        /// </summary>
        public static IntPtr Handle => IntPtr.Zero;
    }
}

namespace Java.Interop
{
    using Android.Runtime;

    public static class JavaObjectExtensions
    {
        /// <summary>Returns the object itself as TResult (no Java peer to convert).</summary>
        public static TResult JavaCast<TResult>(this IJavaObject instance) where TResult : class, IJavaObject
        {
            return (TResult)(object)instance;
        }
    }

    /// <summary>Marks a method callable by name from the platform (e.g. an XML android:onClick target).</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute()
        {
        }

        public ExportAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ExportFieldAttribute : Attribute
    {
        public ExportFieldAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
