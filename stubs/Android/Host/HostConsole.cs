// Part of the Android platform stand-in (not of the platform's API): what a person holding the device sees
// and does, for the console host (host/Program.cs). HostConsole.Start boots the app on a device folder (in the process
// started for a receiver declared in another process: the Application and that receiver);
// Execute runs one command line (see Help) and Screen() describes the screen: the top activity's title, its
// options menu, its visible views as an indented tree (id name, type, text, state, list items with index),
// then dialogs, popups, snackbars, toasts, notifications, the launcher badge, URLs handed to the browser and
// the network state. All of it runs on the calling thread, which becomes the device's main thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Hardware.Camera2;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using AndroidX.SwipeRefreshLayout.Widget;
using AndroidX.ViewPager.Widget;

namespace Android.StandIn
{
    public static class HostConsole
    {
        public const string Help =
            "commands: screen | tap ID [N] | longtap ID [N] | type ID TEXT | menu ID | button TEXT | swipe ID N | back | home |\n" +
            "          open URL | share FILE... | camera IMAGE | notification N [ID] | launch | alarm | wait | offline | online | restart | quit\n" +
            "ID: a view id name (as in Resource.Id) or number; OUTER/INNER: a view inside another; ID#K: the K-th (from 0) of the\n" +
            "    shown views with that id; N: item index of a list;\n" +
            "    type into a container types into its first edit field, or sets its date (yyyy-MM-dd) or time (HH:mm) picker;\n" +
            "    menu home = the toolbar's up button";

        /// <summary>Longer texts are cut in the screen's description.</summary>
        public const int MaxTextLength = 160;

        /// <summary>
        /// Counts the ExternalIntents already printed, so each handed-off URL, share chooser or
        /// other-app intent appears in one screen description only; Screen pulls it back if the
        /// list gets shorter.
        /// </summary>
        private static int externalShown;

        /// <summary>The app's assembly (holds the Resource class and the activities).</summary>
        public static Assembly AppAssembly { get; private set; }

        /// <summary>Boots the device: device folder, system services, the app's Application, the launcher activity.</summary>
        public static void Start(Assembly appAssembly, string deviceFolder)
        {
            AppAssembly = appAssembly;
            AppResources.AppAssembly = appAssembly;
            // ANDROID_LOG=1 in the environment writes the app's Log lines to standard error.
            Android.Util.Log.Enabled = System.Environment.GetEnvironmentVariable("ANDROID_LOG") == "1";
            if (deviceFolder != null)
            {
                ActivityManagerStandIn.DeviceFolder = deviceFolder;
            }
            ActivityManagerStandIn.RegisterSystemService(Context.CameraService, c => CameraManager.Instance);
            // An exception that the app's own code lets through in a lifecycle method or in queued work ends its process too.
            var reportOther = Looper.UnhandledException;
            // The hook chains to the handler that was installed before, so exceptions that are not
            // the app's still reach it after a crash report.
            Looper.UnhandledException = e =>
            {
                if (FromApp(e))
                {
                    Crash(e, Console.Out);
                }
                reportOther(e);
            };
            // The device's network switch stays as it was left when the app's process ends (flight mode).
            if (File.Exists(OfflineMarker))
            {
                Android.Net.NetworkState.Online = false;
            }
            Browser.Install();
            // Set only in a child started by StartReceiverProcess; there the program runs the
            // broadcast and returns without launching any activity.
            string receiver = System.Environment.GetEnvironmentVariable(ReceiverProcess);
            if (receiver != null)
            {
                RunReceiver(AppAssembly.GetType(receiver));
                return;
            }
            ActivityManagerStandIn.StartReceiverProcess = StartReceiverProcess;
            Launch();
        }

        /// <summary>The file in the device folder that says the device's network is off.</summary>
        private static string OfflineMarker => Path.Combine(ActivityManagerStandIn.DeviceFolder, "network-offline");

        /// <summary>Set in the environment of a start of the program that is the process of a receiver declared in another
        /// process of the app: the receiver's class.</summary>
        private const string ReceiverProcess = "ANDROID_RECEIVER_PROCESS";

        /// <summary>The notifications that the receiver's process left (their screen lines): the device's notification shade shows them.</summary>
        private static string OtherProcessNotifications => Path.Combine(ActivityManagerStandIn.DeviceFolder, "notifications-of-receiver-process");

        /// <summary>A new start of the program on the same device folder runs the receiver; its screen goes to standard error.</summary>
        private static void StartReceiverProcess(Type receiver)
        {
            var start = new System.Diagnostics.ProcessStartInfo(System.Environment.ProcessPath) { RedirectStandardInput = true, RedirectStandardOutput = true };
            // Under "dotnet app.dll ...", the first argument is the app's dll, which the child
            // needs and so is kept; under the app's own executable it is the executable itself,
            // already given as ProcessPath, and is skipped.
            foreach (var arg in System.Environment.GetCommandLineArgs().Skip(Path.GetFileNameWithoutExtension(System.Environment.ProcessPath) == "dotnet" ? 0 : 1))
            {
                start.ArgumentList.Add(arg);
            }
            start.Environment[ReceiverProcess] = receiver.FullName;
            using var process = System.Diagnostics.Process.Start(start);
            // Closing input right away means the receiver's process never waits for commands; its
            // whole screen output is read to the end before waiting for it to exit, so a full pipe
            // cannot stall it.
            process.StandardInput.Close();
            Console.Error.Write(process.StandardOutput.ReadToEnd());
            process.WaitForExit();
        }

        /// <summary>The receiver's process: the app's Application, then the broadcast to the receiver, no activity.</summary>
        private static void RunReceiver(Type receiver)
        {
            ActivityManagerStandIn.StartApplication();
            Idle();
            ActivityManagerStandIn.Application.SendBroadcast(new Intent(ActivityManagerStandIn.Application, receiver));
            // Gives the receiver's background work up to 30 seconds and treats it as done after a
            // second with nothing due, longer than the default 200 milliseconds.
            Idle(30000, 1000);
            File.WriteAllLines(OtherProcessNotifications, ActivityManagerStandIn.Notifications.Select(n => "notification #" + n.Id + ": " + Notification(n.Notification)));
        }

        private static void Launch()
        {
            ActivityManagerStandIn.StartApplication();
            Idle();
            ActivityManagerStandIn.Launch();
            Idle();
        }

        /// <summary>
        /// Pumps the main thread until nothing has been due for quietMillis (background work may post to it);
        /// delays of up to a second (animations, debounces) are fast-forwarded.
        /// </summary>
        public static void Idle(int maxMillis = 10000, int quietMillis = 200)
        {
            Looper.MainLooper.RunUntilIdle(maxMillis, quietMillis, 1000);
            if (Compose())
            {
                Looper.MainLooper.RunUntilIdle(maxMillis, quietMillis, 1000);
            }
        }

        /// <summary>
        /// The display draws the shown windows: a TextureView on the screen that has no surface yet gets one and
        /// its listener is told (OnSurfaceTextureAvailable), as the first draw of a hardware window does.
        /// True if any did.
        /// </summary>
        private static bool Compose()
        {
            var textures = new List<TextureView>();
            foreach (var root in Roots(true))
            {
                CollectTextures(root, textures);
            }
            bool any = false;
            foreach (var texture in textures)
            {
                if (texture.SurfaceTexture == null && texture.IsShown)
                {
                    var metrics = Resources.Instance.DisplayMetrics;
                    int width = texture.Width > 0 ? texture.Width : metrics.WidthPixels;
                    int height = texture.Height > 0 ? texture.Height : metrics.WidthPixels;
                    var surface = new Android.Graphics.SurfaceTexture(0);
                    texture.SurfaceTexture = surface;
                    texture.SurfaceTextureListener?.OnSurfaceTextureAvailable(surface, width, height);
                    any = true;
                }
            }
            return any;
        }

        private static void CollectTextures(View view, List<TextureView> list)
        {
            if (view == null || view.Visibility != ViewStates.Visible)
            {
                return;
            }
            if (view is TextureView texture)
            {
                list.Add(texture);
            }
            if (view is ViewGroup group)
            {
                for (int i = 0; i < group.ChildCount; i++)
                {
                    CollectTextures(group.GetChildAt(i), list);
                }
            }
        }

        /// <summary>Runs one command; returns false for quit. Output (the screen, or an error) goes to output.</summary>
        public static bool Execute(string line, TextWriter output)
        {
            line = line?.Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith("#"))
            {
                return true;
            }
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string command = words[0].ToLowerInvariant();
            string rest = line.Substring(words[0].Length).Trim();
            try
            {
                // Work posted while the host waited for input runs first, as it would have on a device.
                Looper.MainLooper.RunUntilIdle(2000, 0, 0);
                switch (command)
                {
                    case "quit":
                    case "exit":
                        ActivityManagerStandIn.Shutdown();
                        return false;
                    case "screen":
                        break;
                    case "wait":
                        Idle(30000, 1000);
                        break;
                    case "tap":
                        Tap(words, false);
                        break;
                    case "longtap":
                        Tap(words, true);
                        break;
                    case "type":
                        TypeText(words, rest);
                        break;
                    case "menu":
                        Menu(Arg(words, 1));
                        break;
                    case "button":
                        Button(rest);
                        break;
                    case "swipe":
                        Swipe(words);
                        break;
                    case "back":
                        ActivityManagerStandIn.Back();
                        break;
                    case "home":
                        ActivityManagerStandIn.MoveToBackground();
                        break;
                    case "open":
                        ActivityManagerStandIn.DeliverIntent(new Intent(Intent.ActionView, Android.Net.Uri.Parse(Arg(words, 1))));
                        break;
                    case "share":
                        Share(words.Skip(1).ToArray());
                        break;
                    case "camera":
                        CameraFrames.SetPicture(Path.GetFullPath(Arg(words, 1)));
                        break;
                    case "notification":
                        TapNotification(words);
                        break;
                    case "launch":
                        ActivityManagerStandIn.Launch();
                        break;
                    case "alarm":
                        ActivityManagerStandIn.FireAlarms();
                        break;
                    case "offline":
                        Android.Net.NetworkState.Online = false;
                        File.WriteAllText(OfflineMarker, "");
                        break;
                    case "online":
                        Android.Net.NetworkState.Online = true;
                        File.Delete(OfflineMarker);
                        break;
                    case "restart":
                        ActivityManagerStandIn.Shutdown();
                        Launch();
                        break;
                    case "help":
                        output.WriteLine(Help);
                        return true;
                    default:
                        output.WriteLine("unknown command: " + command);
                        output.WriteLine(Help);
                        return true;
                }
                Idle();
            }
            catch (Exception e)
            {
                // Exceptions raised through reflection arrive wrapped; the inner one is what the
                // app threw and what the crash check and the error line use.
                var error = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                if (FromApp(error))
                {
                    Crash(error, output);
                }
                output.WriteLine("error: " + error.Message);
                Idle();
            }
            output.Write(Screen());
            return true;
        }

        private static bool FromApp(Exception error) =>
            new System.Diagnostics.StackTrace(error).GetFrames().Any(f => f.GetMethod()?.DeclaringType?.Assembly == AppAssembly);

        /// <summary>
        /// An exception that comes out of the app's own code ends the app's process, as on a device: reported as a crash,
        /// then left unhandled (the process's crash handlers see it) on a thread of its own, so no code on the way out catches it.
        /// </summary>
        private static void Crash(Exception error, TextWriter output)
        {
            output.WriteLine("crash: " + error.GetType().FullName + ": " + error.Message);
            output.Flush();
            var thread = new System.Threading.Thread(() => System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw());
            thread.Start();
            thread.Join();
        }

        private static string Arg(string[] words, int index)
        {
            if (words.Length <= index)
            {
                throw new ArgumentException("missing argument; " + Help);
            }
            return words[index];
        }

        #region finding views

        /// <summary>The id of a view id name (app's Resource.Id, or android's: "content", "home", ...) or number.</summary>
        public static int IdOf(string name)
        {
            if (int.TryParse(name, out int number))
            {
                return number;
            }
            if (name.StartsWith("android:", StringComparison.Ordinal))
            {
                name = name.Substring("android:".Length);
            }
            int id = AppResources.IdOf("id", name);
            if (id != 0)
            {
                return id;
            }
            foreach (var f in typeof(Android.Resource.Id).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return Convert.ToInt32(f.GetValue(null));
                }
            }
            throw new ArgumentException("no view id named " + name);
        }

        /// <summary>The name of a view id, or null.</summary>
        public static string NameOfId(int id)
        {
            if (id == View.NoId || id == 0)
            {
                return null;
            }
            string name = AppResources.NameOf("id", id);
            if (name != null)
            {
                return name;
            }
            foreach (var f in typeof(Android.Resource.Id).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (f.FieldType == typeof(int) && (int)f.GetValue(null) == id)
                {
                    return "android:" + f.Name;
                }
            }
            return id.ToString();
        }

        /// <summary>The roots the user can touch, frontmost first: popups, then the front dialog alone while one is shown
        /// (a dialog is modal), else snackbars and the top activity. With all, every shown window, as the display draws them.</summary>
        private static IEnumerable<View> Roots(bool all = false)
        {
            foreach (var p in ActivityManagerStandIn.Popups.OfType<PopupWindow>().Reverse())
            {
                if (p.ContentView != null)
                {
                    yield return p.ContentView;
                }
            }
            foreach (var d in ActivityManagerStandIn.Dialogs.ToArray().Reverse())
            {
                yield return d.Window.DecorView;
                if (!all)
                {
                    yield break;
                }
            }
            foreach (var s in ActivityManagerStandIn.Snackbars.ToArray().Reverse())
            {
                yield return s.View;
            }
            var top = ActivityManagerStandIn.Top;
            if (top != null)
            {
                yield return top.Window.DecorView;
            }
        }

        /// <summary>The shown view with this id (frontmost window first); "a/b" is the view b inside the view a.</summary>
        private static View Find(string idName)
        {
            int slash = idName.LastIndexOf('/');
            if (slash > 0)
            {
                var outer = Find(idName.Substring(0, slash));
                return FindIn(outer, IdOf(idName.Substring(slash + 1)), true)
                    ?? throw new InvalidOperationException("no view " + idName + " on the screen");
            }
            int hash = idName.LastIndexOf('#');
            if (hash > 0 && int.TryParse(idName.Substring(hash + 1), out int index))
            {
                var all = new List<View>();
                foreach (var root in Roots())
                {
                    FindAll(root, IdOf(idName.Substring(0, hash)), all);
                }
                if (index < 0 || index >= all.Count)
                {
                    throw new InvalidOperationException("there are " + all.Count + " views " + idName.Substring(0, hash) + " on the screen");
                }
                return all[index];
            }
            int id = IdOf(idName);
            View hidden = null;
            foreach (var root in Roots())
            {
                var found = FindIn(root, id, true) ;
                if (found != null)
                {
                    return found;
                }
                hidden ??= FindIn(root, id, false);
            }
            if (hidden != null)
            {
                throw new InvalidOperationException(idName + " is not shown");
            }
            if (Roots(true).Any(root => FindIn(root, id, true) != null))
            {
                throw new InvalidOperationException(idName + " is beneath the open dialog");
            }
            throw new InvalidOperationException("no view " + idName + " on the screen");
        }

        /// <summary>Every shown view with this id, in the order of the screen's description.</summary>
        private static void FindAll(View view, int id, List<View> found)
        {
            if (!Shown(view))
            {
                return;
            }
            if (view.Id == id)
            {
                found.Add(view);
            }
            switch (view)
            {
                case RecyclerView recycler:
                    foreach (var holder in recycler.ViewHolders)
                    {
                        FindAll(holder.ItemView, id, found);
                    }
                    break;
                case ViewPager pager:
                    FindAll(pager.CurrentPageView, id, found);
                    break;
                case ViewGroup group:
                    for (int i = 0; i < group.ChildCount; i++)
                    {
                        FindAll(group.GetChildAt(i), id, found);
                    }
                    break;
            }
        }

        private static View FindIn(View view, int id, bool visibleOnly)
        {
            if (view == null || (visibleOnly && !Shown(view)))
            {
                return null;
            }
            if (view.Id == id)
            {
                return view;
            }
            if (view is ViewPager pager && visibleOnly)
            {
                return FindIn(pager.CurrentPageView, id, true);
            }
            if (view is ViewGroup group)
            {
                for (int i = 0; i < group.ChildCount; i++)
                {
                    var found = FindIn(group.GetChildAt(i), id, visibleOnly);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        #endregion

        #region commands

        private static void Tap(string[] words, bool longTap)
        {
            var view = Find(Arg(words, 1));
            if (words.Length > 2)
            {
                // On a device a finger lands at coordinates; here the list row's target is chosen
                // from layout parameters by AtCentre, with no hit testing.
                view = AtCentre(Item(view, int.Parse(words[2])));
            }
            // A view of the app's own that takes no clicks but handles touches itself (a page of the viewer) gets the tap
            // as a touch at its centre; when it does not take that touch, the tap goes on as a click.
            if (!longTap && !view.HasOnClickListeners && !view.Clickable
                && view.GetType().GetMethod("OnTouchEvent", new[] { typeof(MotionEvent) }).DeclaringType.Assembly != typeof(View).Assembly
                && TouchAtCentre(view))
            {
                return;
            }
            Touch(view, longTap);
        }

        /// <summary>Down and Up at the view's centre; a view not laid out yet gets its measured size first.</summary>
        private static bool TouchAtCentre(View view)
        {
            if (view.Width == 0 || view.Height == 0)
            {
                view.Measure(0, 0);
                view.Layout(view.Left, view.Top, view.Left + view.MeasuredWidth, view.Top + view.MeasuredHeight);
            }
            float x = view.Width / 2f;
            float y = view.Height / 2f;
            view.DispatchTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Down, x, y, 0));
            return view.DispatchTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Up, x, y, 0));
        }

        private static View Item(View list, int index)
        {
            if (list is RecyclerView recycler)
            {
                var holder = recycler.FindViewHolderForAdapterPosition(index);
                if (holder == null)
                {
                    throw new InvalidOperationException("the list has no item " + index);
                }
                return holder.ItemView;
            }
            throw new InvalidOperationException("not a list: " + Describe(list));
        }

        /// <summary>
        /// The deepest clickable view at a list row's centre, where a finger lands: in each group the topmost shown child
        /// that spans the width (match_parent, or 0 with a weight) and has no fixed height (not a separator or margin).
        /// </summary>
        private static View AtCentre(View row)
        {
            var target = row;
            for (View view = row; view is ViewGroup group;)
            {
                // LastOrDefault takes the last matching child, the one drawn on top; for example,
                // in a row holding a full-width clickable FrameLayout over a full-width TextView,
                // the FrameLayout is chosen, then the loop descends into it.
                view = Enumerable.Range(0, group.ChildCount).Select(group.GetChildAt).LastOrDefault(c => Shown(c)
                    && c.LayoutParameters?.Width is ViewGroup.LayoutParams.MatchParent or 0 && c.LayoutParameters.Height is ViewGroup.LayoutParams.MatchParent or ViewGroup.LayoutParams.WrapContent or 0);
                if (view != null && (view.Clickable || view is Button || view is ICheckable))
                {
                    target = view;
                }
            }
            return target;
        }

        /// <summary>A touch reaches the view, or the nearest ancestor that takes it (as touch dispatch would).</summary>
        private static void Touch(View view, bool longTap)
        {
            for (var v = view; v != null; v = v.Parent as View)
            {
                if (!v.Enabled)
                {
                    throw new InvalidOperationException(Describe(v) + " is disabled");
                }
                // A view that the app made unclickable after giving it a click listener does nothing with the touch.
                if (!longTap && v.HasOnClickListeners && !v.Clickable && !(v is Button))
                {
                    return;
                }
                bool takes = longTap ? v.LongClickable || v is Button : v.HasOnClickListeners || v.Clickable || v is Button || v is ICheckable;
                // A list row, or the window's root, takes the click even when nothing on the way
                // asked for it, so tapping a plain row still reaches the RecyclerView's item
                // handling.
                if (takes || v.Parent is RecyclerView || v.Parent == null)
                {
                    if (longTap)
                    {
                        v.PerformLongClick();
                    }
                    else
                    {
                        v.PerformClick();
                    }
                    return;
                }
            }
        }

        private static void TypeText(string[] words, string rest)
        {
            string idName = Arg(words, 1);
            string text = rest.Substring(idName.Length).TrimStart();
            var view = Find(idName);
            // A date or time picker (in its dialog) takes "yyyy-MM-dd" or "HH:mm", as the user turns its wheels.
            if (FirstOf<DatePicker>(view) is DatePicker datePicker)
            {
                // Dates are parsed with the invariant culture, so "2024-03-05" means the same on
                // any host; a text in another form throws and is reported as an error line.
                datePicker.DateTime = DateTime.ParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                return;
            }
            if (FirstOf<TimePicker>(view) is TimePicker timePicker)
            {
                var time = TimeSpan.ParseExact(text, "h\\:mm", System.Globalization.CultureInfo.InvariantCulture);
                timePicker.Hour = time.Hours;
                timePicker.Minute = time.Minutes;
                return;
            }
            var field = view as TextView ?? FirstEditText(view);
            if (field == null)
            {
                throw new InvalidOperationException(idName + " is not a text field");
            }
            if (!field.Enabled)
            {
                throw new InvalidOperationException(idName + " is disabled");
            }
            field.RequestFocus();
            // The whole text is replaced in one step rather than key by key as a keyboard would
            // enter it, and the cursor is put at its end.
            field.Text = text;
            if (field is EditText)
            {
                field.SetSelection(text.Length);
            }
        }

        /// <summary>The view itself or the first shown view of that type inside it.</summary>
        private static T FirstOf<T>(View view) where T : View
        {
            if (!Shown(view))
            {
                return null;
            }
            if (view is T found)
            {
                return found;
            }
            if (view is ViewGroup group)
            {
                for (int i = 0; i < group.ChildCount; i++)
                {
                    if (FirstOf<T>(group.GetChildAt(i)) is T inner)
                    {
                        return inner;
                    }
                }
            }
            return null;
        }

        /// <summary>The first shown edit field inside a container (an input layout around its editor).</summary>
        private static EditText FirstEditText(View view)
        {
            if (!Shown(view))
            {
                return null;
            }
            if (view is EditText edit)
            {
                return edit;
            }
            if (view is ViewGroup group)
            {
                for (int i = 0; i < group.ChildCount; i++)
                {
                    var found = FirstEditText(group.GetChildAt(i));
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        private static void Menu(string idName)
        {
            if (ActivityManagerStandIn.Dialogs.Count > 0)
            {
                throw new InvalidOperationException("the menu is beneath the open dialog");
            }
            if (idName == "home" || idName == "up")
            {
                ActivityManagerStandIn.SelectHome();
                return;
            }
            if (!ActivityManagerStandIn.SelectMenuItem(IdOf(idName)))
            {
                throw new InvalidOperationException("no enabled menu item " + idName);
            }
        }

        private static void Button(string text)
        {
            if (ActivityManagerStandIn.PressButton(text))
            {
                return;
            }
            foreach (var root in Roots())
            {
                var button = FindText(root, text);
                if (button != null)
                {
                    Touch(button, false);
                    return;
                }
            }
            throw new InvalidOperationException("no button \"" + text + "\"");
        }

        private static TextView FindText(View view, string text)
        {
            if (!Shown(view))
            {
                return null;
            }
            if (view is TextView tv && string.Equals(tv.Text?.Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return tv;
            }
            if (view is ViewGroup group)
            {
                for (int i = 0; i < group.ChildCount; i++)
                {
                    var found = FindText(group.GetChildAt(i), text);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        private static void Swipe(string[] words)
        {
            var view = Find(Arg(words, 1));
            switch (view)
            {
                case RecyclerView recycler:
                    if (recycler.ItemTouchHelper == null || !recycler.ItemTouchHelper.Swipe(int.Parse(Arg(words, 2))))
                    {
                        throw new InvalidOperationException("the item cannot be swiped");
                    }
                    break;
                case ViewPager pager:
                    pager.SetCurrentItem(int.Parse(Arg(words, 2)), true);
                    break;
                case SwipeRefreshLayout refresh:
                    refresh.StartRefresh();
                    break;
                default:
                    throw new InvalidOperationException(Describe(view) + " cannot be swiped");
            }
        }

        /// <summary>notification N: the user taps notification #N; notification N ID: the view ID of its own layout.</summary>
        private static void TapNotification(string[] words)
        {
            int id = int.Parse(Arg(words, 1));
            if (words.Length < 3)
            {
                if (!ActivityManagerStandIn.TapNotification(id))
                {
                    throw new InvalidOperationException("no notification #" + id);
                }
                return;
            }
            var layout = ActivityManagerStandIn.Notifications.LastOrDefault(x => x.Id == id)?.Notification.ContentView;
            if (layout == null || !layout.ClickIntents.TryGetValue(IdOf(words[2]), out PendingIntent click))
            {
                throw new InvalidOperationException("notification #" + id + " has no view " + words[2] + " to tap");
            }
            click.Send();
        }

        private static void Share(string[] files)
        {
            if (files.Length == 0)
            {
                throw new ArgumentException("share needs at least one file");
            }
            var uris = files.Select(f => Android.Net.Uri.FromFile(new Java.IO.File(Path.GetFullPath(f)))).ToList();
            var types = uris.Select(u => ActivityManagerStandIn.Application.ContentResolver.GetType(u) ?? "application/octet-stream").Distinct().ToList();
            string type = types.Count == 1 ? types[0] : types.Select(t => t.Split('/')[0]).Distinct().Count() == 1 ? types[0].Split('/')[0] + "/*" : "*/*";
            Intent intent;
            if (uris.Count == 1)
            {
                intent = new Intent(Intent.ActionSend).SetType(type).PutExtra(Intent.ExtraStream, uris[0]);
            }
            else
            {
                intent = new Intent(Intent.ActionSendMultiple).SetType(type).PutParcelableArrayListExtra(Intent.ExtraStream, uris.Cast<IParcelable>().ToList());
            }
            ActivityManagerStandIn.DeliverIntent(intent);
        }

        #endregion

        #region the screen

        /// <summary>What the screen shows now.</summary>
        public static string Screen()
        {
            var sb = new StringBuilder();
            var top = ActivityManagerStandIn.Top;
            if (top == null)
            {
                sb.AppendLine("== (no activity: home screen) ==");
            }
            else
            {
                sb.AppendLine("== " + top.GetType().Name + ": " + (top.Title ?? "") + " ==");
                var menu = top.OptionsMenu;
                if (menu != null)
                {
                    var items = new List<string>();
                    for (int i = 0; i < menu.Size(); i++)
                    {
                        var item = menu.GetItem(i);
                        if (item.IsVisible)
                        {
                            items.Add((NameOfId(item.ItemId) ?? "?") + (item.TitleFormatted != null ? " \"" + item.TitleFormatted + "\"" : "") + (item.IsEnabled ? "" : " (disabled)"));
                        }
                    }
                    if (items.Count > 0)
                    {
                        sb.AppendLine("menu: " + string.Join(", ", items));
                    }
                }
                Tree(sb, top.Window.DecorView, 1);
            }
            foreach (var d in ActivityManagerStandIn.Dialogs.ToArray())
            {
                sb.AppendLine("-- dialog" + (d.TitleText != null ? ": " + d.TitleText : "") + " --");
                int before = sb.Length;
                Tree(sb, d.Window.DecorView, 1);
                // The alert's message is added only when the dialog's view tree did not already
                // print it, so it is not listed twice.
                if (d is AlertDialog alert && alert.Message != null && sb.ToString(before, sb.Length - before).IndexOf(alert.Message, StringComparison.Ordinal) < 0)
                {
                    sb.AppendLine("  \"" + alert.Message + "\"");
                }
            }
            foreach (var p in ActivityManagerStandIn.Popups.OfType<PopupWindow>().ToArray())
            {
                sb.AppendLine("-- popup --");
                Tree(sb, p.ContentView, 1);
            }
            foreach (var s in ActivityManagerStandIn.Snackbars.ToArray())
            {
                sb.AppendLine("-- snackbar --");
                Tree(sb, s.View, 1);
            }
            foreach (var t in ActivityManagerStandIn.Toasts.OfType<Toast>().ToArray())
            {
                sb.AppendLine("toast: " + t.Text);
            }
            // On a device a toast stays up for its duration; here each one is listed in one screen
            // description only and then dropped.
            ActivityManagerStandIn.Toasts.Clear();
            foreach (var n in ActivityManagerStandIn.Notifications.ToArray())
            {
                sb.AppendLine("notification #" + n.Id + ": " + Notification(n.Notification));
            }
            if (File.Exists(OtherProcessNotifications))
            {
                // The receiver process's notifications come from the file it wrote, as stored
                // lines, not from live Notification objects of this process.
                sb.Append(File.ReadAllText(OtherProcessNotifications));
            }
            if (ME.Leolin.Shortcutbadger.ShortcutBadger.BadgeCount != 0)
            {
                sb.AppendLine("badge: " + ME.Leolin.Shortcutbadger.ShortcutBadger.BadgeCount);
            }
            foreach (var a in ActivityManagerStandIn.Alarms.ToArray())
            {
                sb.AppendLine("alarm: " + a);
            }
            var external = ActivityManagerStandIn.ExternalIntents;
            for (; externalShown < external.Count; externalShown++)
            {
                var intent = external[externalShown];
                if (intent.Action == Intent.ActionView && intent.Data != null)
                {
                    sb.AppendLine("browser: " + intent.DataString);
                }
                else if (intent.Action == Intent.ActionChooser && intent.GetParcelableExtra(Intent.ExtraIntent) is Intent target)
                {
                    // The share chooser: what is sent, and the file behind a FileProvider URI.
                    string stream = target.GetParcelableExtra(Intent.ExtraStream)?.ToString();
                    sb.AppendLine("share chooser: " + target.Action + " " + target.Type + " " + stream + " -> " + ActivityManagerStandIn.PathOfUri(stream));
                }
                else
                {
                    sb.AppendLine("other app: " + intent.Action + (intent.Type != null ? " " + intent.Type : "") + (intent.DataString != null ? " " + intent.DataString : ""));
                }
            }
            if (externalShown > external.Count)
            {
                externalShown = external.Count;
            }
            if (!Android.Net.NetworkState.Online)
            {
                sb.AppendLine("(device offline)");
            }
            return sb.ToString();
        }

        private static string Notification(Notification n)
        {
            var parts = new List<string>();
            if (n.ContentTitle != null)
            {
                parts.Add(n.ContentTitle);
            }
            if (n.ContentText != null)
            {
                parts.Add(n.ContentText);
            }
            if (n.ProgressMax > 0 || n.ProgressIndeterminate)
            {
                parts.Add(n.ProgressIndeterminate ? "(busy)" : "(" + n.Progress + "/" + n.ProgressMax + ")");
            }
            var rv = n.ContentView;
            if (rv != null)
            {
                foreach (var t in rv.Texts)
                {
                    if (!rv.Visibilities.TryGetValue(t.Key, out var vis) || vis == ViewStates.Visible)
                    {
                        parts.Add(t.Value);
                    }
                }
                foreach (var p in rv.Progress.Values)
                {
                    parts.Add(p.Indeterminate ? "(busy)" : "(" + p.Progress + "/" + p.Max + ")");
                }
            }
            return string.Join(" | ", parts);
        }

        /// <summary>A closed drawer of a DrawerLayout lies off the screen.</summary>
        private static bool Shown(View view)
        {
            if (view == null || view.Visibility != ViewStates.Visible)
            {
                return false;
            }
            if (view.Parent is AndroidX.DrawerLayout.Widget.DrawerLayout drawers)
            {
                foreach (var side in new[] { (int)GravityFlags.Start, (int)GravityFlags.End })
                {
                    if (view == drawers.FindDrawer(side) && !drawers.IsDrawerOpen(side))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private static void Tree(StringBuilder sb, View view, int depth, string prefix = null)
        {
            if (!Shown(view))
            {
                return;
            }
            string line = Describe(view);
            // A container that Describe leaves out still gets a line when it is a list row or a
            // pager's page, so the "#N" or "page" prefix always has a line to sit on.
            bool shown = prefix != null || line != null;
            if (shown)
            {
                sb.Append(' ', depth * 2).Append(prefix).Append(line ?? view.GetType().Name).AppendLine();
                depth++;
            }
            switch (view)
            {
                case RecyclerView recycler:
                    for (int i = 0; i < recycler.ViewHolders.Count; i++)
                    {
                        Tree(sb, recycler.ViewHolders[i].ItemView, depth, "#" + i + " ");
                    }
                    return;
                case ViewPager pager:
                    Tree(sb, pager.CurrentPageView, depth, "page " + pager.CurrentItem + " of " + (pager.Adapter?.Count ?? 0) + ": ");
                    return;
                case ViewGroup group:
                    for (int i = 0; i < group.ChildCount; i++)
                    {
                        Tree(sb, group.GetChildAt(i), depth);
                    }
                    return;
            }
        }

        /// <summary>One line for a view, or null for a plain container without id (its children are shown in its place).</summary>
        private static string Describe(View view)
        {
            var parts = new List<string>();
            string id = NameOfId(view.Id);
            if (string.Equals(id, "android:content", StringComparison.OrdinalIgnoreCase))
            {
                id = null;
            }
            if (id != null)
            {
                parts.Add(id);
            }
            parts.Add(view.GetType().Name);
            switch (view)
            {
                case TextView tv:
                    bool password = (tv.InputType & Android.Text.InputTypes.TextVariationPassword) == Android.Text.InputTypes.TextVariationPassword
                        && (tv.InputType & (Android.Text.InputTypes)15) == Android.Text.InputTypes.ClassText;
                    string text = tv.Text ?? "";
                    if (text.Length > 0)
                    {
                        string shown = password ? new string('•', text.Length) : text.Replace("\n", "\\n");
                        if (shown.Length > MaxTextLength)
                        {
                            // The count after the cut is the length of the original text, not of
                            // the shown one with its escaped line breaks.
                            shown = shown.Substring(0, MaxTextLength) + "…(" + text.Length + " characters)";
                        }
                        parts.Add("\"" + shown + "\"");
                    }
                    else if (!string.IsNullOrEmpty(tv.Hint))
                    {
                        parts.Add("hint \"" + tv.Hint + "\"");
                    }
                    break;
                case ImageView iv when iv.ImageResourceId != 0:
                    parts.Add("image " + (AppResources.NameOf("drawable", iv.ImageResourceId) ?? AppResources.NameOf("mipmap", iv.ImageResourceId) ?? iv.ImageResourceId.ToString()));
                    break;
                case ImageView iv when iv.Drawable is Android.Graphics.Drawables.BitmapDrawable bd && bd.Bitmap != null:
                    parts.Add("bitmap " + bd.Bitmap.Width + "x" + bd.Bitmap.Height);
                    break;
                case ProgressBar pb:
                    parts.Add(pb.Indeterminate ? "(busy)" : "(" + pb.Progress + "/" + pb.Max + ")");
                    break;
                case SwipeRefreshLayout srl when srl.Refreshing:
                    parts.Add("(refreshing)");
                    break;
                case Google.Android.Material.TextField.TextInputLayout til when !string.IsNullOrWhiteSpace(til.Error):
                    parts.Add("error \"" + til.Error + "\"");
                    break;
                case DatePicker dp:
                    parts.Add(dp.DateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case TimePicker tp:
                    parts.Add(tp.Hour.ToString("00") + ":" + tp.Minute.ToString("00"));
                    break;
            }
            if (view is ICheckable checkable)
            {
                parts.Add(checkable.Checked ? "[x]" : "[ ]");
            }
            if (!view.Enabled)
            {
                parts.Add("(disabled)");
            }
            // A plain container of the platform without id says nothing; the app's own view classes name what they are.
            if (id == null && parts.Count == 1 && !view.HasOnClickListeners && view.GetType().Assembly == typeof(View).Assembly)
            {
                return null;
            }
            return string.Join(" ", parts);
        }

        #endregion
    }
}
