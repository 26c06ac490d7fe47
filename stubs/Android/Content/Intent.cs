// Stand-in for Android.Content.Intent, IntentFilter, BroadcastReceiver and ActivityFlags of the Android platform
// (Mono.Android). An explicit intent names the .NET type of the component (Intent(Context, Type)); extras are a Bundle.
using System;
using System.Collections.Generic;
using Android.App;
using Android.OS;
using Android.Runtime;

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        GrantWriteUriPermission = 0x2,
        NoHistory = 0x40000000,
        SingleTop = 0x20000000,
        NewTask = 0x10000000,
        MultipleTask = 0x08000000,
        ClearTop = 0x04000000,
        ForwardResult = 0x02000000,
        PreviousIsTop = 0x01000000,
        ExcludeFromRecents = 0x00800000,
        BroughtToFront = 0x00400000,
        ResetTaskIfNeeded = 0x00200000,
        LaunchedFromHistory = 0x00100000,
        ClearWhenTaskReset = 0x00080000,
        NewDocument = 0x00080000,
        NoUserAction = 0x00040000,
        ReorderToFront = 0x00020000,
        NoAnimation = 0x00010000,
        ClearTask = 0x00008000,
        TaskOnHome = 0x00004000,
    }

    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionSendMultiple = "android.intent.action.SEND_MULTIPLE";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ActionDial = "android.intent.action.DIAL";
        public const string ActionSendto = "android.intent.action.SENDTO";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionOpenDocument = "android.intent.action.OPEN_DOCUMENT";
        public const string ActionBootCompleted = "android.intent.action.BOOT_COMPLETED";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraEmail = "android.intent.extra.EMAIL";
        public const string ExtraTitle = "android.intent.extra.TITLE";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraMimeTypes = "android.intent.extra.MIME_TYPES";
        public const string ExtraAllowMultiple = "android.intent.extra.ALLOW_MULTIPLE";

        private Bundle extras;
        private readonly List<string> categories = new List<string>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public Intent(Context packageContext, Type type)
        {
            Component = new ComponentName(packageContext, type);
        }

        public Intent(string action, Android.Net.Uri uri, Context packageContext, Type type) : this(packageContext, type)
        {
            Action = action;
            Data = uri;
        }

        public Intent(Intent o)
        {
            if (o != null)
            {
                Action = o.Action;
                Data = o.Data;
                Type = o.Type;
                Package = o.Package;
                Component = o.Component;
                Flags = o.Flags;
                categories.AddRange(o.categories);
                if (o.extras != null)
                {
                    extras = new Bundle(o.extras);
                }
                ClipData = o.ClipData;
            }
        }

        protected Intent(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public string Action { get; private set; }

        public Android.Net.Uri Data { get; private set; }

        public string DataString => Data?.ToString();

        public string Type { get; private set; }

        public string Package { get; private set; }

        public ComponentName Component { get; private set; }

        public ActivityFlags Flags { get; private set; }

        public ICollection<string> Categories => categories.Count == 0 ? null : categories;

        public ClipData ClipData { get; set; }

        /// <summary>A copy of the extras, or null when there are none (as Android's getExtras()).</summary>
        public Bundle Extras => extras == null ? null : new Bundle(extras);

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetData(Android.Net.Uri data)
        {
            Data = data;
            Type = null;
            return this;
        }

        public Intent SetType(string type)
        {
            Type = type;
            Data = null;
            return this;
        }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent SetPackage(string packageName)
        {
            Package = packageName;
            return this;
        }

        public Intent SetComponent(ComponentName component)
        {
            Component = component;
            return this;
        }

        public Intent SetClass(Context packageContext, Type type)
        {
            Component = new ComponentName(packageContext, type);
            return this;
        }

        public Intent SetClassName(string packageName, string className)
        {
            Component = new ComponentName(packageName, className);
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent AddCategory(string category)
        {
            if (!categories.Contains(category))
            {
                categories.Add(category);
            }
            return this;
        }

        public bool HasCategory(string category) => categories.Contains(category);

        #region extras

        private Bundle E => extras ??= new Bundle();

        private object GetExtra(string name) => extras?.Get(name);

        public bool HasExtra(string name) => extras != null && extras.ContainsKey(name);

        public void RemoveExtra(string name)
        {
            extras?.Remove(name);
        }

        public Intent PutExtra(string name, string value)
        {
            E.PutString(name, value);
            return this;
        }

        public Intent PutExtra(string name, bool value)
        {
            E.PutBoolean(name, value);
            return this;
        }

        public Intent PutExtra(string name, int value)
        {
            E.PutInt(name, value);
            return this;
        }

        public Intent PutExtra(string name, long value)
        {
            E.PutLong(name, value);
            return this;
        }

        public Intent PutExtra(string name, float value)
        {
            E.PutFloat(name, value);
            return this;
        }

        public Intent PutExtra(string name, double value)
        {
            E.PutDouble(name, value);
            return this;
        }

        public Intent PutExtra(string name, byte[] value)
        {
            E.PutByteArray(name, value);
            return this;
        }

        public Intent PutExtra(string name, string[] value)
        {
            E.PutStringArray(name, value);
            return this;
        }

        public Intent PutExtra(string name, int[] value)
        {
            E.PutIntArray(name, value);
            return this;
        }

        public Intent PutExtra(string name, IParcelable value)
        {
            E.PutParcelable(name, value);
            return this;
        }

        public Intent PutExtra(string name, Bundle value)
        {
            E.PutBundle(name, value);
            return this;
        }

        public Intent PutExtras(Intent src)
        {
            if (src?.extras != null)
            {
                E.PutAll(src.extras);
            }
            return this;
        }

        public Intent PutExtras(Bundle extras)
        {
            if (extras != null)
            {
                E.PutAll(extras);
            }
            return this;
        }

        public Intent ReplaceExtras(Bundle extras)
        {
            this.extras = extras == null ? null : new Bundle(extras);
            return this;
        }

        public Intent ReplaceExtras(Intent src)
        {
            extras = src?.extras == null ? null : new Bundle(src.extras);
            return this;
        }

        public Intent PutStringArrayListExtra(string name, IList<string> value)
        {
            E.PutStringArrayList(name, value);
            return this;
        }

        public Intent PutIntegerArrayListExtra(string name, IList<Java.Lang.Integer> value)
        {
            E.PutIntegerArrayList(name, value);
            return this;
        }

        public Intent PutParcelableArrayListExtra(string name, IList<IParcelable> value)
        {
            E.PutParcelableArrayList(name, value);
            return this;
        }

        public string GetStringExtra(string name) => GetExtra(name) as string;

        public bool GetBooleanExtra(string name, bool defaultValue) => GetExtra(name) is bool b ? b : defaultValue;

        public int GetIntExtra(string name, int defaultValue) => GetExtra(name) is int i ? i : defaultValue;

        public long GetLongExtra(string name, long defaultValue) => GetExtra(name) is long l ? l : defaultValue;

        public float GetFloatExtra(string name, float defaultValue) => GetExtra(name) is float f ? f : defaultValue;

        public double GetDoubleExtra(string name, double defaultValue) => GetExtra(name) is double d ? d : defaultValue;

        public byte[] GetByteArrayExtra(string name) => GetExtra(name) as byte[];

        public string[] GetStringArrayExtra(string name) => GetExtra(name) as string[];

        public int[] GetIntArrayExtra(string name) => GetExtra(name) as int[];

        public Bundle GetBundleExtra(string name) => GetExtra(name) as Bundle;

        public IParcelable GetParcelableExtra(string name) => GetExtra(name) as IParcelable;

        public IList<string> GetStringArrayListExtra(string name) => GetExtra(name) as IList<string>;

        public IList<Java.Lang.Integer> GetIntegerArrayListExtra(string name) => GetExtra(name) as IList<Java.Lang.Integer>;

        public IList<IParcelable> GetParcelableArrayListExtra(string name) => GetExtra(name) as IList<IParcelable>;

        #endregion

        public static Intent CreateChooser(Intent target, string title)
        {
            var chooser = new Intent(ActionChooser);
            // Unlike Android, whose createChooser also carries the target's ClipData and URI-grant
            // flags over to the chooser, this stub sets only the target and title extras.
            chooser.PutExtra(ExtraIntent, target);
            chooser.PutExtra(ExtraTitle, title);
            return chooser;
        }

        /// <summary>
        /// Android's Intent.toString also lists the categories (cat=) and the package (pkg=), but
        /// this stub leaves both out of the text.
        /// </summary>
        public override string ToString()
        {
            var parts = new List<string>();
            if (Action != null)
            {
                parts.Add("act=" + Action);
            }
            if (Data != null)
            {
                parts.Add("dat=" + Data);
            }
            if (Type != null)
            {
                parts.Add("typ=" + Type);
            }
            if (Flags != 0)
            {
                parts.Add("flg=0x" + ((int)Flags).ToString("x"));
            }
            if (Component != null)
            {
                parts.Add("cmp=" + Component.FlattenToString());
            }
            if (extras != null)
            {
                parts.Add("(has extras)");
            }
            return "Intent { " + string.Join(" ", parts) + " }";
        }
    }

    public class IntentFilter : Java.Lang.Object
    {
        private readonly List<string> actions = new List<string>();
        private readonly List<string> categories = new List<string>();

        public IntentFilter()
        {
        }

        public IntentFilter(string action)
        {
            actions.Add(action);
        }

        /// <summary>
        /// Android's IntentFilter.addAction skips an action that is already present, but this stub
        /// appends it again, so CountActions counts duplicates.
        /// </summary>
        public void AddAction(string action)
        {
            actions.Add(action);
        }

        /// <summary>
        /// Duplicate categories are appended here too, unlike Android, which adds each category
        /// only once.
        /// </summary>
        public void AddCategory(string category)
        {
            categories.Add(category);
        }

        public bool HasAction(string action) => actions.Contains(action);

        public int CountActions() => actions.Count;

        public string GetAction(int index) => actions[index];

        public int Priority { get; set; }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        protected BroadcastReceiver()
        {
        }

        protected BroadcastReceiver(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public abstract void OnReceive(Context context, Intent intent);

        public int ResultCode { get; set; }

        public string ResultData { get; set; }

        /// <summary>
        /// Always false in this stub, unlike Android, which reports true while the receiver is
        /// handling an ordered broadcast.
        /// </summary>
        public bool IsOrderedBroadcast => false;

        public PendingResult GoAsync() => new PendingResult();

        public sealed class PendingResult : Java.Lang.Object
        {
            /// <summary>
            /// An empty body in this stub: on Android, Finish completes the pending broadcast, and
            /// the receiver's result code and data are returned to the sender.
            /// </summary>
            public void Finish()
            {
            }
        }
    }
}
