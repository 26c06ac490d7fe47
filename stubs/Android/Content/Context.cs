// Stand-in for Android.Content.Context / ContextWrapper of the Android platform (Mono.Android).
// Every context of the stand-in device shares one device state (Android.App.ActivityManagerStandIn): the device
// folder holding files, cache and shared preferences; the activity stack; services and receivers.
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;

namespace Android.Content
{
    public enum FileCreationMode
    {
        Private = 0,
        WorldReadable = 1,
        WorldWriteable = 2,
        Append = 0x8000,
        MultiProcess = 4,
    }

    [Flags]
    public enum Bind
    {
        None = 0,
        AutoCreate = 1,
        DebugUnbind = 2,
        NotForeground = 4,
        AboveClient = 8,
        AllowOomManagement = 16,
        WaivePriority = 32,
        Important = 64,
        AdjustWithActivity = 128,
    }

    public abstract class Context : Java.Lang.Object
    {
        public const string AccountService = "account";
        public const string ActivityService = "activity";
        public const string AlarmService = "alarm";
        public const string CameraService = "camera";
        public const string ClipboardService = "clipboard";
        public const string ConnectivityService = "connectivity";
        public const string DownloadService = "download";
        public const string InputMethodService = "input_method";
        public const string LayoutInflaterService = "layout_inflater";
        public const string NotificationService = "notification";
        public const string PowerService = "power";
        public const string VibratorService = "vibrator";
        public const string WindowService = "window";

        protected Context()
        {
        }

        protected Context(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        #region components

        public virtual void StartActivity(Intent intent)
        {
            ActivityManagerStandIn.StartActivity(this, intent, -1, null);
        }

        public virtual void StartActivity(Intent intent, Bundle options)
        {
            // The options bundle is ignored here.
            StartActivity(intent);
        }

        public virtual ComponentName StartService(Intent service)
        {
            return ActivityManagerStandIn.StartService(this, service, false);
        }

        public virtual ComponentName StartForegroundService(Intent service)
        {
            return ActivityManagerStandIn.StartService(this, service, true);
        }

        public virtual bool StopService(Intent name)
        {
            return ActivityManagerStandIn.StopService(name);
        }

        public virtual bool BindService(Intent service, IServiceConnection conn, Bind flags)
        {
            return ActivityManagerStandIn.BindService(this, service, conn, flags);
        }

        public virtual void UnbindService(IServiceConnection conn)
        {
            ActivityManagerStandIn.UnbindService(conn);
        }

        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            ActivityManagerStandIn.RegisterReceiver(this, receiver, filter);
            // This stub always returns null, where Android returns the current sticky broadcast
            // that matches the filter, if there is one.
            return null;
        }

        public virtual void UnregisterReceiver(BroadcastReceiver receiver)
        {
            ActivityManagerStandIn.UnregisterReceiver(receiver);
        }

        public virtual void SendBroadcast(Intent intent)
        {
            ActivityManagerStandIn.SendBroadcast(this, intent);
        }

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            return ActivityManagerStandIn.GetSystemService(this, name);
        }

        public virtual Permission CheckSelfPermission(string permission)
        {
            // Every permission counts as granted in this stub; Android answers from what the user
            // and manifest actually allow.
            return Permission.Granted;
        }

        public virtual Permission CheckCallingOrSelfPermission(string permission)
        {
            return Permission.Granted;
        }

        #endregion

        #region files

        public virtual Java.IO.File FilesDir => Dir("files");

        public virtual Java.IO.File CacheDir => Dir("cache");

        public virtual Java.IO.File NoBackupFilesDir => Dir("no_backup");

        public virtual Java.IO.File ExternalCacheDir => Dir("external/cache");

        public virtual Java.IO.File DataDir => new Java.IO.File(ActivityManagerStandIn.AppDataFolder);

        public virtual Java.IO.File GetExternalFilesDir(string type)
        {
            return Dir(type == null ? "external/files" : "external/files/" + type);
        }

        public virtual Java.IO.File GetDir(string name, FileCreationMode mode)
        {
            return Dir("app_" + name);
        }

        public virtual Java.IO.File GetFileStreamPath(string name)
        {
            return new Java.IO.File(System.IO.Path.Combine(FilesDir.Path, name));
        }

        private static Java.IO.File Dir(string relative)
        {
            string path = System.IO.Path.Combine(ActivityManagerStandIn.AppDataFolder, relative);
            Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }

        public virtual Stream OpenFileInput(string name)
        {
            string path = System.IO.Path.Combine(FilesDir.Path, name);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(path + " (No such file or directory)", path);
            }
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        public virtual Stream OpenFileOutput(string name, FileCreationMode mode)
        {
            // The name is joined onto the files folder as given, so a name with path separators
            // reaches subfolders, where Android throws IllegalArgumentException for such names;
            // OpenFileInput and DeleteFile do the same.
            string path = System.IO.Path.Combine(FilesDir.Path, name);
            return new FileStream(path, (mode & FileCreationMode.Append) != 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        }

        public virtual bool DeleteFile(string name)
        {
            string path = System.IO.Path.Combine(FilesDir.Path, name);
            if (!File.Exists(path))
            {
                return false;
            }
            File.Delete(path);
            return true;
        }

        public virtual string[] FileList()
        {
            var list = new List<string>();
            foreach (var f in Directory.GetFiles(FilesDir.Path))
            {
                list.Add(System.IO.Path.GetFileName(f));
            }
            return list.ToArray();
        }

        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
        {
            return SharedPreferences.Get(name);
        }

        #endregion

        #region resources and package

        public virtual Context ApplicationContext => ActivityManagerStandIn.ApplicationContext ?? this;

        public virtual Resources Resources => Resources.Instance;

        public virtual Resources.Theme Theme => Resources.Instance.AppTheme;

        /// <summary>
        /// Empty in this stub: the theme does not change, where Android switches the context to the
        /// given theme.
        /// </summary>
        public virtual void SetTheme(int resid)
        {
        }

        public virtual string PackageName => PackageManager.Manifest.PackageName;

        public virtual PackageManager PackageManager => PackageManager.Instance;

        public virtual ContentResolver ContentResolver => ContentResolver.Instance;

        public virtual ApplicationInfo ApplicationInfo => PackageManager.Instance.GetApplicationInfo(PackageName, 0);

        public virtual Looper MainLooper => Looper.MainLooper;

        public string GetString(int resId)
        {
            return Resources.GetString(resId);
        }

        public string GetString(int resId, params Java.Lang.Object[] formatArgs)
        {
            return Resources.GetString(resId, formatArgs);
        }

        public Java.Lang.ICharSequence GetText(int resId)
        {
            return new Java.Lang.String(Resources.GetString(resId));
        }

        public Android.Graphics.Drawables.Drawable GetDrawable(int id)
        {
            return Resources.GetDrawable(id);
        }

        public int GetColor(int id)
        {
            return Resources.GetColor(id);
        }

        public TypedArray ObtainStyledAttributes(int[] attrs)
        {
            return Theme.ObtainStyledAttributes(attrs);
        }

        public TypedArray ObtainStyledAttributes(Android.Util.IAttributeSet set, int[] attrs)
        {
            // The attribute set is ignored, so only theme values come back, where Android reads
            // values from the set first.
            return Theme.ObtainStyledAttributes(attrs);
        }

        #endregion
    }

    public class ContextWrapper : Context
    {
        private Context baseContext;

        public ContextWrapper(Context @base)
        {
            baseContext = @base;
        }

        protected ContextWrapper(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        /// <summary>
        /// This stub falls back to the application context, then to this wrapper, where Android
        /// returns whatever base was attached, which may be null.
        /// </summary>
        public virtual Context BaseContext => baseContext ?? ActivityManagerStandIn.ApplicationContext ?? this;

        protected virtual void AttachBaseContext(Context @base)
        {
            baseContext = @base;
        }

        internal void AttachBase(Context @base)
        {
            AttachBaseContext(@base);
        }
    }

    public interface IServiceConnection : IJavaObject
    {
        void OnServiceConnected(ComponentName name, IBinder service);
        void OnServiceDisconnected(ComponentName name);
    }

    public interface IDialogInterface : IJavaObject
    {
        void Cancel();
        void Dismiss();
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }

    public class ActivityNotFoundException : Java.Lang.RuntimeException
    {
        public ActivityNotFoundException()
        {
        }

        public ActivityNotFoundException(string message) : base(message)
        {
        }
    }

    public sealed class ComponentName : Java.Lang.Object, IParcelable
    {
        public ComponentName(string pkg, string cls)
        {
            PackageName = pkg;
            ClassName = cls;
        }

        public ComponentName(Context pkg, Type cls) : this(pkg?.PackageName ?? PackageManager.Manifest.PackageName, cls.FullName)
        {
            Type = cls;
        }

        public ComponentName(Context pkg, string cls) : this(pkg?.PackageName ?? PackageManager.Manifest.PackageName, cls)
        {
        }

        public string PackageName { get; }

        public string ClassName { get; }

        /// <summary>
        /// Gives the full class name, where Android drops the package prefix when the class name
        /// starts with the package name and a dot.
        /// </summary>
        public string ShortClassName => ClassName;

        /// <summary>The .NET type the component names (stand-in), or null if not an app type.</summary>
        public Type Type { get; }

        public string FlattenToString() => PackageName + "/" + ClassName;

        public override bool Equals(Java.Lang.Object obj) => obj is ComponentName c && c.PackageName == PackageName && c.ClassName == ClassName;

        public override int GetHashCode() => (PackageName + "/" + ClassName).GetHashCode();

        public override string ToString() => "ComponentInfo{" + FlattenToString() + "}";
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool DirectBootAware { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Exported { get; set; }
        public string Icon { get; set; }
        public string Label { get; set; }
        public string Name { get; set; }
        public string Permission { get; set; }
        public string Process { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class ContentProviderAttribute : Attribute
    {
        public ContentProviderAttribute(string[] authorities)
        {
            Authorities = authorities;
        }

        public string[] Authorities { get; }
        public bool Enabled { get; set; } = true;
        public bool Exported { get; set; }
        public bool GrantUriPermissions { get; set; }
        public string Name { get; set; }
        public string Permission { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class GrantUriPermissionAttribute : Attribute
    {
        public string Path { get; set; }
        public string PathPattern { get; set; }
        public string PathPrefix { get; set; }
    }

    public abstract class ContentProvider : Java.Lang.Object
    {
        protected ContentProvider()
        {
        }

        public Context Context => ActivityManagerStandIn.ApplicationContext;

        public virtual bool OnCreate()
        {
            return true;
        }
    }

    public class ContentResolver : Java.Lang.Object
    {
        internal static readonly ContentResolver Instance = new ContentResolver();

        /// <summary>MIME type of a content/file URI, from its file extension.</summary>
        public string GetType(Android.Net.Uri url)
        {
            // The type is guessed from the file extension alone, where Android asks the URI's
            // content provider and gives null for file URIs.
            string path = url?.ToString() ?? "";
            string ext = System.IO.Path.GetExtension(path.Split('?')[0]).TrimStart('.').ToLowerInvariant();
            switch (ext)
            {
                case "pdf": return "application/pdf";
                case "jpg":
                case "jpeg": return "image/jpeg";
                case "png": return "image/png";
                case "gif": return "image/gif";
                case "tif":
                case "tiff": return "image/tiff";
                case "bmp": return "image/bmp";
                case "txt": return "text/plain";
                case "zip": return "application/zip";
                case "doc": return "application/msword";
                case "docx": return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                case "xls": return "application/vnd.ms-excel";
                case "xlsx": return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                case "ppt": return "application/vnd.ms-powerpoint";
                case "pptx": return "application/vnd.openxmlformats-officedocument.presentationml.presentation";
                default: return null;
            }
        }

        /// <summary>Opens a file:// or content:// URI (content URIs of the stand-in map to a file path after the authority).</summary>
        public Stream OpenInputStream(Android.Net.Uri uri)
        {
            return new FileStream(ActivityManagerStandIn.PathOfUri(uri?.ToString()), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        public Stream OpenOutputStream(Android.Net.Uri uri)
        {
            return new FileStream(ActivityManagerStandIn.PathOfUri(uri?.ToString()), FileMode.Create, FileAccess.Write);
        }
    }

    public sealed class ClipData : Java.Lang.Object
    {
        private readonly List<Item> items = new List<Item>();

        public ClipData(string label, string[] mimeTypes, Item item)
        {
            // The MIME types are dropped here, while Android keeps them in the clip's description.
            Label = label;
            items.Add(item);
        }

        public string Label { get; }

        public int ItemCount => items.Count;

        public Item GetItemAt(int index) => items[index];

        public void AddItem(Item item) => items.Add(item);

        public static ClipData NewPlainText(string label, string text) => new ClipData(label, new[] { "text/plain" }, new Item(text));

        public static ClipData NewUri(ContentResolver resolver, string label, Android.Net.Uri uri) => new ClipData(label, new string[0], new Item(uri));

        public sealed class Item : Java.Lang.Object
        {
            public Item(string text)
            {
                Text = text;
            }

            public Item(Android.Net.Uri uri)
            {
                Uri = uri;
            }

            public string Text { get; }

            public Android.Net.Uri Uri { get; }
        }
    }

    public sealed class ClipboardManager : Java.Lang.Object
    {
        public ClipData PrimaryClip { get; set; }

        public bool HasPrimaryClip => PrimaryClip != null;
    }
}
