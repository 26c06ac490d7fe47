// Stand-in for Android.OS Bundle, Build, Binder/IBinder, IParcelable, Environment, Process of the Android platform
// (Mono.Android). Bundle is a plain key/value map.
using System;
using System.Collections.Generic;
using Android.Runtime;

namespace Android.OS
{
    public interface IParcelable : IJavaObject
    {
    }

    public interface IBinder : IJavaObject
    {
    }

    public class Binder : Java.Lang.Object, IBinder
    {
        public Binder()
        {
        }

        protected Binder(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }
    }

    public sealed class Bundle : Java.Lang.Object, IParcelable
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Bundle()
        {
        }

        public Bundle(Bundle b)
        {
            if (b != null)
            {
                PutAll(b);
            }
        }

        public static readonly Bundle Empty = new Bundle();

        public bool IsEmpty => values.Count == 0;

        public int Size() => values.Count;

        public ICollection<string> KeySet() => new List<string>(values.Keys);

        public bool ContainsKey(string key) => key != null && values.ContainsKey(key);

        public void Remove(string key)
        {
            if (key != null)
            {
                values.Remove(key);
            }
        }

        public void Clear() => values.Clear();

        public void PutAll(Bundle bundle)
        {
            foreach (var kv in bundle.values)
            {
                values[kv.Key] = kv.Value;
            }
        }

        /// <summary>The raw value stored under the key (stand-in helper).</summary>
        public object Get(string key) => key != null && values.TryGetValue(key, out var v) ? v : null;

        internal void PutRaw(string key, object value) => values[key] = value;

        private T GetValue<T>(string key, T defaultValue)
        {
            return key != null && values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
        }

        /// <summary>
        /// A null key makes every Put method throw the dictionary's ArgumentNullException and every
        /// Get return its default. Android's Bundle accepts null as a key.
        /// </summary>
        public void PutString(string key, string value) => values[key] = value;
        public string GetString(string key) => GetValue<string>(key, null);
        public string GetString(string key, string defaultValue) => GetValue(key, defaultValue);
        public void PutBoolean(string key, bool value) => values[key] = value;
        public bool GetBoolean(string key) => GetValue(key, false);
        public bool GetBoolean(string key, bool defaultValue) => GetValue(key, defaultValue);
        public void PutInt(string key, int value) => values[key] = value;
        public int GetInt(string key) => GetValue(key, 0);
        public int GetInt(string key, int defaultValue) => GetValue(key, defaultValue);
        public void PutLong(string key, long value) => values[key] = value;
        public long GetLong(string key) => GetValue(key, 0L);
        public long GetLong(string key, long defaultValue) => GetValue(key, defaultValue);
        public void PutFloat(string key, float value) => values[key] = value;
        public float GetFloat(string key) => GetValue(key, 0f);
        public float GetFloat(string key, float defaultValue) => GetValue(key, defaultValue);
        public void PutDouble(string key, double value) => values[key] = value;
        public double GetDouble(string key) => GetValue(key, 0d);
        public double GetDouble(string key, double defaultValue) => GetValue(key, defaultValue);
        public void PutByteArray(string key, byte[] value) => values[key] = value;
        public byte[] GetByteArray(string key) => GetValue<byte[]>(key, null);
        public void PutIntArray(string key, int[] value) => values[key] = value;
        public int[] GetIntArray(string key) => GetValue<int[]>(key, null);
        public void PutStringArray(string key, string[] value) => values[key] = value;
        public string[] GetStringArray(string key) => GetValue<string[]>(key, null);
        public void PutParcelable(string key, IParcelable value) => values[key] = value;
        public IParcelable GetParcelable(string key) => GetValue<IParcelable>(key, null);
        public void PutBundle(string key, Bundle value) => values[key] = value;
        public Bundle GetBundle(string key) => GetValue<Bundle>(key, null);

        /// <summary>
        /// The three list setters store a copy of the list, so later changes to the caller's list
        /// are not seen. Android keeps the list it was given.
        /// </summary>
        public void PutStringArrayList(string key, IList<string> value) => values[key] = value == null ? null : new List<string>(value);
        public IList<string> GetStringArrayList(string key) => GetValue<IList<string>>(key, null);

        public void PutIntegerArrayList(string key, IList<Java.Lang.Integer> value) => values[key] = value == null ? null : new List<Java.Lang.Integer>(value);
        public IList<Java.Lang.Integer> GetIntegerArrayList(string key) => GetValue<IList<Java.Lang.Integer>>(key, null);

        public void PutParcelableArrayList(string key, IList<IParcelable> value) => values[key] = value == null ? null : new List<IParcelable>(value);
        public IList<IParcelable> GetParcelableArrayList(string key) => GetValue<IList<IParcelable>>(key, null);

        /// <summary>
        /// Only the keys are listed, unlike Android's Bundle, which prints key=value pairs.
        /// </summary>
        public override string ToString() => "Bundle[" + string.Join(", ", values.Keys) + "]";
    }

    public enum BuildVersionCodes
    {
        Base = 1,
        JellyBean = 16,
        JellyBeanMr1 = 17,
        JellyBeanMr2 = 18,
        Kitkat = 19,
        Lollipop = 21,
        LollipopMr1 = 22,
        M = 23,
        N = 24,
        NMr1 = 25,
        O = 26,
        OMr1 = 27,
        P = 28,
        Q = 29,
        R = 30,
        S = 31,
        Tiramisu = 33,
    }

    public static class Build
    {
        /// <summary>The stand-in device's maker: "StandIn", or ANDROID_MANUFACTURER from the environment (e.g. samsung).</summary>
        public static string Manufacturer => System.Environment.GetEnvironmentVariable("ANDROID_MANUFACTURER") ?? "StandIn";
        public static string Model => "StandIn Phone";
        public static string Brand => "standin";
        public static string Device => "standin";
        public static string Product => "standin";

        public static class VERSION
        {
            /// <summary>The stand-in device's API level (host may change it).</summary>
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.P;

            public static string Release { get; set; } = "9";
        }
    }

    public static class Environment
    {
        public const string DirectoryDownloads = "Download";
        public const string DirectoryPictures = "Pictures";
        public const string DirectoryDocuments = "Documents";
        public const string MediaMounted = "mounted";

        public static string ExternalStorageState => MediaMounted;

        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(System.IO.Path.Combine(Android.App.ActivityManagerStandIn.DeviceFolder, "sdcard"));

        public static Java.IO.File GetExternalStoragePublicDirectory(string type)
        {
            return new Java.IO.File(System.IO.Path.Combine(Android.App.ActivityManagerStandIn.DeviceFolder, "sdcard", type ?? ""));
        }
    }

    public static class Process
    {
        public static int MyPid() => System.Environment.ProcessId;

        /// <summary>
        /// Does nothing in this stub, unlike Android, which kills the given process.
        /// </summary>
        public static void KillProcess(int pid)
        {
        }
    }
}
