// Stand-in for Android.App.Activity and Android.App.Application of the Android platform (Mono.Android).
// Lifecycle calls come from the stand-in's activity manager (ActivityManagerStandIn), in Android's order.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    public class Application : ContextWrapper
    {
        public Application() : base(null)
        {
        }

        protected Application(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        /// <summary>The application context (set by the stand-in when the app starts).</summary>
        public static Context Context => ActivityManagerStandIn.ApplicationContext;

        public override Context ApplicationContext => this;

        /// <summary>
        /// Returns the application itself in this stub, unlike Android, where an Application's base
        /// context is the platform context it wraps.
        /// </summary>
        public override Context BaseContext => this;

        public virtual void OnCreate()
        {
        }

        public virtual void OnTerminate()
        {
        }

        public virtual void OnLowMemory()
        {
        }

        public virtual void OnConfigurationChanged(Configuration newConfig)
        {
        }
    }

    internal enum ActivityState
    {
        Initialized,
        Created,
        Started,
        Resumed,
        Paused,
        Stopped,
        Destroyed,
    }

    public class Activity : ContextThemeWrapper
    {
        private Window window;
        private Menu optionsMenu;
        private bool menuInvalidated;
        private string title;

        public Activity()
        {
        }

        protected Activity(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        #region stand-in bookkeeping

        internal ActivityState State { get; set; } = ActivityState.Initialized;

        internal Activity ResultTo { get; set; }

        internal int RequestCode { get; set; } = -1;

        internal Result ResultCode { get; private set; } = Result.Canceled;

        internal Intent ResultData { get; private set; }

        internal readonly List<Action> PendingResults = new List<Action>();

        internal readonly List<Intent> PendingNewIntents = new List<Intent>();

        internal Bundle SavedState { get; set; }

        internal ActivityFlags LaunchFlags { get; set; }

        /// <summary>The options menu as last created by OnCreateOptionsMenu (null before, or when it returned false).</summary>
        public IMenu OptionsMenu => optionsMenu;

        internal ActivityAttribute Attribute => (ActivityAttribute)System.Attribute.GetCustomAttribute(GetType(), typeof(ActivityAttribute), true);

        /// <summary>Creates (or re-creates) the options menu: OnCreateOptionsMenu, then OnPrepareOptionsMenu.</summary>
        public void CreateOptionsMenu()
        {
            menuInvalidated = false;
            var menu = new Menu();
            if (OnCreateOptionsMenu(menu) && OnPrepareOptionsMenu(menu))
            {
                optionsMenu = menu;
            }
            else
            {
                optionsMenu = menu.Size() > 0 ? menu : null;
            }
        }

        internal void PostCreateOptionsMenu()
        {
            if (menuInvalidated)
            {
                return;
            }
            menuInvalidated = true;
            Looper.MainLooper.Enqueue(() =>
            {
                if (menuInvalidated && State != ActivityState.Destroyed)
                {
                    CreateOptionsMenu();
                }
            }, 0);
        }

        #endregion

        #region properties

        public Intent Intent { get; set; }

        public Application Application => ActivityManagerStandIn.Application;

        public Window Window => window ??= new Window(this);

        public IWindowManager WindowManager { get; } = new WindowManagerImpl();

        public LayoutInflater LayoutInflater => LayoutInflater.From(this);

        public MenuInflater MenuInflater => new MenuInflater(this);

        public FragmentManager FragmentManager { get; private set; }

        public bool IsFinishing { get; internal set; }

        public bool IsDestroyed => State == ActivityState.Destroyed;

        public bool IsChangingConfigurations { get; internal set; }

        /// <summary>
        /// Only stored in this stub; on Android, setting it can rotate the screen and re-create the
        /// activity.
        /// </summary>
        public ScreenOrientation RequestedOrientation { get; set; } = ScreenOrientation.Unspecified;

        public View CurrentFocus => window?.CurrentFocus;

        public ComponentName ComponentName => new ComponentName(this, GetType());

        public ComponentName CallingActivity => ResultTo == null ? null : new ComponentName(this, ResultTo.GetType());

        /// <summary>
        /// Follows the resumed state in this stub; on Android a dialog or other window over a
        /// resumed activity takes the focus from it.
        /// </summary>
        public bool HasWindowFocus => State == ActivityState.Resumed;

        public string Title
        {
            get => title ?? Attribute?.Label ?? PackageManager.Manifest.Label;
            set
            {
                title = value;
                OnTitleChanged(value);
            }
        }

        public Java.Lang.ICharSequence TitleFormatted
        {
            get => Title == null ? null : new Java.Lang.String(Title);
            set => Title = value?.ToString();
        }

        public void SetTitle(int titleId)
        {
            Title = Resources.GetString(titleId);
        }

        protected virtual void OnTitleChanged(string newTitle)
        {
        }

        /// <summary>
        /// Does nothing in this stub; on Android it sets the activity's theme.
        /// </summary>
        public override void SetTheme(int resid)
        {
        }

        #endregion

        #region content

        public virtual void SetContentView(int layoutResID)
        {
            Window.SetContentView(layoutResID);
            OnContentChanged();
        }

        public virtual void SetContentView(View view)
        {
            Window.SetContentView(view);
            OnContentChanged();
        }

        public virtual void SetContentView(View view, ViewGroup.LayoutParams @params)
        {
            Window.SetContentView(view, @params);
            OnContentChanged();
        }

        public virtual void AddContentView(View view, ViewGroup.LayoutParams @params)
        {
            Window.EnsureDecor();
            Window.ContentParent.AddView(view, @params);
        }

        public virtual void OnContentChanged()
        {
        }

        public View FindViewById(int id)
        {
            return Window.FindViewById(id);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return Window.FindViewById<T>(id);
        }

        #endregion

        #region threads

        /// <summary>Runs the action at once on the main thread, else queues it there.</summary>
        public void RunOnUiThread(Action action)
        {
            Looper.MainLooper.RunOrPost(action);
        }

        public void RunOnUiThread(Java.Lang.IRunnable action)
        {
            RunOnUiThread(action.Run);
        }

        #endregion

        #region navigation

        public override void StartActivity(Intent intent)
        {
            ActivityManagerStandIn.StartActivity(this, intent, -1, null);
        }

        public override void StartActivity(Intent intent, Bundle options)
        {
            // The options bundle is ignored in this stub; Android applies it, for example for
            // launch animations.
            StartActivity(intent);
        }

        public virtual void StartActivityForResult(Intent intent, int requestCode)
        {
            ActivityManagerStandIn.StartActivity(this, intent, requestCode, null);
        }

        public virtual void StartActivityForResult(Intent intent, int requestCode, Bundle options)
        {
            // The options bundle is ignored here as well, unlike Android.
            StartActivityForResult(intent, requestCode);
        }

        public void SetResult(Result resultCode)
        {
            ResultCode = resultCode;
            ResultData = null;
        }

        public void SetResult(Result resultCode, Intent data)
        {
            ResultCode = resultCode;
            ResultData = data;
        }

        public virtual void Finish()
        {
            ActivityManagerStandIn.Finish(this);
        }

        public void FinishAndRemoveTask()
        {
            // Only finishes the activity in this stub; Android also removes its task from the
            // recent tasks.
            Finish();
        }

        public void FinishAffinity()
        {
            ActivityManagerStandIn.FinishAffinity(this);
        }

        public void FinishActivity(int requestCode)
        {
            ActivityManagerStandIn.FinishActivity(this, requestCode);
        }

        public bool MoveTaskToBack(bool nonRoot)
        {
            // The nonRoot argument is ignored and true is always returned; on Android, with
            // nonRoot false, a non-root activity moves nothing and gets false.
            ActivityManagerStandIn.MoveToBackground();
            return true;
        }

        public void Recreate()
        {
            Looper.MainLooper.Enqueue(() => ActivityManagerStandIn.Recreate(this), 0);
        }

        public virtual void InvalidateOptionsMenu()
        {
            menuInvalidated = false;
            PostCreateOptionsMenu();
        }

        public void RequestPermissions(string[] permissions, int requestCode)
        {
            // No permission prompt is shown in this stub: every entry of the result array keeps
            // the default value of Permission and is delivered on the next main loop turn.
            Looper.MainLooper.Enqueue(() =>
            {
                var results = new Permission[permissions.Length];
                OnRequestPermissionsResult(requestCode, permissions, results);
            }, 0);
        }

        public virtual bool ShouldShowRequestPermissionRationale(string permission)
        {
            // Always false in this stub; Android gives true after the user has denied the
            // permission once without choosing not to be asked again.
            return false;
        }

        #endregion

        #region lifecycle (overridden by the app)

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnPostCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnRestart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPostResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        protected virtual void OnSaveInstanceState(Bundle outState)
        {
        }

        protected virtual void OnRestoreInstanceState(Bundle savedInstanceState)
        {
        }

        protected virtual void OnUserLeaveHint()
        {
        }

        public virtual void OnConfigurationChanged(Configuration newConfig)
        {
        }

        public virtual void OnBackPressed()
        {
            if (FragmentManager != null && FragmentManager.PopBackStackImmediate())
            {
                return;
            }
            Finish();
        }

        public virtual bool OnCreateOptionsMenu(IMenu menu)
        {
            return true;
        }

        public virtual bool OnPrepareOptionsMenu(IMenu menu)
        {
            return true;
        }

        public virtual bool OnOptionsItemSelected(IMenuItem item)
        {
            return FragmentManager != null && FragmentManager.DispatchOptionsItemSelected(item);
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }

        public virtual bool DispatchTouchEvent(MotionEvent ev)
        {
            var decor = Window.DecorView;
            return decor.DispatchTouchEvent(ev) || OnTouchEvent(ev);
        }

        public virtual bool OnTouchEvent(MotionEvent e)
        {
            return false;
        }

        public virtual bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            // Back runs OnBackPressed on key down in this stub; on Android, onKeyDown starts
            // tracking the key and onKeyUp calls onBackPressed.
            if (keyCode == Keycode.Back)
            {
                OnBackPressed();
                return true;
            }
            return false;
        }

        public virtual void OnWindowFocusChanged(bool hasFocus)
        {
        }

        public virtual void OnAttachedToWindow()
        {
        }

        #endregion

        #region performed by the activity manager

        internal virtual void PerformCreate(Bundle savedInstanceState)
        {
            FragmentManager = new FragmentManager(this);
            State = ActivityState.Created;
            OnCreate(savedInstanceState);
            // OnRestoreInstanceState and OnPostCreate run here, before OnStart, in this stub; on
            // Android both come after onStart.
            if (savedInstanceState != null && !IsFinishing)
            {
                OnRestoreInstanceState(savedInstanceState);
            }
            if (!IsFinishing)
            {
                OnPostCreate(savedInstanceState);
            }
            Window.EnsureDecor();
            Window.DecorView.AttachedTo = this;
            Window.DecorView.DispatchAttached(true);
        }

        internal virtual void PerformStart()
        {
            OnStart();
            State = ActivityState.Started;
            ExecutePendingFragmentWork();
            FragmentManager?.DispatchStart();
        }

        internal void PerformRestart()
        {
            OnRestart();
            PerformStart();
        }

        internal virtual void PerformResume()
        {
            OnResume();
            State = ActivityState.Resumed;
            FragmentManager?.DispatchResume();
            ExecutePendingFragmentWork();
            OnPostResume();
            if (optionsMenu == null)
            {
                PostCreateOptionsMenu();
            }
            window?.DecorView.ViewTreeObserver.ScheduleGlobalLayout();
        }

        internal virtual void PerformPause()
        {
            FragmentManager?.DispatchPause();
            OnPause();
            State = ActivityState.Paused;
        }

        internal virtual void PerformStop()
        {
            FragmentManager?.DispatchStop();
            OnStop();
            State = ActivityState.Stopped;
        }

        internal virtual void PerformDestroy()
        {
            FragmentManager?.DispatchDestroy();
            OnDestroy();
            State = ActivityState.Destroyed;
            if (window != null)
            {
                window.DecorView.DispatchAttached(false);
                window.DecorView.AttachedTo = null;
            }
        }

        internal Bundle PerformSaveInstanceState()
        {
            var b = new Bundle();
            OnSaveInstanceState(b);
            return b;
        }

        internal void OnUserLeaveHintInternal()
        {
            OnUserLeaveHint();
        }

        internal void PerformNewIntent(Intent intent)
        {
            OnNewIntent(intent);
        }

        internal void PerformActivityResult(int requestCode, Result resultCode, Intent data)
        {
            OnActivityResult(requestCode, resultCode, data);
        }

        internal void PerformConfigurationChanged(Configuration config)
        {
            OnConfigurationChanged(config);
        }

        internal virtual void ExecutePendingFragmentWork()
        {
            FragmentManager?.ExecutePendingTransactions();
        }

        #endregion
    }
}
