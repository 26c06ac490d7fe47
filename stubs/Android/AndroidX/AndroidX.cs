// Stand-in for the AndroidX libraries of the Android platform binding: Activity, Core (ComponentActivity,
// NotificationCompat, NotificationManagerCompat, ActivityCompat, ContextCompat, FileProvider), Fragment
// (Fragment, DialogFragment, FragmentManager, FragmentActivity), AppCompat (AppCompatActivity, ActionBar,
// AppCompatDialog, Toolbar, SwitchCompat, AppCompatTextView), CoordinatorLayout, DrawerLayout, CardView, Interpolator.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace AndroidX.Core.App
{
    public class ComponentActivity : Android.App.Activity
    {
        public ComponentActivity()
        {
        }

        protected ComponentActivity(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }
    }

    public static class ActivityCompat
    {
        public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode)
        {
            activity.RequestPermissions(permissions, requestCode);
        }

        /// <summary>
        /// Always false in this stub; ActivityCompat returns true when the user has denied the
        /// permission before without asking not to be asked again.
        /// </summary>
        public static bool ShouldShowRequestPermissionRationale(Android.App.Activity activity, string permission) => false;

        public static void FinishAffinity(Android.App.Activity activity) => activity.FinishAffinity();
    }

    public class NotificationCompat : Java.Lang.Object
    {
        public const int PriorityDefault = 0;
        public const int PriorityLow = -1;
        public const int PriorityHigh = 1;

        public abstract class Style : Java.Lang.Object
        {
            internal abstract void Apply(Notification n);
        }

        public class BigTextStyle : Style
        {
            private string text;

            public BigTextStyle()
            {
            }

            public BigTextStyle BigText(string cs)
            {
                text = cs;
                return this;
            }

            internal override void Apply(Notification n)
            {
                n.BigText = text;
            }
        }

        public class Builder : Java.Lang.Object
        {
            private readonly Context context;
            private readonly Notification n = new Notification();
            private Style style;

            public Builder(Context context, string channelId)
            {
                this.context = context;
                n.ChannelId = channelId;
            }

            public Builder(Context context) : this(context, null)
            {
            }

            public Builder SetContentTitle(string title)
            {
                n.ContentTitle = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                n.ContentText = text;
                return this;
            }

            public Builder SetSubText(string text)
            {
                n.SubText = text;
                return this;
            }

            public Builder SetTicker(string text)
            {
                n.Ticker = text;
                return this;
            }

            public Builder SetSmallIcon(int icon)
            {
                n.SmallIcon = icon;
                return this;
            }

            public Builder SetLargeIcon(Bitmap icon)
            {
                n.LargeIcon = icon;
                return this;
            }

            public Builder SetColor(int argb)
            {
                n.Color = argb;
                return this;
            }

            public Builder SetContent(RemoteViews views)
            {
                n.ContentView = views;
                return this;
            }

            public Builder SetCustomContentView(RemoteViews views) => SetContent(views);

            public Builder SetContentIntent(PendingIntent intent)
            {
                n.ContentIntent = intent;
                return this;
            }

            public Builder SetDeleteIntent(PendingIntent intent)
            {
                n.DeleteIntent = intent;
                return this;
            }

            public Builder SetAutoCancel(bool autoCancel)
            {
                n.AutoCancel = autoCancel;
                return this;
            }

            public Builder SetOngoing(bool ongoing)
            {
                n.Ongoing = ongoing;
                return this;
            }

            public Builder SetOnlyAlertOnce(bool onlyAlertOnce)
            {
                n.OnlyAlertOnce = onlyAlertOnce;
                return this;
            }

            public Builder SetGroup(string groupKey)
            {
                n.Group = groupKey;
                return this;
            }

            public Builder SetGroupSummary(bool isGroupSummary)
            {
                n.GroupSummary = isGroupSummary;
                return this;
            }

            public Builder SetPriority(int priority)
            {
                n.Priority = priority;
                return this;
            }

            public Builder SetProgress(int max, int progress, bool indeterminate)
            {
                n.ProgressMax = max;
                n.Progress = progress;
                n.ProgressIndeterminate = indeterminate;
                return this;
            }

            public Builder SetStyle(Style style)
            {
                this.style = style;
                return this;
            }

            public Builder AddAction(int icon, string title, PendingIntent intent)
            {
                n.Actions.Add(new Notification.Action(icon, title, intent));
                return this;
            }

            public Notification Build()
            {
                style?.Apply(n);
                return n.Copy();
            }
        }
    }

    public sealed class NotificationManagerCompat : Java.Lang.Object
    {
        private NotificationManagerCompat()
        {
        }

        public static NotificationManagerCompat From(Context context) => new NotificationManagerCompat();

        private static NotificationManager Manager => (NotificationManager)ActivityManagerStandIn.ApplicationContext.GetSystemService(Context.NotificationService);

        public void Notify(int id, Notification notification) => Manager.Notify(id, notification);

        public void Cancel(int id) => Manager.Cancel(id);

        public void CancelAll() => Manager.CancelAll();

        /// <summary>
        /// Always true in this stub; NotificationManagerCompat returns false when the user has
        /// turned notifications off for the app.
        /// </summary>
        public bool AreNotificationsEnabled() => true;
    }
}

namespace AndroidX.Core.View
{
    public static class ViewCompat
    {
        public static void SetElevation(Android.Views.View view, float elevation)
        {
            view.Elevation = elevation;
        }

        /// <summary>
        /// Empty in this stub; ViewCompat sets the view's transition name, which shared-element
        /// transitions use to match views.
        /// </summary>
        public static void SetTransitionName(Android.Views.View view, string transitionName)
        {
        }

        public static bool IsAttachedToWindow(Android.Views.View view) => view.IsAttachedToWindow;
    }
}

namespace AndroidX.Activity
{
    public class ComponentActivity : AndroidX.Core.App.ComponentActivity
    {
        public ComponentActivity()
        {
        }

        protected ComponentActivity(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static int GetColor(Context context, int id) => context.Resources.GetColor(id);

        public static Drawable GetDrawable(Context context, int id) => context.Resources.GetDrawable(id);

        public static Android.Content.PM.Permission CheckSelfPermission(Context context, string permission) => context.CheckSelfPermission(permission);

        public static void StartForegroundService(Context context, Intent intent) => context.StartForegroundService(intent);

        /// <summary>
        /// Only the primary external files folder is returned; ContextCompat returns one entry per
        /// shared storage device, with the primary one first.
        /// </summary>
        public static Java.IO.File[] GetExternalFilesDirs(Context context, string type) => new[] { context.GetExternalFilesDir(type) };
    }

    /// <summary>Hands out content:// URIs for files; the stand-in maps them back to the file (ContentResolver).</summary>
    public class FileProvider : ContentProvider
    {
        public FileProvider()
        {
        }

        /// <summary>
        /// The URI is built from the authority and the file's name alone, and the pair is recorded
        /// with ActivityManagerStandIn.MapUri; AndroidX's FileProvider maps the file path through
        /// the roots declared in the provider's paths XML and throws IllegalArgumentException for a
        /// file outside them.
        /// </summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            string uri = "content://" + authority + "/files/" + Uri.EscapeDataString(file.Name);
            ActivityManagerStandIn.MapUri(uri, file.AbsolutePath);
            return Android.Net.Uri.Parse(uri);
        }
    }
}

namespace AndroidX.Fragment.App
{
    using AndroidX.Activity;

    public class FragmentActivity : ComponentActivity
    {
        public FragmentActivity()
        {
        }

        protected FragmentActivity(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        private FragmentManager supportFragmentManager;

        public FragmentManager SupportFragmentManager => supportFragmentManager ??= new FragmentManager(this);

        internal override void PerformStart()
        {
            base.PerformStart();
            supportFragmentManager?.Dispatch(f => f.PerformStart());
        }

        internal override void PerformResume()
        {
            base.PerformResume();
            supportFragmentManager?.Dispatch(f => f.PerformResume());
        }

        internal override void PerformPause()
        {
            supportFragmentManager?.Dispatch(f => f.PerformPause());
            base.PerformPause();
        }

        internal override void PerformStop()
        {
            supportFragmentManager?.Dispatch(f => f.PerformStop());
            base.PerformStop();
        }

        internal override void PerformDestroy()
        {
            supportFragmentManager?.RemoveAll();
            base.PerformDestroy();
        }

        internal override void ExecutePendingFragmentWork()
        {
            base.ExecutePendingFragmentWork();
            supportFragmentManager?.ExecutePendingTransactions();
        }
    }

    internal enum SupportFragmentState
    {
        Initialized,
        Created,
        ActivityCreated,
        Started,
        Resumed,
    }

    public class Fragment : Java.Lang.Object
    {
        public Fragment()
        {
        }

        protected Fragment(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        internal SupportFragmentState State { get; set; }

        internal int ContainerId { get; set; }

        public FragmentActivity Activity { get; internal set; }

        public Context Context => Activity;

        public Context RequireContext() => Activity ?? throw new Java.Lang.IllegalStateException("Fragment " + this + " not attached to a context.");

        public FragmentActivity RequireActivity() => Activity ?? throw new Java.Lang.IllegalStateException("Fragment " + this + " not attached to an activity.");

        public Bundle Arguments { get; set; }

        public FragmentManager FragmentManager { get; internal set; }

        public FragmentManager ParentFragmentManager => FragmentManager;

        public View View { get; internal set; }

        public string Tag { get; internal set; }

        public int Id => ContainerId;

        public bool IsAdded => Activity != null;

        public bool IsResumed => State == SupportFragmentState.Resumed;

        public Android.Content.Res.Resources Resources => Activity?.Resources ?? Android.Content.Res.Resources.Instance;

        public virtual void OnAttach(Context context)
        {
        }

        public virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return null;
        }

        public virtual void OnViewCreated(View view, Bundle savedInstanceState)
        {
        }

        public virtual void OnActivityCreated(Bundle savedInstanceState)
        {
        }

        public virtual void OnStart()
        {
        }

        public virtual void OnResume()
        {
        }

        public virtual void OnPause()
        {
        }

        public virtual void OnStop()
        {
        }

        public virtual void OnDestroyView()
        {
        }

        public virtual void OnDestroy()
        {
        }

        public virtual void OnDetach()
        {
        }

        /// <summary>
        /// Never called in this stub, and every callback receives a null savedInstanceState;
        /// AndroidX calls it when the host saves its state and passes that state back when the
        /// fragment is recreated.
        /// </summary>
        public virtual void OnSaveInstanceState(Bundle outState)
        {
        }

        internal virtual void PerformAttach(FragmentActivity activity, ViewGroup container)
        {
            Activity = activity;
            OnAttach(activity);
            OnCreate(null);
            State = SupportFragmentState.Created;
            var view = OnCreateView(LayoutInflater.From(activity), container, null);
            View = view;
            if (view != null)
            {
                container?.AddView(view);
                OnViewCreated(view, null);
            }
            OnActivityCreated(null);
            State = SupportFragmentState.ActivityCreated;
        }

        internal virtual void PerformStart()
        {
            if (State == SupportFragmentState.ActivityCreated)
            {
                OnStart();
                State = SupportFragmentState.Started;
            }
        }

        internal virtual void PerformResume()
        {
            if (State == SupportFragmentState.Started)
            {
                OnResume();
                State = SupportFragmentState.Resumed;
            }
        }

        internal virtual void PerformPause()
        {
            if (State == SupportFragmentState.Resumed)
            {
                OnPause();
                State = SupportFragmentState.Started;
            }
        }

        internal virtual void PerformStop()
        {
            if (State == SupportFragmentState.Started)
            {
                OnStop();
                State = SupportFragmentState.ActivityCreated;
            }
        }

        internal virtual void PerformRemove()
        {
            PerformPause();
            PerformStop();
            if (View != null)
            {
                OnDestroyView();
                (View.Parent as ViewGroup)?.RemoveView(View);
                View = null;
            }
            OnDestroy();
            OnDetach();
            State = SupportFragmentState.Initialized;
            Activity = null;
            FragmentManager = null;
        }
    }

    /// <summary>A fragment that shows a dialog: Show(manager, tag) adds it (OnCreateDialog, SetupDialog, then the dialog
    /// is shown when the fragment starts); Dismiss() or the dialog's dismissal removes it.</summary>
    public class DialogFragment : Fragment
    {
        public const int StyleNormal = 0;
        public const int StyleNoTitle = 1;
        public const int StyleNoFrame = 2;
        public const int StyleNoInput = 3;

        private bool dismissing;

        public DialogFragment()
        {
        }

        protected DialogFragment(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public Android.App.Dialog Dialog { get; private set; }

        public bool Cancelable { get; set; } = true;

        /// <summary>
        /// Not read in this stub: PerformAttach always builds a dialog, whereas with ShowsDialog
        /// false AndroidX treats the fragment as a plain one placed in a container.
        /// </summary>
        public bool ShowsDialog { get; set; } = true;

        public virtual Android.App.Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            return new AndroidX.AppCompat.App.AppCompatDialog(Activity);
        }

        public virtual void SetupDialog(Android.App.Dialog dialog, int style)
        {
        }

        /// <summary>
        /// Empty in this stub; AndroidX records the style and theme and applies them when the
        /// dialog is created and set up.
        /// </summary>
        public void SetStyle(int style, int theme)
        {
        }

        public virtual void Show(FragmentManager manager, string tag)
        {
            manager.BeginTransaction().Add(this, tag).Commit();
        }

        public void ShowNow(FragmentManager manager, string tag)
        {
            manager.BeginTransaction().Add(this, tag).CommitNow();
        }

        public virtual void Dismiss()
        {
            if (dismissing)
            {
                return;
            }
            dismissing = true;
            Dialog?.Dismiss();
            // The removal runs at once through CommitNow; AndroidX's Dismiss commits the removal
            // to run later, and only DismissNow runs it at once.
            FragmentManager?.BeginTransaction().Remove(this).CommitNow();
            dismissing = false;
        }

        public virtual void DismissAllowingStateLoss() => Dismiss();

        internal override void PerformAttach(FragmentActivity activity, ViewGroup container)
        {
            Activity = activity;
            OnAttach(activity);
            OnCreate(null);
            State = SupportFragmentState.Created;
            var dialog = OnCreateDialog(null);
            Dialog = dialog;
            SetupDialog(dialog, StyleNormal);
            var view = OnCreateView(LayoutInflater.From(activity), null, null);
            View = view;
            if (view != null)
            {
                dialog.SetContentView(view);
                OnViewCreated(view, null);
            }
            dialog.SetCancelable(Cancelable);
            dialog.DismissEvent += (s, e) =>
            {
                if (!dismissing && FragmentManager != null)
                {
                    Dismiss();
                }
            };
            OnActivityCreated(null);
            State = SupportFragmentState.ActivityCreated;
        }

        internal override void PerformStart()
        {
            base.PerformStart();
            Dialog?.Show();
        }

        internal override void PerformStop()
        {
            base.PerformStop();
            Dialog?.Hide();
        }

        internal override void PerformRemove()
        {
            if (Dialog != null && Dialog.IsShowing)
            {
                dismissing = true;
                Dialog.Dismiss();
                dismissing = false;
            }
            base.PerformRemove();
            Dialog = null;
        }
    }

    public class FragmentManager : Java.Lang.Object
    {
        private readonly FragmentActivity activity;
        private readonly List<Fragment> added = new List<Fragment>();
        private readonly List<FragmentTransaction> pending = new List<FragmentTransaction>();

        internal FragmentManager(FragmentActivity activity)
        {
            this.activity = activity;
        }

        public IList<Fragment> Fragments => added.ToList();

        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

        public Fragment FindFragmentByTag(string tag) => tag == null ? null : added.LastOrDefault(f => f.Tag == tag);

        public Fragment FindFragmentById(int id) => added.LastOrDefault(f => f.ContainerId == id);

        internal void Enqueue(FragmentTransaction t)
        {
            pending.Add(t);
            Looper.MainLooper.Enqueue(() => ExecutePendingTransactions(), 0);
        }

        public bool ExecutePendingTransactions()
        {
            if (activity.IsDestroyed)
            {
                pending.Clear();
                return false;
            }
            bool any = false;
            while (pending.Count > 0)
            {
                var t = pending[0];
                pending.RemoveAt(0);
                Run(t);
                any = true;
            }
            return any;
        }

        internal void Run(FragmentTransaction t)
        {
            foreach (var (kind, containerId, fragment, tag) in t.Ops)
            {
                switch (kind)
                {
                    case 'a':
                        Add(fragment, containerId, tag);
                        break;
                    case 'r':
                        foreach (var f in added.Where(f => f.ContainerId == containerId).ToArray())
                        {
                            Remove(f);
                        }
                        Add(fragment, containerId, tag);
                        break;
                    case 'd':
                        Remove(fragment);
                        break;
                }
            }
        }

        private void Add(Fragment f, int containerId, string tag)
        {
            if (added.Contains(f))
            {
                throw new Java.Lang.IllegalStateException("Fragment already added: " + f);
            }
            f.ContainerId = containerId;
            f.Tag = tag ?? f.Tag;
            f.FragmentManager = this;
            added.Add(f);
            ViewGroup container = containerId == 0 ? null : activity.FindViewById(containerId) as ViewGroup;
            if (containerId != 0 && container == null)
            {
                throw new Java.Lang.IllegalArgumentException("No view found for id 0x" + containerId.ToString("x") + " for fragment " + f);
            }
            f.PerformAttach(activity, container);
            var s = activity.State;
            if (s == ActivityState.Started || s == ActivityState.Resumed || s == ActivityState.Paused)
            {
                f.PerformStart();
            }
            if (s == ActivityState.Resumed)
            {
                f.PerformResume();
            }
        }

        private void Remove(Fragment f)
        {
            if (added.Remove(f))
            {
                f.PerformRemove();
            }
        }

        internal void Dispatch(Action<Fragment> action)
        {
            foreach (var f in added.ToArray())
            {
                action(f);
            }
        }

        internal void RemoveAll()
        {
            foreach (var f in added.ToArray())
            {
                Remove(f);
            }
            pending.Clear();
        }
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        private readonly FragmentManager manager;

        internal readonly List<(char Kind, int ContainerId, Fragment Fragment, string Tag)> Ops = new List<(char, int, Fragment, string)>();

        internal FragmentTransaction(FragmentManager manager)
        {
            this.manager = manager;
        }

        public FragmentTransaction Add(int containerViewId, Fragment fragment)
        {
            Ops.Add(('a', containerViewId, fragment, null));
            return this;
        }

        public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag)
        {
            Ops.Add(('a', containerViewId, fragment, tag));
            return this;
        }

        public FragmentTransaction Add(Fragment fragment, string tag)
        {
            Ops.Add(('a', 0, fragment, tag));
            return this;
        }

        public FragmentTransaction Replace(int containerViewId, Fragment fragment)
        {
            Ops.Add(('r', containerViewId, fragment, null));
            return this;
        }

        public FragmentTransaction Replace(int containerViewId, Fragment fragment, string tag)
        {
            Ops.Add(('r', containerViewId, fragment, tag));
            return this;
        }

        public FragmentTransaction Remove(Fragment fragment)
        {
            Ops.Add(('d', 0, fragment, null));
            return this;
        }

        /// <summary>
        /// Nothing is recorded in this stub, so the back button never reverses the transaction;
        /// AndroidX adds it to the back stack.
        /// </summary>
        public FragmentTransaction AddToBackStack(string name) => this;

        public int Commit()
        {
            manager.Enqueue(this);
            // Always 0 in this stub; AndroidX returns the back stack entry id when AddToBackStack
            // was called, and a negative number otherwise.
            return 0;
        }

        public int CommitAllowingStateLoss() => Commit();

        public void CommitNow() => manager.Run(this);

        public void CommitNowAllowingStateLoss() => CommitNow();
    }
}

namespace AndroidX.AppCompat.App
{
    using AndroidX.Fragment.App;
    using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

    public class AppCompatActivity : FragmentActivity
    {
        private ActionBar supportActionBar;

        public AppCompatActivity()
        {
        }

        protected AppCompatActivity(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public ActionBar SupportActionBar => supportActionBar;

        /// <summary>Makes the toolbar the action bar: it shows the activity's title, and its navigation button selects
        /// the Home item (Android.Resource.Id.Home) through OnOptionsItemSelected.</summary>
        public void SetSupportActionBar(Toolbar toolbar)
        {
            if (toolbar == null)
            {
                supportActionBar = null;
                return;
            }
            supportActionBar = new ActionBar(this, toolbar);
            toolbar.Title = Title;
            toolbar.NavigationHandler = () => OnOptionsItemSelected(new MenuItem(Android.Resource.Id.Home, 0, 0, "Home"));
            InvalidateOptionsMenu();
        }

        protected override void OnTitleChanged(string newTitle)
        {
            base.OnTitleChanged(newTitle);
            if (supportActionBar != null)
            {
                supportActionBar.Toolbar.Title = newTitle;
            }
        }

        public void SupportInvalidateOptionsMenu() => InvalidateOptionsMenu();

        /// <summary>
        /// Always finishes the activity and returns true in this stub; AppCompatActivity navigates
        /// to the declared parent activity and returns false when none is declared.
        /// </summary>
        public virtual bool OnSupportNavigateUp()
        {
            Finish();
            return true;
        }

        public virtual void OnSupportActionModeStarted(Java.Lang.Object mode)
        {
        }
    }

    public class ActionBar : Java.Lang.Object
    {
        internal ActionBar(Android.App.Activity activity, Toolbar toolbar)
        {
            Toolbar = toolbar;
        }

        internal Toolbar Toolbar { get; }

        public bool DisplayHomeAsUpEnabled { get; private set; }

        public bool HomeButtonEnabled { get; private set; }

        public bool DisplayShowTitleEnabled { get; private set; } = true;

        public bool IsShowing { get; private set; } = true;

        public string Title
        {
            get => Toolbar.Title;
            set => Toolbar.Title = value;
        }

        public string Subtitle
        {
            get => Toolbar.Subtitle;
            set => Toolbar.Subtitle = value;
        }

        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp)
        {
            DisplayHomeAsUpEnabled = showHomeAsUp;
            Toolbar.NavigationVisible = showHomeAsUp || HomeButtonEnabled;
        }

        public void SetHomeButtonEnabled(bool enabled)
        {
            HomeButtonEnabled = enabled;
            Toolbar.NavigationVisible = enabled || DisplayHomeAsUpEnabled;
        }

        public void SetDisplayShowTitleEnabled(bool showTitle)
        {
            DisplayShowTitleEnabled = showTitle;
            Toolbar.TitleVisible = showTitle;
        }

        public void SetHomeAsUpIndicator(int resId)
        {
            Toolbar.SetNavigationIcon(resId);
        }

        public void Show()
        {
            IsShowing = true;
            Toolbar.Visibility = ViewStates.Visible;
        }

        public void Hide()
        {
            IsShowing = false;
            Toolbar.Visibility = ViewStates.Gone;
        }
    }

    public class AppCompatDialog : Android.App.Dialog
    {
        public AppCompatDialog(Context context) : base(context)
        {
        }

        public AppCompatDialog(Context context, int theme) : base(context, theme)
        {
        }
    }

    public class AppCompatDialogFragment : DialogFragment
    {
        public AppCompatDialogFragment()
        {
        }

        protected AppCompatDialogFragment(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public override Android.App.Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            return new AppCompatDialog(Activity);
        }
    }
}

namespace AndroidX.AppCompat.Widget
{
    /// <summary>The app bar: title, subtitle, navigation icon; PerformNavigationClick() is the host's tap on it.</summary>
    public class Toolbar : ViewGroup
    {
        public Toolbar(Context context) : base(context)
        {
        }

        public Toolbar(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Title = LayoutInflater.ResolveString(attrs?.GetAttributeValue(null, "title"));
        }

        public Toolbar(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs)
        {
        }

        public string Title { get; set; }

        public string Subtitle { get; set; }

        public bool TitleVisible { get; set; } = true;

        public bool NavigationVisible { get; set; }

        public int NavigationIconResourceId { get; private set; }

        public int TitleTextColor { get; private set; }

        internal Action NavigationHandler { get; set; }

        private EventHandler<NavigationClickEventArgs> navigationClick;

        public event EventHandler<NavigationClickEventArgs> NavigationClick
        {
            add => navigationClick += value;
            remove => navigationClick -= value;
        }

        public void SetNavigationIcon(int resId)
        {
            NavigationIconResourceId = resId;
            NavigationVisible = resId != 0 || NavigationVisible;
        }

        public void SetNavigationIcon(Drawable icon)
        {
            // Only records the resource id and leaves NavigationVisible as it was; the AndroidX
            // Toolbar shows the navigation button for a non-null icon and removes it for null.
            NavigationIconResourceId = icon?.ResourceId ?? 0;
        }

        public void SetTitleTextColor(Color color)
        {
            TitleTextColor = color;
        }

        /// <summary>
        /// Empty in this stub; the AndroidX Toolbar sets the subtitle's text color.
        /// </summary>
        public void SetSubtitleTextColor(Color color)
        {
        }

        public void SetNavigationOnClickListener(View.IOnClickListener listener)
        {
            NavigationHandler = listener == null ? null : () => listener.OnClick(this);
        }

        /// <summary>Host: the user taps the navigation (home/up) button.</summary>
        public bool PerformNavigationClick()
        {
            if (navigationClick != null)
            {
                navigationClick(this, new NavigationClickEventArgs(this));
                return true;
            }
            if (NavigationHandler != null)
            {
                NavigationHandler();
                return true;
            }
            return false;
        }

        public class NavigationClickEventArgs : EventArgs
        {
            public NavigationClickEventArgs(View view)
            {
                View = view;
            }

            public View View { get; }
        }
    }

    public class SwitchCompat : CompoundButton
    {
        public SwitchCompat(Context context) : base(context)
        {
        }

        public SwitchCompat(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public SwitchCompat(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }
    }

    public class AppCompatTextView : TextView
    {
        public AppCompatTextView(Context context) : base(context)
        {
        }

        public AppCompatTextView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public AppCompatTextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }
    }
}

namespace AndroidX.CardView.Widget
{
    public class CardView : FrameLayout
    {
        public CardView(Context context) : base(context)
        {
        }

        public CardView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public CardView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        public float CardElevation { get; set; }

        public float Radius { get; set; }

        public void SetCardBackgroundColor(Color color)
        {
            SetBackgroundColor(color);
        }
    }
}

namespace AndroidX.CoordinatorLayout.Widget
{
    public class CoordinatorLayout : ViewGroup
    {
        public CoordinatorLayout(Context context) : base(context)
        {
        }

        public CoordinatorLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public CoordinatorLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams()
        {
            return new LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
        }

        public override ViewGroup.LayoutParams GenerateLayoutParams(IAttributeSet attrs)
        {
            return new LayoutParams(Context, attrs);
        }

        protected override ViewGroup.LayoutParams GenerateLayoutParams(ViewGroup.LayoutParams p)
        {
            return p is LayoutParams lp ? lp : new LayoutParams(p);
        }

        protected override bool CheckLayoutParams(ViewGroup.LayoutParams p)
        {
            return p is LayoutParams;
        }

        /// <summary>Tells the behaviours of the children that depend on the changed view (stand-in: called by the host
        /// or by views that move, e.g. a snackbar appearing).</summary>
        public void DispatchDependentViewsChanged(View view)
        {
            for (int i = 0; i < ChildCount; i++)
            {
                var child = GetChildAt(i);
                if (child != view && child.LayoutParameters is LayoutParams lp && lp.Behavior != null && lp.Behavior.LayoutDependsOn(this, child, view))
                {
                    lp.Behavior.OnDependentViewChanged(this, child, view);
                }
            }
        }

        public new class LayoutParams : ViewGroup.MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public LayoutParams(ViewGroup.LayoutParams p) : base(p)
            {
            }

            public LayoutParams(Context c, IAttributeSet attrs) : base(c, attrs)
            {
                string behavior = attrs?.GetAttributeValue(null, "layout_behavior");
                if (!string.IsNullOrEmpty(behavior))
                {
                    // A name that matches no type leaves Behavior null, and a type without a
                    // (Context, IAttributeSet) constructor is built with its parameterless one;
                    // CoordinatorLayout throws a RuntimeException in both cases.
                    var type = FindBehaviorType(behavior);
                    if (type != null)
                    {
                        var ctor = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
                        Behavior = ctor != null
                            ? (Behavior)ctor.Invoke(new object[] { c, attrs })
                            : (Behavior)Activator.CreateInstance(type);
                    }
                }
                // layout_gravity, layout_anchor and layout_anchorGravity are not read, so Gravity
                // stays 0 and AnchorId stays NoId; CoordinatorLayout takes them from the XML.
                Gravity = 0;
            }

            private static Type FindBehaviorType(string name)
            {
                if (name.StartsWith("@string/", StringComparison.Ordinal))
                {
                    name = LayoutInflater.ResolveString(name);
                }
                name = name.Replace('$', '.');
                if (name.StartsWith("com.google.android.material.", StringComparison.Ordinal))
                {
                    name = "Google.Android.Material." + name.Substring("com.google.android.material.".Length);
                }
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (a.IsDynamic)
                    {
                        continue;
                    }
                    Type[] types;
                    try
                    {
                        types = a.GetTypes();
                    }
                    catch (System.Reflection.ReflectionTypeLoadException e)
                    {
                        types = e.Types.Where(t => t != null).ToArray();
                    }
                    foreach (var t in types)
                    {
                        if (typeof(Behavior).IsAssignableFrom(t) && string.Equals(t.FullName?.Replace('+', '.'), name, StringComparison.OrdinalIgnoreCase))
                        {
                            return t;
                        }
                    }
                }
                return null;
            }

            public Behavior Behavior { get; set; }

            public int Gravity;

            public int AnchorId { get; set; } = View.NoId;
        }

        public abstract class Behavior : Java.Lang.Object
        {
            protected Behavior()
            {
            }

            protected Behavior(Context context, IAttributeSet attrs)
            {
            }

            protected Behavior(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
            {
            }

            public virtual bool LayoutDependsOn(CoordinatorLayout parent, Java.Lang.Object child, View dependency) => false;

            public virtual bool OnDependentViewChanged(CoordinatorLayout parent, Java.Lang.Object child, View dependency) => false;

            public virtual bool OnInterceptTouchEvent(CoordinatorLayout parent, Java.Lang.Object child, MotionEvent ev) => false;

            public virtual bool OnTouchEvent(CoordinatorLayout parent, Java.Lang.Object child, MotionEvent ev) => false;

            public virtual bool OnStartNestedScroll(CoordinatorLayout coordinatorLayout, Java.Lang.Object child, View directTargetChild, View target, int axes, int type) => false;

            public virtual void OnNestedPreScroll(CoordinatorLayout coordinatorLayout, Java.Lang.Object child, View target, int dx, int dy, int[] consumed, int type)
            {
            }

            public virtual void OnStopNestedScroll(CoordinatorLayout coordinatorLayout, Java.Lang.Object child, View target, int type)
            {
            }

            public virtual bool OnNestedPreFling(CoordinatorLayout coordinatorLayout, Java.Lang.Object child, View target, float velocityX, float velocityY) => false;

            public virtual bool OnLayoutChild(CoordinatorLayout parent, Java.Lang.Object child, int layoutDirection) => false;
        }
    }
}

namespace AndroidX.DrawerLayout.Widget
{
    /// <summary>A layout with a content child and drawer children (layout_gravity start/end); opening and closing is
    /// immediate and raises DrawerOpened/DrawerClosed.</summary>
    public class DrawerLayout : ViewGroup
    {
        private readonly HashSet<int> open = new HashSet<int>();

        public DrawerLayout(Context context) : base(context)
        {
        }

        public DrawerLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public DrawerLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        public event EventHandler<DrawerClosedEventArgs> DrawerClosed;

        public event EventHandler<DrawerOpenedEventArgs> DrawerOpened;

        private static int Side(int gravity)
        {
            const int left = (int)GravityFlags.Left, right = (int)GravityFlags.Right;
            if (gravity == (int)GravityFlags.Start || (gravity & left) == left && (gravity & right) != right)
            {
                return (int)GravityFlags.Start;
            }
            return (int)GravityFlags.End;
        }

        /// <summary>The drawer child for a side (by its layout_gravity), or null.</summary>
        public View FindDrawer(int gravity)
        {
            int side = Side(gravity);
            for (int i = 0; i < ChildCount; i++)
            {
                var child = GetChildAt(i);
                string g = (child.LayoutParameters as LayoutParams)?.GravityText;
                if (g == null)
                {
                    continue;
                }
                bool start = g.Contains("start") || g.Contains("left");
                if ((side == (int)GravityFlags.Start) == start)
                {
                    return child;
                }
            }
            return null;
        }

        public bool IsDrawerOpen(int gravity) => open.Contains(Side(gravity));

        public bool IsDrawerOpen(View drawer) => open.Count > 0 && (drawer == FindDrawer((int)GravityFlags.Start) ? open.Contains((int)GravityFlags.Start) : open.Contains((int)GravityFlags.End));

        public void OpenDrawer(int gravity)
        {
            int side = Side(gravity);
            if (open.Add(side))
            {
                var drawer = FindDrawer(side);
                DrawerOpened?.Invoke(this, new DrawerOpenedEventArgs(drawer));
            }
        }

        public void OpenDrawer(int gravity, bool animate) => OpenDrawer(gravity);

        public void CloseDrawer(int gravity)
        {
            int side = Side(gravity);
            if (open.Remove(side))
            {
                var drawer = FindDrawer(side);
                DrawerClosed?.Invoke(this, new DrawerClosedEventArgs(drawer));
            }
        }

        public void CloseDrawer(View drawer)
        {
            CloseDrawer(drawer == FindDrawer((int)GravityFlags.Start) ? (int)GravityFlags.Start : (int)GravityFlags.End);
        }

        public void CloseDrawers()
        {
            CloseDrawer((int)GravityFlags.Start);
            CloseDrawer((int)GravityFlags.End);
        }

        /// <summary>
        /// Empty in this stub; DrawerLayout uses the mode to lock the drawers open or closed
        /// against the user's swipes.
        /// </summary>
        public void SetDrawerLockMode(int lockMode)
        {
        }

        public override ViewGroup.LayoutParams GenerateLayoutParams(IAttributeSet attrs)
        {
            return new LayoutParams(Context, attrs);
        }

        public new class LayoutParams : ViewGroup.MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public LayoutParams(Context c, IAttributeSet attrs) : base(c, attrs)
            {
                GravityText = attrs?.GetAttributeValue(null, "layout_gravity");
            }

            internal string GravityText { get; }
        }

        public class DrawerClosedEventArgs : EventArgs
        {
            public DrawerClosedEventArgs(View drawerView)
            {
                DrawerView = drawerView;
            }

            public View DrawerView { get; }
        }

        public class DrawerOpenedEventArgs : EventArgs
        {
            public DrawerOpenedEventArgs(View drawerView)
            {
                DrawerView = drawerView;
            }

            public View DrawerView { get; }
        }
    }
}

namespace AndroidX.Interpolator.View.Animation
{
    using Android.Views.Animations;

    /// <summary>
    /// These classes add no easing curve of their own; each AndroidX interpolator maps time through
    /// its own fixed curve.
    /// </summary>
    public class FastOutLinearInInterpolator : BaseInterpolator
    {
    }

    public class LinearOutSlowInInterpolator : BaseInterpolator
    {
    }

    public class FastOutSlowInInterpolator : BaseInterpolator
    {
    }
}
