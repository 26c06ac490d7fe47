// Part of the Android platform stand-in: the device's activity manager, and the small static API the host drives.
//
// Host-facing API (all on the main thread, see Android.OS.Looper):
//   DeviceFolder (set first), StartApplication(), Launch(type?, intent?) — process start and launcher activity
//   Activities / Top — the activity stack (bottom..top); DeliverIntent(intent) — an intent from outside (a link, a share)
//   Back() — the back key; SelectMenuItem(id) / SelectHome() — options menu of the top activity (Top.OptionsMenu)
//   Dialogs (showing dialogs, last = front), Snackbars, Toasts, Popups (a2's Toast/PopupWindow add themselves),
//   PressButton(text) — a button of the front dialog or a snackbar action
//   Notifications, TapNotification(id), PressNotificationAction(id, index); Alarms, FireAlarms(), StartReceiverProcess
//   ExternalIntents + ExternalActivityStarted — intents no app activity handles (browser, store, chooser)
//   ChangeOrientation(o), MoveToBackground() / BringToForeground(), Shutdown() — end everything (for a restart)
//   RegisterSystemService(name, factory) — GetSystemService answers (camera, connectivity, account, ...)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public static class ActivityManagerStandIn
    {
        private static string deviceFolder;
        private static readonly List<Activity> stack = new List<Activity>();
        private static readonly List<Activity> finishing = new List<Activity>();
        private static bool settling;
        private static bool dirty;
        private static bool background;

        #region device and application

        /// <summary>The device's storage folder (files, cache, preferences, accounts). Default: a folder in the temp dir.</summary>
        public static string DeviceFolder
        {
            get
            {
                if (deviceFolder == null)
                {
                    deviceFolder = Path.Combine(Path.GetTempPath(), "android-standin-device");
                }
                Directory.CreateDirectory(deviceFolder);
                return deviceFolder;
            }
            set
            {
                deviceFolder = value == null ? null : Path.GetFullPath(value);
                SharedPreferences.Reset();
            }
        }

        /// <summary>The app's private data folder inside the device folder.</summary>
        public static string AppDataFolder
        {
            get
            {
                string path = Path.Combine(DeviceFolder, "data");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static Application Application { get; private set; }

        public static Context ApplicationContext => Application;

        /// <summary>Creates the app's Application (the given type, else the app's [Application] class, else a plain one),
        /// makes it Application.Context and calls its OnCreate. Also makes the calling thread the main thread.</summary>
        public static Application StartApplication(Type applicationType = null)
        {
            Looper.PrepareMainLooper();
            // As on the device, .NET's personal folder (Environment.SpecialFolder.Personal) is the app's files folder.
            System.Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Directory.CreateDirectory(Path.Combine(AppDataFolder, "files")).FullName);
            if (Application != null)
            {
                return Application;
            }
            applicationType ??= AppTypes().FirstOrDefault(t => typeof(Application).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<ApplicationAttribute>() != null)
                ?? typeof(Application);
            Application = (Application)Activator.CreateInstance(applicationType);
            Application.OnCreate();
            return Application;
        }

        private static IEnumerable<Type> AppTypes()
        {
            var a = AppResources.AppAssembly;
            if (a == null)
            {
                return new Type[0];
            }
            try
            {
                return a.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        /// <summary>The app's activity marked MainLauncher = true, or null.</summary>
        public static Type FindMainLauncher()
        {
            return AppTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
        }

        /// <summary>Starts the application if needed and launches an activity (default: the MainLauncher one) as the
        /// launcher does (ACTION_MAIN, NEW_TASK). Returns the top activity afterwards.</summary>
        public static Activity Launch(Type activityType = null, Intent intent = null)
        {
            StartApplication();
            activityType ??= intent?.Component?.Type ?? FindMainLauncher() ?? throw new InvalidOperationException("No MainLauncher activity found");
            intent ??= new Intent(Intent.ActionMain).AddCategory(Intent.CategoryLauncher);
            if (intent.Component == null)
            {
                intent.SetComponent(new ComponentName(Application, activityType));
            }
            intent.AddFlags(ActivityFlags.NewTask);
            StartActivity(Application, intent, -1, null);
            return Top;
        }

        /// <summary>An intent from outside the app (link, share): started as by another app (NEW_TASK).</summary>
        public static void DeliverIntent(Intent intent)
        {
            StartApplication();
            intent.AddFlags(ActivityFlags.NewTask);
            StartActivity(Application, intent, -1, null);
        }

        /// <summary>Ends every activity, service and receiver of the app, drops the main queue and forgets the application
        /// (as a killed process). Notifications, alarms and pending intents stay (the system holds them); static state of
        /// the app's own classes is not touched.</summary>
        public static void Shutdown()
        {
            // Unlike a process the system kills, which gets no further callbacks, this runs
            // OnPause, OnStop and OnDestroy on each live activity and OnDestroy on each service
            // before dropping them.
            foreach (var a in stack.ToArray().Reverse())
            {
                try
                {
                    if (a.State == ActivityState.Resumed)
                    {
                        a.PerformPause();
                    }
                    if (a.State == ActivityState.Paused || a.State == ActivityState.Started)
                    {
                        a.PerformStop();
                    }
                    if (a.State != ActivityState.Destroyed)
                    {
                        a.PerformDestroy();
                    }
                }
                catch (Exception e)
                {
                    Looper.UnhandledException?.Invoke(e);
                }
            }
            stack.Clear();
            finishing.Clear();
            foreach (var s in services.Values.ToArray())
            {
                try
                {
                    s.OnDestroy();
                }
                catch (Exception e)
                {
                    Looper.UnhandledException?.Invoke(e);
                }
            }
            services.Clear();
            bindings.Clear();
            receivers.Clear();
            Dialogs.Clear();
            Snackbars.Clear();
            Toasts.Clear();
            Popups.Clear();
            Application = null;
            background = false;
            SharedPreferences.Reset();
            ExternalIntents.Clear();
            Looper.MainLooper.RemoveAll(_ => true);
        }

        #endregion

        #region activity stack

        /// <summary>The activity stack, bottom first.</summary>
        public static IReadOnlyList<Activity> Activities => stack.ToArray();

        /// <summary>The top (current) activity, or null.</summary>
        public static Activity Top => stack.Count == 0 ? null : stack[stack.Count - 1];

        /// <summary>The activity last resumed and not paused since, or null.</summary>
        public static Activity Resumed => stack.LastOrDefault(a => a.State == ActivityState.Resumed);

        /// <summary>Called whenever an activity has been resumed (Xamarin.Essentials tracks it).</summary>
        public static event Action<Activity> ActivityResumed;

        /// <summary>Intents that no app activity handles (web links, store, chooser, other apps), in order.</summary>
        public static readonly List<Intent> ExternalIntents = new List<Intent>();

        /// <summary>Raised for each external intent (the host's browser stand-in may act on it).</summary>
        public static event Action<Intent> ExternalActivityStarted;

        private static Type ResolveActivity(Intent intent)
        {
            var comp = intent.Component;
            if (comp != null)
            {
                if (comp.Type != null)
                {
                    return comp.Type;
                }
                return AppTypes().FirstOrDefault(t => t.FullName == comp.ClassName && typeof(Activity).IsAssignableFrom(t));
            }
            if (intent.Package != null && intent.Package != PackageManager.Manifest.PackageName)
            {
                return null;
            }
            foreach (var t in AppTypes())
            {
                if (!typeof(Activity).IsAssignableFrom(t) || t.IsAbstract)
                {
                    continue;
                }
                foreach (IntentFilterAttribute f in t.GetCustomAttributes(typeof(IntentFilterAttribute), false))
                {
                    if (Matches(f, intent))
                    {
                        return t;
                    }
                }
            }
            if (intent.Package == PackageManager.Manifest.PackageName && intent.Action == Intent.ActionMain)
            {
                return FindMainLauncher();
            }
            return null;
        }

        private static bool Matches(IntentFilterAttribute f, Intent intent)
        {
            // An intent without an action fails the test here, while Android lets it pass the
            // action test when the filter lists at least one action. Categories are not checked at
            // all. Android requires every category of the intent to be in the filter, and adds
            // DEFAULT for an implicit start, so a filter without DEFAULT can match here yet not on
            // a device.
            if (intent.Action == null || f.Actions == null || !f.Actions.Contains(intent.Action))
            {
                return false;
            }
            var schemes = Join(f.DataScheme, f.DataSchemes);
            var hosts = Join(f.DataHost, f.DataHosts);
            var mimes = Join(f.DataMimeType, f.DataMimeTypes);
            var uri = intent.DataString;
            if (uri != null)
            {
                if (schemes.Count == 0)
                {
                    return false;
                }
                int colon = uri.IndexOf(':');
                string scheme = colon > 0 ? uri.Substring(0, colon) : "";
                if (!schemes.Any(s => string.Equals(s, scheme, StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }
                if (hosts.Count > 0)
                {
                    System.Uri parsed;
                    string host = System.Uri.TryCreate(uri, UriKind.Absolute, out parsed) ? parsed.Host : "";
                    // A host starting with "*" matches any host ending with the rest (as "*.example.com").
                    if (!hosts.Any(h => h == "*" || string.Equals(h, host, StringComparison.OrdinalIgnoreCase)
                        || h.StartsWith("*", StringComparison.Ordinal) && host.EndsWith(h.Substring(1), StringComparison.OrdinalIgnoreCase)))
                    {
                        return false;
                    }
                    var patterns = Join(f.DataPathPattern, f.DataPathPatterns);
                    var prefixes = Join(f.DataPathPrefix, f.DataPathPrefixes);
                    var paths = Join(f.DataPath, f.DataPaths);
                    if (patterns.Count + prefixes.Count + paths.Count > 0 && parsed != null)
                    {
                        string path = parsed.AbsolutePath;
                        bool ok = paths.Contains(path) || prefixes.Any(p => path.StartsWith(p, StringComparison.Ordinal))
                            || patterns.Any(p => PathPatternMatches(p, path));
                        if (!ok)
                        {
                            return false;
                        }
                    }
                }
            }
            else if (schemes.Count > 0 && mimes.Count == 0)
            {
                return false;
            }
            if (intent.Type != null)
            {
                if (mimes.Count == 0 || !mimes.Any(m => MimeMatches(m, intent.Type)))
                {
                    return false;
                }
            }
            else if (mimes.Count > 0)
            {
                return false;
            }
            return true;
        }

        private static List<string> Join(string one, string[] many)
        {
            var list = new List<string>();
            if (one != null)
            {
                list.Add(one);
            }
            if (many != null)
            {
                list.AddRange(many);
            }
            return list;
        }

        private static bool MimeMatches(string pattern, string type)
        {
            if (pattern == "*/*" || pattern == type)
            {
                return true;
            }
            if (pattern.EndsWith("/*", StringComparison.Ordinal))
            {
                return type.StartsWith(pattern.Substring(0, pattern.Length - 1), StringComparison.OrdinalIgnoreCase);
            }
            return string.Equals(pattern, type, StringComparison.OrdinalIgnoreCase);
        }

        // Android's simple glob: '.' any char, '*' repeats the previous char, ".*" anything, '\' escapes.
        private static bool PathPatternMatches(string pattern, string path)
        {
            var regex = new System.Text.StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (c == '\\' && i + 1 < pattern.Length)
                {
                    regex.Append(System.Text.RegularExpressions.Regex.Escape(pattern[++i].ToString()));
                }
                else if (c == '.')
                {
                    regex.Append('.');
                }
                else if (c == '*')
                {
                    regex.Append('*');
                }
                else
                {
                    regex.Append(System.Text.RegularExpressions.Regex.Escape(c.ToString()));
                }
            }
            regex.Append('$');
            return System.Text.RegularExpressions.Regex.IsMatch(path, regex.ToString());
        }

        /// <summary>Context.StartActivity / Activity.StartActivityForResult: resolves the intent to an app activity and
        /// runs Android's lifecycle order; intents no app activity handles go to ExternalIntents.</summary>
        internal static void StartActivity(Context caller, Intent intent, int requestCode, Bundle options)
        {
            if (intent == null)
            {
                throw new ArgumentNullException(nameof(intent));
            }
            var type = ResolveActivity(intent);
            if (type == null)
            {
                StartExternal(intent);
                return;
            }
            var callerActivity = caller as Activity;
            // This stub starts the activity from a non-activity caller whatever the flags. Android
            // rejects a start from a context that is not an activity unless the intent carries
            // NEW_TASK, which Launch and DeliverIntent add themselves.
            if (callerActivity == null)
            {
                background = false;
            }
            var attr = type.GetCustomAttribute<ActivityAttribute>();
            var mode = attr?.LaunchMode ?? LaunchMode.Multiple;
            var flags = intent.Flags;
            var intentCopy = new Intent(intent);

            if ((flags & ActivityFlags.ClearTask) != 0 && (flags & ActivityFlags.NewTask) != 0)
            {
                foreach (var a in stack.ToArray())
                {
                    MarkFinishing(a, false);
                }
            }
            else
            {
                Activity existing = null;
                bool clearTop = (flags & ActivityFlags.ClearTop) != 0 || mode == LaunchMode.SingleTask || mode == LaunchMode.SingleInstance;
                bool singleTop = (flags & ActivityFlags.SingleTop) != 0 || mode != LaunchMode.Multiple;
                if (clearTop)
                {
                    existing = stack.LastOrDefault(a => a.GetType() == type && !a.IsFinishing);
                }
                else if (singleTop && Top != null && Top.GetType() == type && !Top.IsFinishing)
                {
                    existing = Top;
                }
                if (existing != null)
                {
                    int index = stack.IndexOf(existing);
                    // Android finishes the cleared ones as Canceled without data, whatever result they had set.
                    foreach (var above in stack.Skip(index + 1).ToArray())
                    {
                        MarkFinishing(above, true, true);
                    }
                    if (singleTop || mode != LaunchMode.Multiple)
                    {
                        if (existing.State == ActivityState.Resumed)
                        {
                            existing.PerformPause();
                        }
                        existing.PendingNewIntents.Add(intentCopy);
                        if (requestCode >= 0 && callerActivity != null)
                        {
                            // A result cannot be delivered to a caller that is cleared; Android answers Canceled at once.
                            callerActivity.PendingResults.Add(() => callerActivity.PerformActivityResult(requestCode, Result.Canceled, null));
                        }
                        Settle();
                        return;
                    }
                    MarkFinishing(existing, true, true);
                }
            }

            var activity = (Activity)Activator.CreateInstance(type);
            activity.AttachBase(Application);
            activity.Intent = intentCopy;
            activity.LaunchFlags = flags;
            if ((flags & ActivityFlags.ForwardResult) != 0 && callerActivity != null)
            {
                activity.ResultTo = callerActivity.ResultTo;
                activity.RequestCode = callerActivity.RequestCode;
                callerActivity.ResultTo = null;
            }
            else if (requestCode >= 0 && callerActivity != null)
            {
                activity.ResultTo = callerActivity;
                activity.RequestCode = requestCode;
            }
            if (attr != null && attr.ScreenOrientation != ScreenOrientation.Unspecified)
            {
                activity.RequestedOrientation = attr.ScreenOrientation;
            }
            stack.Add(activity);
            Settle();
        }

        private static void StartExternal(Intent intent)
        {
            ExternalIntents.Add(intent);
            string data = intent.DataString;
            // A market: link always throws here, as on a device with no store app installed. A
            // device that has one opens the store instead.
            if (data != null && data.StartsWith("market:", StringComparison.OrdinalIgnoreCase))
            {
                throw new ActivityNotFoundException("No Activity found to handle " + intent);
            }
            if (intent.Package != null && intent.Package != PackageManager.Manifest.PackageName && !PackageManager.OtherInstalledPackages.Contains(intent.Package))
            {
                throw new ActivityNotFoundException("No Activity found to handle " + intent);
            }
            ExternalActivityStarted?.Invoke(intent);
        }

        /// <summary>Another app's activity (the browser stand-in) closes and hands an intent to the device in one step, so the
        /// activity below it gets the intent (OnNewIntent) before it resumes.</summary>
        internal static void FinishAndDeliver(Activity activity, Intent intent)
        {
            MarkFinishing(activity, false);
            DeliverIntent(intent);
            Settle();
        }

        /// <summary>Activity.Finish.</summary>
        internal static void Finish(Activity activity)
        {
            if (activity.IsFinishing || activity.State == ActivityState.Destroyed)
            {
                return;
            }
            MarkFinishing(activity, true);
            Settle();
        }

        private static void MarkFinishing(Activity activity, bool deliverResult, bool cleared = false)
        {
            if (activity.IsFinishing)
            {
                return;
            }
            activity.IsFinishing = true;
            stack.Remove(activity);
            finishing.Add(activity);
            var to = activity.ResultTo;
            if (deliverResult && to != null && to.State != ActivityState.Destroyed && !to.IsFinishing)
            {
                int code = activity.RequestCode;
                var result = cleared ? Result.Canceled : activity.ResultCode;
                var data = cleared ? null : activity.ResultData;
                to.PendingResults.Add(() => to.PerformActivityResult(code, result, data));
            }
        }

        internal static void FinishAffinity(Activity activity)
        {
            int index = stack.IndexOf(activity);
            foreach (var a in stack.Take(index + 1).ToArray())
            {
                MarkFinishing(a, false);
            }
            Settle();
        }

        internal static void FinishActivity(Activity caller, int requestCode)
        {
            foreach (var a in stack.Where(a => a.ResultTo == caller && a.RequestCode == requestCode).ToArray())
            {
                MarkFinishing(a, true);
            }
            Settle();
        }

        /// <summary>Brings the activities to the state Android would: the top one resumed, the others stopped,
        /// finishing ones destroyed. Re-entrant calls (an activity starting or finishing another from a lifecycle
        /// method) are folded into the running pass.</summary>
        private static void Settle()
        {
            if (settling)
            {
                dirty = true;
                return;
            }
            settling = true;
            try
            {
                do
                {
                    dirty = false;
                    SettleOnce();
                }
                while (dirty);
            }
            finally
            {
                settling = false;
            }
        }

        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Looper.UnhandledException?.Invoke(e);
            }
        }

        private static void SettleOnce()
        {
            var top = background ? null : stack.LastOrDefault();
            // 1. pause whatever is resumed and no longer on top
            foreach (var a in finishing.Concat(stack).ToArray())
            {
                if (a != top && a.State == ActivityState.Resumed)
                {
                    Guard(a.PerformPause);
                }
            }
            // 2. bring the top one up: create, deliver results and new intents, start, resume
            if (top != null && top.State != ActivityState.Resumed)
            {
                if (top.State == ActivityState.Initialized)
                {
                    Guard(() => top.PerformCreate(top.SavedState));
                    top.SavedState = null;
                    if (top.IsFinishing || top != stack.LastOrDefault())
                    {
                        if (!top.IsFinishing)
                        {
                            Guard(top.PerformStart);
                            Guard(top.PerformResume);
                            NotifyResumed(top);
                        }
                        dirty = true;
                        goto stopPhase;
                    }
                }
                while (top.PendingResults.Count > 0 && !top.IsFinishing)
                {
                    var r = top.PendingResults[0];
                    top.PendingResults.RemoveAt(0);
                    Guard(r);
                }
                while (top.PendingNewIntents.Count > 0 && !top.IsFinishing)
                {
                    var i = top.PendingNewIntents[0];
                    top.PendingNewIntents.RemoveAt(0);
                    Guard(() => top.PerformNewIntent(i));
                }
                if (top.IsFinishing || top != stack.LastOrDefault())
                {
                    dirty = true;
                    goto stopPhase;
                }
                if (top.State == ActivityState.Stopped)
                {
                    Guard(top.PerformRestart);
                }
                else if (top.State == ActivityState.Created)
                {
                    Guard(top.PerformStart);
                }
                if (!top.IsFinishing && top.State != ActivityState.Resumed)
                {
                    Guard(top.PerformResume);
                    NotifyResumed(top);
                }
                if (top.IsFinishing || top != stack.LastOrDefault())
                {
                    dirty = true;
                }
            }
        stopPhase:
            // 3. stop the ones that are no longer visible (saving their state), finishing NoHistory ones
            foreach (var a in stack.ToArray())
            {
                if (a == top || dirty && a == stack.LastOrDefault())
                {
                    continue;
                }
                if (a.State == ActivityState.Paused || a.State == ActivityState.Started)
                {
                    var saved = a;
                    // State is saved before OnStop here. That is the order Android used for apps
                    // targeting below API 28; from API 28 on, onSaveInstanceState runs after
                    // onStop.
                    Guard(() => saved.SavedState = saved.PerformSaveInstanceState());
                    Guard(saved.PerformStop);
                    if (((saved.LaunchFlags & ActivityFlags.NoHistory) != 0 || saved.Attribute?.NoHistory == true) && !background)
                    {
                        MarkFinishing(saved, true);
                        dirty = true;
                    }
                }
            }
            // 4. destroy the finishing ones
            foreach (var a in finishing.ToArray())
            {
                if (a.State == ActivityState.Resumed)
                {
                    Guard(a.PerformPause);
                }
                if (a.State == ActivityState.Paused || a.State == ActivityState.Started)
                {
                    Guard(a.PerformStop);
                }
                if (a.State != ActivityState.Destroyed)
                {
                    Guard(a.PerformDestroy);
                }
                finishing.Remove(a);
                foreach (var d in Dialogs.Where(d => d.OwnerActivity == a).ToArray())
                {
                    Dialogs.Remove(d);
                }
                Snackbars.RemoveAll(s => s.View.RootView == a.Window.DecorView);
            }
        }

        private static void NotifyResumed(Activity a)
        {
            ActivityResumed?.Invoke(a);
        }

        /// <summary>The back key: dismisses the front popup, else cancels the front dialog if it is cancelable, else calls the
        /// top activity's OnBackPressed.</summary>
        public static void Back()
        {
            if (Popups.LastOrDefault() is Android.Widget.PopupWindow popup)
            {
                popup.Dismiss();
                return;
            }
            var dialog = Dialogs.LastOrDefault();
            if (dialog != null)
            {
                if (dialog.Cancelable)
                {
                    dialog.Cancel();
                }
                return;
            }
            Top?.OnBackPressed();
        }

        /// <summary>Selects an item of the top activity's options menu (creating the menu if needed). False if the
        /// item is missing or disabled.</summary>
        public static bool SelectMenuItem(int id)
        {
            var top = Top;
            if (top == null)
            {
                return false;
            }
            if (top.OptionsMenu == null)
            {
                top.CreateOptionsMenu();
            }
            var item = top.OptionsMenu?.FindItem(id);
            if (item == null || !item.IsEnabled || !item.IsVisible)
            {
                return false;
            }
            top.OnOptionsItemSelected(item);
            return true;
        }

        /// <summary>The toolbar's home/up button (Android.Resource.Id.Home).</summary>
        public static void SelectHome()
        {
            Top?.OnOptionsItemSelected(new MenuItem(Android.Resource.Id.Home, 0, 0, "Home"));
        }

        /// <summary>The app leaves the screen (home key): the top activity pauses, saves its state and stops.</summary>
        public static void MoveToBackground()
        {
            if (!background)
            {
                var top = Top;
                if (top != null)
                {
                    Guard(() => top.OnUserLeaveHintInternal());
                }
                background = true;
                Settle();
                if (top != null && top.State == ActivityState.Paused)
                {
                    // The same order as in the stop phase of SettleOnce: saved before OnStop,
                    // where API 28 and later save after onStop.
                    Guard(() => top.SavedState = top.PerformSaveInstanceState());
                    Guard(top.PerformStop);
                }
            }
        }

        /// <summary>The app comes back to the screen: the top activity restarts and resumes.</summary>
        public static void BringToForeground()
        {
            if (background)
            {
                background = false;
                Settle();
            }
        }

        /// <summary>Turns the device: activities declaring orientation in ConfigurationChanges get
        /// OnConfigurationChanged, the others are recreated (state saved and restored).</summary>
        public static void ChangeOrientation(Orientation orientation)
        {
            var config = Resources.Instance.Configuration;
            if (config.Orientation == orientation)
            {
                return;
            }
            config.Orientation = orientation;
            var metrics = Resources.Instance.DisplayMetrics;
            int w = metrics.WidthPixels, h = metrics.HeightPixels;
            if ((orientation == Orientation.Landscape) != (w > h))
            {
                metrics.WidthPixels = h;
                metrics.HeightPixels = w;
            }
            foreach (var a in stack.ToArray())
            {
                var changes = a.Attribute?.ConfigurationChanges ?? 0;
                if ((changes & ConfigChanges.Orientation) != 0)
                {
                    Guard(() => a.PerformConfigurationChanged(new Configuration(config)));
                }
                else if (a == Top)
                {
                    Recreate(a);
                }
                else
                {
                    a.IsChangingConfigurations = true;
                }
            }
        }

        /// <summary>Destroys the activity and creates a new instance in its place with its saved state.</summary>
        internal static void Recreate(Activity old)
        {
            int index = stack.IndexOf(old);
            if (index < 0)
            {
                return;
            }
            old.IsChangingConfigurations = true;
            if (old.State == ActivityState.Resumed)
            {
                Guard(old.PerformPause);
            }
            Bundle saved = null;
            // State is taken after the pause and before the stop. From API 28, Android saves it
            // after onStop.
            Guard(() => saved = old.PerformSaveInstanceState());
            if (old.State == ActivityState.Paused || old.State == ActivityState.Started)
            {
                Guard(old.PerformStop);
            }
            Guard(old.PerformDestroy);
            var fresh = (Activity)Activator.CreateInstance(old.GetType());
            fresh.AttachBase(Application);
            fresh.Intent = old.Intent;
            fresh.ResultTo = old.ResultTo;
            fresh.RequestCode = old.RequestCode;
            fresh.LaunchFlags = old.LaunchFlags;
            fresh.SavedState = saved;
            foreach (var a in stack)
            {
                if (a.ResultTo == old)
                {
                    a.ResultTo = fresh;
                }
            }
            stack[index] = fresh;
            Settle();
        }

        #endregion

        #region dialogs, snackbars, toasts, popups

        /// <summary>Dialogs now showing, front last.</summary>
        public static readonly List<Dialog> Dialogs = new List<Dialog>();

        /// <summary>Snackbars now shown, newest last.</summary>
        public static readonly List<Google.Android.Material.Snackbar.Snackbar> Snackbars = new List<Google.Android.Material.Snackbar.Snackbar>();

        /// <summary>Toasts shown (a2's Toast adds itself on Show), newest last; the host clears what it has printed.</summary>
        public static readonly List<object> Toasts = new List<object>();

        /// <summary>Popup windows now showing (a2's PopupWindow adds itself on show and removes itself on dismiss).</summary>
        public static readonly List<object> Popups = new List<object>();

        /// <summary>Date/time pickers are dialogs too (in Dialogs); this presses a button of the front dialog, else the
        /// action of the newest snackbar, whose text matches (case-insensitive). False if none matches.</summary>
        public static bool PressButton(string text)
        {
            var dialog = Dialogs.LastOrDefault();
            if (dialog != null)
            {
                return dialog.PressButton(text);
            }
            for (int i = Snackbars.Count - 1; i >= 0; i--)
            {
                if (Snackbars[i].PressAction(text))
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region services and receivers

        private static readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();
        private static readonly List<(IServiceConnection Conn, Type Type, Intent Intent, bool Connected, bool AutoCreate)> bindings = new List<(IServiceConnection, Type, Intent, bool, bool)>();
        private static readonly Dictionary<Type, IBinder> binders = new Dictionary<Type, IBinder>();
        private static readonly HashSet<Type> unboundWantsRebind = new HashSet<Type>();
        private static readonly HashSet<Type> startedServices = new HashSet<Type>();
        private static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> receivers = new List<(BroadcastReceiver, IntentFilter, Context)>();
        private static int startId;

        /// <summary>Running services.</summary>
        public static IReadOnlyCollection<Service> Services => services.Values.ToArray();

        private static Type ResolveComponent(Intent intent, Type baseType)
        {
            var comp = intent.Component;
            if (comp == null)
            {
                return null;
            }
            if (comp.Type != null)
            {
                return comp.Type;
            }
            return AppTypes().FirstOrDefault(t => t.FullName == comp.ClassName && baseType.IsAssignableFrom(t));
        }

        private static Service EnsureService(Type type)
        {
            if (!services.TryGetValue(type, out var service))
            {
                service = (Service)Activator.CreateInstance(type);
                service.AttachBase(Application);
                services[type] = service;
                service.OnCreate();
            }
            return service;
        }

        // Bindings made before the service existed connect once it is created.
        private static void ConnectWaiting(Type type)
        {
            foreach (var b in bindings.Where(b => b.Type == type && !b.Connected).ToArray())
            {
                Connect(b.Conn, type, b.Intent);
            }
        }

        internal static ComponentName StartService(Context context, Intent intent, bool foreground)
        {
            var type = ResolveComponent(intent, typeof(Service));
            if (type == null)
            {
                throw new Java.Lang.IllegalArgumentException("Service Intent must be explicit: " + intent);
            }
            var copy = new Intent(intent);
            // The foreground argument is ignored. On Android, a service started with
            // startForegroundService must call startForeground soon after or the app fails. From
            // API 26, a plain start while the app is in the background throws
            // IllegalStateException. Neither rule is enforced here.
            Looper.MainLooper.Enqueue(() =>
            {
                var service = EnsureService(type);
                startedServices.Add(type);
                service.OnStartCommand(copy, 0, ++startId);
                ConnectWaiting(type);
            }, 0);
            return new ComponentName(context, type);
        }

        internal static bool StopService(Intent intent)
        {
            var type = ResolveComponent(intent, typeof(Service));
            if (type == null || !services.ContainsKey(type))
            {
                return false;
            }
            startedServices.Remove(type);
            Looper.MainLooper.Enqueue(() => DestroyIfUnused(type), 0);
            return true;
        }

        internal static void StopSelf(Service service)
        {
            var type = service.GetType();
            startedServices.Remove(type);
            Looper.MainLooper.Enqueue(() => DestroyIfUnused(type), 0);
        }

        // As on Android, only bindings made with Bind.AutoCreate keep a service that is not started.
        private static void DestroyIfUnused(Type type)
        {
            if (!services.TryGetValue(type, out var service) || startedServices.Contains(type) || bindings.Any(b => b.Type == type && b.AutoCreate))
            {
                return;
            }
            services.Remove(type);
            binders.Remove(type);
            unboundWantsRebind.Remove(type);
            service.StopForeground(true);
            service.OnDestroy();
        }

        internal static bool BindService(Context context, Intent intent, IServiceConnection conn, Bind flags)
        {
            var type = ResolveComponent(intent, typeof(Service));
            if (type == null)
            {
                throw new Java.Lang.IllegalArgumentException("Service Intent must be explicit: " + intent);
            }
            var copy = new Intent(intent);
            bindings.Add((conn, type, copy, false, (flags & Bind.AutoCreate) != 0));
            Looper.MainLooper.Enqueue(() =>
            {
                if (!bindings.Any(b => b.Conn == conn && b.Type == type && !b.Connected))
                {
                    return;
                }
                if (services.ContainsKey(type))
                {
                    Connect(conn, type, copy);
                }
                else if ((flags & Bind.AutoCreate) != 0)
                {
                    EnsureService(type);
                    ConnectWaiting(type);
                }
            }, 0);
            return true;
        }

        private static void Connect(IServiceConnection conn, Type type, Intent intent)
        {
            int index = bindings.FindIndex(b => b.Conn == conn && b.Type == type && !b.Connected);
            if (index < 0)
            {
                return;
            }
            bindings[index] = (conn, type, intent, true, bindings[index].AutoCreate);
            var service = services[type];
            if (!binders.TryGetValue(type, out var binder))
            {
                if (unboundWantsRebind.Remove(type))
                {
                    service.OnRebind(intent);
                    binder = service.LastBinder;
                }
                else
                {
                    binder = service.OnBind(intent);
                    service.LastBinder = binder;
                }
                binders[type] = binder;
            }
            if (binder != null)
            {
                conn.OnServiceConnected(new ComponentName(Application, type), binder);
            }
        }

        internal static void UnbindService(IServiceConnection conn)
        {
            var mine = bindings.Where(b => b.Conn == conn).ToList();
            if (mine.Count == 0)
            {
                throw new Java.Lang.IllegalArgumentException("Service not registered: " + conn);
            }
            bindings.RemoveAll(b => b.Conn == conn);
            foreach (var b in mine)
            {
                if (!bindings.Any(x => x.Type == b.Type && x.Connected) && services.TryGetValue(b.Type, out var service) && binders.ContainsKey(b.Type))
                {
                    binders.Remove(b.Type);
                    var type = b.Type;
                    var intent = b.Intent;
                    Looper.MainLooper.Enqueue(() =>
                    {
                        if (service.OnUnbind(intent))
                        {
                            unboundWantsRebind.Add(type);
                        }
                        DestroyIfUnused(type);
                    }, 0);
                }
            }
        }

        internal static void RegisterReceiver(Context context, BroadcastReceiver receiver, IntentFilter filter)
        {
            receivers.Add((receiver, filter, context));
        }

        internal static void UnregisterReceiver(BroadcastReceiver receiver)
        {
            if (receivers.RemoveAll(r => r.Receiver == receiver) == 0)
            {
                throw new Java.Lang.IllegalArgumentException("Receiver not registered: " + receiver);
            }
        }

        /// <summary>Registered receivers (host may inspect).</summary>
        public static IReadOnlyList<BroadcastReceiver> Receivers => receivers.Select(r => r.Receiver).ToArray();

        /// <summary>Context.SendBroadcast: to the named receiver class (a new instance, as a manifest receiver), else to
        /// every registered receiver whose filter has the action, and to manifest receivers with a matching filter.
        /// Delivered on the main looper.</summary>
        internal static void SendBroadcast(Context context, Intent intent)
        {
            var copy = new Intent(intent);
            Looper.MainLooper.Enqueue(() => DispatchBroadcast(copy), 0);
        }

        /// <summary>Host: runs a receiver declared in another process (Process = ":remote") in a new process of the app;
        /// unset (in that process), such receivers run here.</summary>
        public static Action<Type> StartReceiverProcess { get; set; }

        private static void DispatchBroadcast(Intent intent)
        {
            var type = ResolveComponent(intent, typeof(BroadcastReceiver));
            if (type != null && type.GetCustomAttribute<BroadcastReceiverAttribute>()?.Process != null && StartReceiverProcess != null)
            {
                StartReceiverProcess(type);
                return;
            }
            if (type != null)
            {
                ((BroadcastReceiver)Activator.CreateInstance(type)).OnReceive(Application, intent);
                return;
            }
            if (intent.Component != null)
            {
                return;
            }
            // Registered receivers are matched on the action alone, and so are the manifest
            // receivers below. Android's IntentFilter also tests the intent's data, type and
            // categories.
            foreach (var r in receivers.Where(r => r.Filter.HasAction(intent.Action)).ToArray())
            {
                if (receivers.Any(x => x.Receiver == r.Receiver))
                {
                    Guard(() => r.Receiver.OnReceive(r.Context, intent));
                }
            }
            // Manifest receivers with a matching action get every implicit broadcast here. From
            // API 26, Android delivers most implicit broadcasts only to receivers registered at
            // run time, not to those declared in the manifest.
            foreach (var t in AppTypes())
            {
                if (!typeof(BroadcastReceiver).IsAssignableFrom(t) || t.IsAbstract)
                {
                    continue;
                }
                foreach (IntentFilterAttribute f in t.GetCustomAttributes(typeof(IntentFilterAttribute), false))
                {
                    if (f.Actions != null && f.Actions.Contains(intent.Action))
                    {
                        var receiver = (BroadcastReceiver)Activator.CreateInstance(t);
                        Guard(() => receiver.OnReceive(Application, intent));
                        break;
                    }
                }
            }
        }

        #endregion

        #region system services

        private static readonly Dictionary<string, Func<Context, Java.Lang.Object>> systemServices = new Dictionary<string, Func<Context, Java.Lang.Object>>();
        private static readonly Dictionary<string, Java.Lang.Object> serviceInstances = new Dictionary<string, Java.Lang.Object>();

        /// <summary>Registers what Context.GetSystemService(name) answers (a2/host: camera, connectivity, account, ...).</summary>
        public static void RegisterSystemService(string name, Func<Context, Java.Lang.Object> factory)
        {
            systemServices[name] = factory;
            serviceInstances.Remove(name);
        }

        internal static Java.Lang.Object GetSystemService(Context context, string name)
        {
            switch (name)
            {
                case Context.LayoutInflaterService:
                    return LayoutInflater.From(context);
                case Context.InputMethodService:
                    return Android.Views.InputMethods.InputMethodManager.Instance;
                case Context.NotificationService:
                    return NotificationManager.Instance;
                case Context.AlarmService:
                    return AlarmManager.Instance;
                case Context.WindowService:
                    return (Java.Lang.Object)((context as Activity)?.WindowManager ?? new WindowManagerImpl());
                case Context.ClipboardService:
                    return clipboard;
            }
            // A name not handled above and never registered gives null. Android answers its
            // standard names, such as connectivity, camera or account, with a manager object.
            if (systemServices.TryGetValue(name, out var factory))
            {
                if (!serviceInstances.TryGetValue(name, out var instance))
                {
                    instance = factory(context);
                    serviceInstances[name] = instance;
                }
                return instance;
            }
            return null;
        }

        private static readonly ClipboardManager clipboard = new ClipboardManager();

        #endregion

        #region notifications and alarms

        /// <summary>Notifications now posted (NotificationManager.Notify / Service.StartForeground), in posting order.</summary>
        public static readonly List<PostedNotification> Notifications = new List<PostedNotification>();

        /// <summary>Alarms set (AlarmManager), in order.</summary>
        public static readonly List<AlarmManager.Alarm> Alarms = new List<AlarmManager.Alarm>();

        /// <summary>The user taps a notification: its content intent is sent; auto-cancel ones are removed.</summary>
        public static bool TapNotification(int id)
        {
            var n = Notifications.LastOrDefault(x => x.Id == id);
            if (n == null)
            {
                return false;
            }
            if (n.Notification.AutoCancel)
            {
                Notifications.Remove(n);
            }
            n.Notification.ContentIntent?.Send();
            return true;
        }

        /// <summary>The user presses an action button of a notification.</summary>
        public static bool PressNotificationAction(int id, int index)
        {
            var n = Notifications.LastOrDefault(x => x.Id == id);
            if (n == null || index < 0 || index >= n.Notification.Actions.Count)
            {
                return false;
            }
            n.Notification.Actions[index].Intent?.Send();
            return true;
        }

        /// <summary>Sends the pending intent of every alarm (all, or only those due on the device clock); one-time
        /// alarms are removed, repeating ones move to their next time. Returns how many fired.</summary>
        public static int FireAlarms(bool onlyDue = false)
        {
            int fired = 0;
            foreach (var alarm in Alarms.ToArray())
            {
                long now = alarm.Type == AlarmType.ElapsedRealtime || alarm.Type == AlarmType.ElapsedRealtimeWakeup
                    ? SystemClock.ElapsedRealtime()
                    : Java.Lang.JavaSystem.CurrentTimeMillis();
                if (onlyDue && alarm.TriggerAtMillis > now)
                {
                    continue;
                }
                if (alarm.IntervalMillis > 0)
                {
                    alarm.TriggerAtMillis += alarm.IntervalMillis;
                }
                else
                {
                    Alarms.Remove(alarm);
                }
                alarm.Operation.Send();
                fired++;
            }
            return fired;
        }

        #endregion

        #region uris

        private static readonly Dictionary<string, string> uriPaths = new Dictionary<string, string>();

        internal static void MapUri(string uri, string path)
        {
            uriPaths[uri] = path;
        }

        /// <summary>The local file of a file:// URI, a URI handed out by FileProvider, or a plain path.</summary>
        public static string PathOfUri(string uri)
        {
            if (uri == null)
            {
                return null;
            }
            if (uriPaths.TryGetValue(uri, out var path))
            {
                return path;
            }
            if (uri.StartsWith("file://", StringComparison.Ordinal))
            {
                return System.Uri.UnescapeDataString(uri.Substring("file://".Length));
            }
            return uri;
        }

        #endregion
    }

    /// <summary>A notification posted with its id and tag.</summary>
    public sealed class PostedNotification
    {
        public int Id { get; internal set; }

        public string Tag { get; internal set; }

        public Notification Notification { get; internal set; }

        public override string ToString() => "#" + Id + " " + Notification;
    }
}
