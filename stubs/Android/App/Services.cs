// Stand-in for Android.App Service, IntentService, PendingIntent, AlarmManager, NotificationManager, Notification,
// NotificationChannel of the Android platform (Mono.Android). Services are created and called by the stand-in's
// activity manager on the main looper; notifications and alarms are recorded in ActivityManagerStandIn.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;

namespace Android.App
{
    /// <summary>
    /// Android's stopSelf(int) stops the service only when startId is the most recent start id;
    /// this stub ignores startId and always stops it.
    /// </summary>
    public abstract class Service : ContextWrapper
    {
        protected Service() : base(null)
        {
        }

        protected Service(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        internal IBinder LastBinder { get; set; }

        public Application Application => ActivityManagerStandIn.Application;

        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        public abstract IBinder OnBind(Intent intent);

        public virtual bool OnUnbind(Intent intent)
        {
            return false;
        }

        public virtual void OnRebind(Intent intent)
        {
        }

        public virtual void OnDestroy()
        {
        }

        public virtual void OnTaskRemoved(Intent rootIntent)
        {
        }

        public void StopSelf()
        {
            ActivityManagerStandIn.StopSelf(this);
        }

        public void StopSelf(int startId)
        {
            StopSelf();
        }

        public bool StopSelfResult(int startId)
        {
            // This stub always stops the service and returns true, where Android returns false and
            // keeps the service running when startId is not the latest start id.
            StopSelf();
            return true;
        }

        /// <summary>The notification of StartForeground, or null.</summary>
        public int ForegroundId { get; private set; }

        public void StartForeground(int id, Notification notification)
        {
            ForegroundId = id;
            NotificationManager.Instance.Notify(id, notification);
        }

        public void StopForeground(bool removeNotification)
        {
            if (removeNotification && ForegroundId != 0)
            {
                NotificationManager.Instance.Cancel(ForegroundId);
            }
            ForegroundId = 0;
        }

        public void StopForeground(StopForegroundFlags flags)
        {
            StopForeground(flags == StopForegroundFlags.Remove);
        }
    }

    /// <summary>Handles each start intent on a worker thread, one at a time, then stops itself.</summary>
    public abstract class IntentService : Service
    {
        private readonly object gate = new object();

        protected IntentService()
        {
        }

        protected IntentService(string name)
        {
        }

        /// <summary>
        /// Each intent runs on its own pool task, and the lock takes them one at a time in no
        /// promised order, unlike Android's IntentService, which handles them on a single worker in
        /// the order they arrived.
        /// </summary>
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                lock (gate)
                {
                    OnHandleIntent(intent);
                }
                // Each handled intent stops the service outright. Android's IntentService calls
                // stopSelf with that intent's start id, so the service stays up while later starts
                // are still pending.
                Looper.MainLooper.Enqueue(StopSelf, 0);
            });
            return StartCommandResult.NotSticky;
        }

        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        protected abstract void OnHandleIntent(Intent intent);
    }

    public sealed class PendingIntent : Java.Lang.Object, IParcelable
    {
        internal static readonly List<PendingIntent> Registry = new List<PendingIntent>();

        internal enum Kind
        {
            Activity,
            Broadcast,
            Service,
            ForegroundService,
        }

        private readonly Kind kind;
        private readonly int requestCode;
        private readonly PendingIntentFlags flags;
        private readonly Context context;
        private bool cancelled;

        private PendingIntent(Kind kind, Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            this.kind = kind;
            this.context = context;
            this.requestCode = requestCode;
            this.flags = flags;
            Intent = new Intent(intent);
        }

        /// <summary>The intent the pending intent sends (stand-in).</summary>
        public Intent Intent { get; private set; }

        public string CreatorPackage => context?.PackageName;

        private static bool SameIntent(Intent a, Intent b)
        {
            return a.Action == b.Action && a.DataString == b.DataString && a.Type == b.Type
                && a.Component?.ClassName == b.Component?.ClassName && a.Package == b.Package
                && (a.Categories ?? new string[0]).SequenceEqual(b.Categories ?? new string[0]);
        }

        private static PendingIntent Get(Kind kind, Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            var existing = Registry.FirstOrDefault(p => p.kind == kind && p.requestCode == requestCode && SameIntent(p.Intent, intent));
            if ((flags & PendingIntentFlags.NoCreate) != 0)
            {
                return existing;
            }
            if (existing != null && (flags & PendingIntentFlags.CancelCurrent) != 0)
            {
                existing.Cancel();
                existing = null;
            }
            if (existing != null)
            {
                if ((flags & PendingIntentFlags.UpdateCurrent) != 0)
                {
                    existing.Intent.ReplaceExtras(intent.Extras);
                }
                return existing;
            }
            var created = new PendingIntent(kind, context, requestCode, intent, flags);
            Registry.Add(created);
            return created;
        }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, [GeneratedEnum] PendingIntentFlags flags)
        {
            return Get(Kind.Activity, context, requestCode, intent, flags);
        }

        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, [GeneratedEnum] PendingIntentFlags flags)
        {
            return Get(Kind.Broadcast, context, requestCode, intent, flags);
        }

        public static PendingIntent GetService(Context context, int requestCode, Intent intent, [GeneratedEnum] PendingIntentFlags flags)
        {
            return Get(Kind.Service, context, requestCode, intent, flags);
        }

        public static PendingIntent GetForegroundService(Context context, int requestCode, Intent intent, [GeneratedEnum] PendingIntentFlags flags)
        {
            return Get(Kind.ForegroundService, context, requestCode, intent, flags);
        }

        public void Cancel()
        {
            cancelled = true;
            Registry.Remove(this);
            // As on the device, the alarms that would send it are dropped with it.
            ActivityManagerStandIn.Alarms.RemoveAll(a => a.Operation == this);
        }

        /// <summary>Performs the operation: starts the activity (as a new task), sends the broadcast or starts the service.</summary>
        public void Send()
        {
            if (cancelled)
            {
                throw new CanceledException();
            }
            var intent = new Intent(Intent);
            var ctx = ActivityManagerStandIn.ApplicationContext ?? context;
            switch (kind)
            {
                case Kind.Activity:
                    intent.AddFlags(ActivityFlags.NewTask);
                    ActivityManagerStandIn.StartActivity(ctx, intent, -1, null);
                    break;
                case Kind.Broadcast:
                    ActivityManagerStandIn.SendBroadcast(ctx, intent);
                    break;
                case Kind.Service:
                    ActivityManagerStandIn.StartService(ctx, intent, false);
                    break;
                case Kind.ForegroundService:
                    ActivityManagerStandIn.StartService(ctx, intent, true);
                    break;
            }
            if ((flags & PendingIntentFlags.OneShot) != 0)
            {
                Cancel();
            }
        }

        public override string ToString() => "PendingIntent{" + kind + ": " + Intent + "}";

        public class CanceledException : Java.Lang.Exception
        {
            public CanceledException()
            {
            }

            public CanceledException(string message) : base(message)
            {
            }
        }
    }

    public class AlarmManager : Java.Lang.Object
    {
        internal static readonly AlarmManager Instance = new AlarmManager();

        public const long IntervalFifteenMinutes = 900000;
        public const long IntervalHalfHour = 1800000;
        public const long IntervalHour = 3600000;
        public const long IntervalHalfDay = 43200000;
        public const long IntervalDay = 86400000;

        /// <summary>A recorded alarm.</summary>
        public sealed class Alarm
        {
            public AlarmType Type { get; internal set; }
            public long TriggerAtMillis { get; internal set; }
            public long IntervalMillis { get; internal set; }
            public PendingIntent Operation { get; internal set; }

            public override string ToString() => Type + " at " + TriggerAtMillis + (IntervalMillis > 0 ? " every " + IntervalMillis : "") + " -> " + Operation;
        }

        private void Add(AlarmType type, long triggerAtMillis, long intervalMillis, PendingIntent operation)
        {
            Cancel(operation);
            ActivityManagerStandIn.Alarms.Add(new Alarm { Type = type, TriggerAtMillis = triggerAtMillis, IntervalMillis = intervalMillis, Operation = operation });
        }

        /// <summary>
        /// Set, SetExact, the AllowWhileIdle variants and the inexact repeating form are all
        /// recorded alike here, with no exact or inexact delivery window and no idle rules, where
        /// Android may defer or batch the inexact ones.
        /// </summary>
        public void Set(AlarmType type, long triggerAtMillis, PendingIntent operation) => Add(type, triggerAtMillis, 0, operation);

        public void SetExact(AlarmType type, long triggerAtMillis, PendingIntent operation) => Add(type, triggerAtMillis, 0, operation);

        public void SetAndAllowWhileIdle(AlarmType type, long triggerAtMillis, PendingIntent operation) => Add(type, triggerAtMillis, 0, operation);

        public void SetExactAndAllowWhileIdle(AlarmType type, long triggerAtMillis, PendingIntent operation) => Add(type, triggerAtMillis, 0, operation);

        public void SetRepeating(AlarmType type, long triggerAtMillis, long intervalMillis, PendingIntent operation) => Add(type, triggerAtMillis, intervalMillis, operation);

        public void SetInexactRepeating(AlarmType type, long triggerAtMillis, long intervalMillis, PendingIntent operation) => Add(type, triggerAtMillis, intervalMillis, operation);

        public void Cancel(PendingIntent operation)
        {
            ActivityManagerStandIn.Alarms.RemoveAll(a => a.Operation == operation);
        }
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }
        public string Name { get; set; }
        public NotificationImportance Importance { get; set; }
        public string Description { get; set; }
        public NotificationVisibility LockscreenVisibility { get; set; }
        public int LightColor { get; set; }
        public bool ShowBadge { get; private set; } = true;
        public bool LightsEnabled { get; private set; }
        public bool VibrationEnabled { get; private set; }

        public void EnableLights(bool lights) => LightsEnabled = lights;
        public void EnableVibration(bool vibration) => VibrationEnabled = vibration;
        public void SetShowBadge(bool showBadge) => ShowBadge = showBadge;
    }

    public class NotificationManager : Java.Lang.Object
    {
        internal static readonly NotificationManager Instance = new NotificationManager();

        /// <summary>Channels created (by id).</summary>
        public static readonly Dictionary<string, NotificationChannel> Channels = new Dictionary<string, NotificationChannel>();

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            // This stub replaces the whole stored channel. On Android, creating a channel whose id
            // already exists changes at most its name and description, and the rest of the
            // existing channel stays as it was.
            Channels[channel.Id] = channel;
        }

        public NotificationChannel GetNotificationChannel(string channelId)
        {
            return Channels.TryGetValue(channelId, out var c) ? c : null;
        }

        public void DeleteNotificationChannel(string channelId)
        {
            Channels.Remove(channelId);
        }

        public void Notify(int id, Notification notification)
        {
            Notify(null, id, notification);
        }

        /// <summary>Records the notification (on the main thread, as the system does it asynchronously).</summary>
        public void Notify(string tag, int id, Notification notification)
        {
            // The notification is recorded even when its channel was never created, whereas
            // Android 8 and later do not show a notification whose channel does not exist.
            Looper.MainLooper.RunOrPost(() => Post(tag, id, notification));
        }

        private static void Post(string tag, int id, Notification notification)
        {
            var list = ActivityManagerStandIn.Notifications;
            int index = list.FindIndex(n => n.Id == id && n.Tag == tag);
            var posted = new PostedNotification { Id = id, Tag = tag, Notification = notification };
            if (index >= 0)
            {
                list[index] = posted;
            }
            else
            {
                list.Add(posted);
            }
        }

        public void Cancel(int id)
        {
            Cancel(null, id);
        }

        public void Cancel(string tag, int id)
        {
            Looper.MainLooper.RunOrPost(() => ActivityManagerStandIn.Notifications.RemoveAll(n => n.Id == id && n.Tag == tag));
        }

        public void CancelAll()
        {
            Looper.MainLooper.RunOrPost(() => ActivityManagerStandIn.Notifications.Clear());
        }

        /// <summary>
        /// Always true in this stub; Android returns false when the user has turned off
        /// notifications for the app.
        /// </summary>
        public bool AreNotificationsEnabled() => true;
    }

    /// <summary>A built notification: what the builder was given.</summary>
    public class Notification : Java.Lang.Object, IParcelable
    {
        public string ChannelId { get; internal set; }
        public string ContentTitle { get; internal set; }
        public string ContentText { get; internal set; }
        public string SubText { get; internal set; }
        public string BigText { get; internal set; }
        public string Ticker { get; internal set; }
        public int SmallIcon { get; internal set; }
        public Bitmap LargeIcon { get; internal set; }
        public int Color { get; internal set; }
        public PendingIntent ContentIntent { get; internal set; }
        public PendingIntent DeleteIntent { get; internal set; }
        public bool AutoCancel { get; internal set; }
        public bool Ongoing { get; internal set; }
        public bool OnlyAlertOnce { get; internal set; }
        public string Group { get; internal set; }
        public bool GroupSummary { get; internal set; }
        public int ProgressMax { get; internal set; }
        public int Progress { get; internal set; }
        public bool ProgressIndeterminate { get; internal set; }
        public int Priority { get; internal set; }
        public Android.Widget.RemoteViews ContentView { get; internal set; }
        public List<Action> Actions { get; private set; } = new List<Action>();
        public Bundle Extras { get; private set; } = new Bundle();

        internal Notification Copy()
        {
            var copy = (Notification)MemberwiseClone();
            copy.Actions = new List<Action>(Actions);
            copy.Extras = new Bundle(Extras);
            return copy;
        }

        public override string ToString()
        {
            string s = ContentTitle + (ContentText != null ? ": " + ContentText : "");
            if (ProgressMax > 0 || ProgressIndeterminate)
            {
                s += ProgressIndeterminate ? " [...]" : " [" + Progress + "/" + ProgressMax + "]";
            }
            return s;
        }

        public class Action : Java.Lang.Object
        {
            public Action(int icon, string title, PendingIntent intent)
            {
                Icon = icon;
                Title = title;
                Intent = intent;
            }

            public int Icon { get; }

            public string Title { get; }

            public PendingIntent Intent { get; }
        }
    }
}
