// Stand-in for the rest of Android.Views of the Android platform (Mono.Android): ContextThemeWrapper, MotionEvent,
// KeyEvent, Keycode, GestureDetector, ViewTreeObserver, ViewPropertyAnimator, Window, IWindowManager, Display,
// gravity/window flags, TextureView, Surface. Plain records; animations end at once (on the main looper).
using System;
using System.Collections.Generic;
using Android.Animation;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;

namespace Android.Views
{
    public class ContextThemeWrapper : ContextWrapper
    {
        public ContextThemeWrapper() : base(null)
        {
        }

        /// <summary>
        /// themeResId is ignored and no theme is applied, unlike Android.
        /// </summary>
        public ContextThemeWrapper(Context @base, int themeResId) : base(@base)
        {
        }

        protected ContextThemeWrapper(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }
    }

    [Flags]
    public enum GravityFlags
    {
        NoGravity = 0,
        Top = 48,
        Bottom = 80,
        Left = 3,
        Right = 5,
        CenterVertical = 16,
        FillVertical = 112,
        CenterHorizontal = 1,
        FillHorizontal = 7,
        Center = 17,
        Fill = 119,
        Start = 8388611,
        End = 8388613,
    }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3,
        Outside = 4,
        PointerDown = 5,
        PointerUp = 6,
        Mask = 255,
    }

    public sealed class MotionEvent : Java.Lang.Object
    {
        private MotionEvent(MotionEventActions action, float x, float y)
        {
            Action = action;
            x0 = x;
            y0 = y;
            RawX = x;
            RawY = y;
            EventTime = Android.OS.SystemClock.UptimeMillis();
            DownTime = EventTime;
        }

        private readonly float x0;
        private readonly float y0;

        /// <summary>Creates an event at (x, y) (view coordinates; raw coordinates the same).</summary>
        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState)
        {
            return new MotionEvent(action, x, y) { DownTime = downTime, EventTime = eventTime };
        }

        public MotionEventActions Action { get; }

        public MotionEventActions ActionMasked => Action & MotionEventActions.Mask;

        /// <summary>
        /// There is always one pointer: ActionIndex is 0, and GetX, GetY and GetPointerId ignore
        /// the index, where Android throws for an index it does not hold.
        /// </summary>
        public int ActionIndex => 0;

        public float RawX { get; set; }

        public float RawY { get; set; }

        public int PointerCount => 1;

        public long DownTime { get; private set; }

        public long EventTime { get; private set; }

        public float GetX() => x0;

        public float GetY() => y0;

        public float GetX(int pointerIndex) => x0;

        public float GetY(int pointerIndex) => y0;

        public int GetPointerId(int pointerIndex) => 0;

        public void Recycle()
        {
        }
    }

    public enum Keycode
    {
        Unknown = 0,
        Back = 4,
        Enter = 66,
        Del = 67,
        Menu = 82,
        Search = 84,
        Tab = 61,
    }

    public enum KeyEventActions
    {
        Down = 0,
        Up = 1,
        Multiple = 2,
    }

    public class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(KeyEventActions action, Keycode code)
        {
            Action = action;
            KeyCode = code;
        }

        public KeyEventActions Action { get; }

        public Keycode KeyCode { get; }
    }

    public class GestureDetector : Java.Lang.Object
    {
        private readonly IOnGestureListener listener;
        private MotionEvent down;

        public GestureDetector(Context context, IOnGestureListener listener)
        {
            this.listener = listener;
        }

        public GestureDetector(IOnGestureListener listener)
        {
            this.listener = listener;
        }

        /// <summary>Down then Up close by is a single tap: OnDown, OnSingleTapUp, then OnSingleTapConfirmed.</summary>
        public bool OnTouchEvent(MotionEvent ev)
        {
            switch (ev.ActionMasked)
            {
                case MotionEventActions.Down:
                    down = ev;
                    return listener.OnDown(ev);
                case MotionEventActions.Up:
                    bool handled = false;
                    // A fixed 24 is the slop here, where Android uses the device's touch slop,
                    // confirms a single tap only after the double-tap timeout passes, and calls
                    // OnFling only above a minimum velocity; velocities here are always 0.
                    if (down != null && Math.Abs(ev.GetX() - down.GetX()) < 24 && Math.Abs(ev.GetY() - down.GetY()) < 24)
                    {
                        handled = listener.OnSingleTapUp(ev);
                        if (listener is IOnDoubleTapListener d)
                        {
                            handled |= d.OnSingleTapConfirmed(ev);
                        }
                    }
                    else if (down != null)
                    {
                        handled = listener.OnFling(down, ev, 0, 0);
                    }
                    down = null;
                    return handled;
                case MotionEventActions.Move:
                    // Every move while a down is held counts as a scroll, with distances of 0,
                    // where Android waits for the slop and passes the distance moved; OnShowPress
                    // and OnLongPress are never called.
                    return down != null && listener.OnScroll(down, ev, 0, 0);
            }
            return false;
        }

        public interface IOnGestureListener : IJavaObject
        {
            bool OnDown(MotionEvent e);
            bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY);
            void OnLongPress(MotionEvent e);
            bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY);
            void OnShowPress(MotionEvent e);
            bool OnSingleTapUp(MotionEvent e);
        }

        public interface IOnDoubleTapListener : IJavaObject
        {
            bool OnDoubleTap(MotionEvent e);
            bool OnDoubleTapEvent(MotionEvent e);
            bool OnSingleTapConfirmed(MotionEvent e);
        }

        public class SimpleOnGestureListener : Java.Lang.Object, IOnGestureListener, IOnDoubleTapListener
        {
            public SimpleOnGestureListener()
            {
            }

            public virtual bool OnDown(MotionEvent e) => false;
            public virtual bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY) => false;
            public virtual void OnLongPress(MotionEvent e)
            {
            }
            public virtual bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY) => false;
            public virtual void OnShowPress(MotionEvent e)
            {
            }
            public virtual bool OnSingleTapUp(MotionEvent e) => false;
            public virtual bool OnDoubleTap(MotionEvent e) => false;
            public virtual bool OnDoubleTapEvent(MotionEvent e) => false;
            public virtual bool OnSingleTapConfirmed(MotionEvent e) => false;
        }
    }

    /// <summary>Two-finger scaling; the stand-in's touch input has one pointer, so the host scales through
    /// DispatchScale(factor, focusX, focusY).</summary>
    public class ScaleGestureDetector : Java.Lang.Object
    {
        private readonly IOnScaleGestureListener listener;

        public ScaleGestureDetector(Context context, IOnScaleGestureListener listener)
        {
            this.listener = listener;
        }

        public float ScaleFactor { get; private set; } = 1f;

        public float FocusX { get; private set; }

        public float FocusY { get; private set; }

        public bool IsInProgress { get; private set; }

        public bool OnTouchEvent(MotionEvent e)
        {
            return false;
        }

        /// <summary>Stand-in: one whole scale gesture (begin, scale, end).</summary>
        public void DispatchScale(float factor, float focusX, float focusY)
        {
            ScaleFactor = factor;
            FocusX = focusX;
            FocusY = focusY;
            IsInProgress = true;
            if (listener.OnScaleBegin(this))
            {
                listener.OnScale(this);
            }
            IsInProgress = false;
            listener.OnScaleEnd(this);
        }

        public interface IOnScaleGestureListener : IJavaObject
        {
            bool OnScale(ScaleGestureDetector detector);
            bool OnScaleBegin(ScaleGestureDetector detector);
            void OnScaleEnd(ScaleGestureDetector detector);
        }

        public class SimpleOnScaleGestureListener : Java.Lang.Object, IOnScaleGestureListener
        {
            public virtual bool OnScale(ScaleGestureDetector detector) => false;

            public virtual bool OnScaleBegin(ScaleGestureDetector detector) => true;

            public virtual void OnScaleEnd(ScaleGestureDetector detector)
            {
            }
        }
    }

    public sealed class ViewTreeObserver : Java.Lang.Object
    {
        private readonly List<IOnGlobalLayoutListener> globalLayout = new List<IOnGlobalLayoutListener>();
        private readonly List<IOnScrollChangedListener> scrollChanged = new List<IOnScrollChangedListener>();

        /// <summary>
        /// This is always true, where Android reports false once an observer is no longer valid.
        /// </summary>
        public bool IsAlive => true;

        private bool layoutScheduled;

        public void AddOnGlobalLayoutListener(IOnGlobalLayoutListener listener)
        {
            globalLayout.Add(listener);
            ScheduleGlobalLayout();
        }

        /// <summary>Runs the global layout listeners from the main queue once (if any are registered).</summary>
        internal void ScheduleGlobalLayout()
        {
            if (layoutScheduled || globalLayout.Count == 0)
            {
                return;
            }
            layoutScheduled = true;
            Android.OS.Looper.MainLooper.Enqueue(() =>
            {
                layoutScheduled = false;
                DispatchOnGlobalLayout();
            }, 16);
        }

        public void RemoveOnGlobalLayoutListener(IOnGlobalLayoutListener victim)
        {
            globalLayout.Remove(victim);
        }

        public void RemoveGlobalOnLayoutListener(IOnGlobalLayoutListener victim)
        {
            globalLayout.Remove(victim);
        }

        public void AddOnScrollChangedListener(IOnScrollChangedListener listener)
        {
            scrollChanged.Add(listener);
        }

        public void RemoveOnScrollChangedListener(IOnScrollChangedListener victim)
        {
            scrollChanged.Remove(victim);
        }

        /// <summary>Stand-in: called after a tree is laid out (content set, activity resumed, views added).</summary>
        public void DispatchOnGlobalLayout()
        {
            foreach (var l in globalLayout.ToArray())
            {
                l.OnGlobalLayout();
            }
        }

        public void DispatchOnScrollChanged()
        {
            foreach (var l in scrollChanged.ToArray())
            {
                l.OnScrollChanged();
            }
        }

        internal void MergeFrom(ViewTreeObserver other)
        {
            globalLayout.AddRange(other.globalLayout);
            scrollChanged.AddRange(other.scrollChanged);
        }

        public interface IOnGlobalLayoutListener : IJavaObject
        {
            void OnGlobalLayout();
        }

        public interface IOnScrollChangedListener : IJavaObject
        {
            void OnScrollChanged();
        }
    }

    /// <summary>Records the target values; they are applied (and the listener told) on the main looper after the duration.</summary>
    public sealed class ViewPropertyAnimator : Java.Lang.Object
    {
        private readonly View view;
        private readonly List<Action<View>> pending = new List<Action<View>>();
        private Animator.IAnimatorListener listener;
        private bool scheduled;

        internal ViewPropertyAnimator(View view)
        {
            this.view = view;
        }

        public long Duration { get; private set; } = 300;

        private ViewPropertyAnimator Add(Action<View> apply)
        {
            pending.Add(apply);
            Schedule();
            return this;
        }

        private void Schedule()
        {
            if (!scheduled)
            {
                scheduled = true;
                Android.OS.Looper.MainLooper.Enqueue(Run, 0);
            }
        }

        private void Run()
        {
            scheduled = false;
            var actions = pending.ToArray();
            pending.Clear();
            var l = listener;
            // The listener gets null in place of an Animator, and the start callback fires when
            // Run executes.
            l?.OnAnimationStart(null);
            Android.OS.Looper.MainLooper.Enqueue(() =>
            {
                foreach (var a in actions)
                {
                    a(view);
                }
                l?.OnAnimationEnd(null);
            }, Duration);
        }

        public ViewPropertyAnimator Alpha(float value) => Add(v => v.Alpha = value);
        public ViewPropertyAnimator Rotation(float value) => Add(v => v.Rotation = value);
        public ViewPropertyAnimator RotationBy(float value) => Add(v => v.Rotation += value);
        public ViewPropertyAnimator TranslationX(float value) => Add(v => v.TranslationX = value);
        public ViewPropertyAnimator TranslationY(float value) => Add(v => v.TranslationY = value);
        public ViewPropertyAnimator TranslationYBy(float value) => Add(v => v.TranslationY += value);
        public ViewPropertyAnimator ScaleX(float value) => Add(v => v.ScaleX = value);
        public ViewPropertyAnimator ScaleY(float value) => Add(v => v.ScaleY = value);
        public ViewPropertyAnimator X(float value) => Add(v => v.SetX(value));
        public ViewPropertyAnimator Y(float value) => Add(v => v.SetY(value));

        public ViewPropertyAnimator SetDuration(long duration)
        {
            Duration = duration;
            return this;
        }

        /// <summary>
        /// The start delay and the interpolator are ignored: values jump to their targets when
        /// Duration ends, where Android delays and eases them.
        /// </summary>
        public ViewPropertyAnimator SetStartDelay(long delay)
        {
            return this;
        }

        public ViewPropertyAnimator SetInterpolator(ITimeInterpolator interpolator)
        {
            return this;
        }

        public ViewPropertyAnimator SetListener(Animator.IAnimatorListener listener)
        {
            this.listener = listener;
            return this;
        }

        public ViewPropertyAnimator WithEndAction(Action action)
        {
            return Add(v => action());
        }

        public void Start()
        {
            Schedule();
        }

        /// <summary>
        /// Only values not yet handed to Run are dropped; a batch already waiting out its duration
        /// still applies, and no cancel callback fires, unlike Android.
        /// </summary>
        public void Cancel()
        {
            pending.Clear();
        }
    }

    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 128,
        Fullscreen = 1024,
        Secure = 8192,
        DrawsSystemBarBackgrounds = unchecked((int)0x80000000),
        TranslucentStatus = 67108864,
        LayoutNoLimits = 512,
    }

    public enum SoftInput
    {
        AdjustUnspecified = 0,
        AdjustResize = 16,
        AdjustPan = 32,
        AdjustNothing = 48,
        StateHidden = 2,
        StateAlwaysHidden = 3,
        StateVisible = 4,
        StateAlwaysVisible = 5,
    }

    public class WindowManagerLayoutParams : ViewGroup.LayoutParams
    {
        public WindowManagerLayoutParams() : base(MatchParent, MatchParent)
        {
        }

        public int WindowAnimations;
        public WindowManagerFlags Flags;
        public GravityFlags Gravity;
        public float DimAmount;
        public SoftInput SoftInputMode;
        public int X;
        public int Y;
    }

    public class Window : Java.Lang.Object
    {
        private readonly Context context;
        private View decorView;

        public Window(Context context)
        {
            this.context = context;
        }

        public Context Context => context;

        public WindowManagerLayoutParams Attributes { get; set; } = new WindowManagerLayoutParams();

        /// <summary>The top view of the window; its content root (id Android.Resource.Id.Content) holds the content view.</summary>
        public View DecorView
        {
            get
            {
                EnsureDecor();
                return decorView;
            }
        }

        internal ViewGroup ContentParent { get; private set; }

        internal void EnsureDecor()
        {
            if (decorView == null)
            {
                var decor = new DecorLayout(context);
                var content = new DecorLayout(context) { Id = Android.Resource.Id.Content };
                decor.AddView(content, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
                decorView = decor;
                ContentParent = content;
            }
        }

        public View FindViewById(int id) => DecorView.FindViewById(id);

        public T FindViewById<T>(int id) where T : View => DecorView.FindViewById<T>(id);

        public void SetContentView(View view)
        {
            SetContentView(view, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
        }

        public void SetContentView(View view, ViewGroup.LayoutParams @params)
        {
            EnsureDecor();
            ContentParent.RemoveAllViews();
            if (view != null)
            {
                ContentParent.AddView(view, @params ?? view.LayoutParameters ?? new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
            }
        }

        public void SetContentView(int layoutResID)
        {
            EnsureDecor();
            ContentParent.RemoveAllViews();
            LayoutInflater.From(context).Inflate(layoutResID, ContentParent, true);
        }

        public View CurrentFocus => DecorView.FindFocus();

        public WindowManagerFlags Flags => Attributes.Flags;

        public void AddFlags(WindowManagerFlags flags)
        {
            Attributes.Flags |= flags;
        }

        public void ClearFlags(WindowManagerFlags flags)
        {
            Attributes.Flags &= ~flags;
        }

        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask)
        {
            Attributes.Flags = (Attributes.Flags & ~mask) | (flags & mask);
        }

        public void SetSoftInputMode(SoftInput mode)
        {
            Attributes.SoftInputMode = mode;
        }

        public void SetLayout(int width, int height)
        {
            Attributes.Width = width;
            Attributes.Height = height;
        }

        public void SetGravity(GravityFlags gravity)
        {
            Attributes.Gravity = gravity;
        }

        /// <summary>
        /// Both background setters do nothing, where Android sets the decor view's background.
        /// </summary>
        public void SetBackgroundDrawable(Android.Graphics.Drawables.Drawable drawable)
        {
        }

        public void SetBackgroundDrawableResource(int resId)
        {
        }

        public void SetStatusBarColor(Color color)
        {
            StatusBarColor = color;
        }

        public int StatusBarColor { get; set; }

        public void SetWindowAnimations(int resId)
        {
            Attributes.WindowAnimations = resId;
        }

        /// <summary>Plain frame used for the decor and content roots.</summary>
        private sealed class DecorLayout : ViewGroup
        {
            public DecorLayout(Context context) : base(context)
            {
            }

            protected override void OnLayout(bool changed, int l, int t, int r, int b)
            {
            }
        }
    }

    public interface IWindowManager : IViewManager
    {
        Display DefaultDisplay { get; }
    }

    internal sealed class WindowManagerImpl : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new Display();

        /// <summary>
        /// The view methods do nothing, so no window is added, updated or removed, unlike Android's
        /// window manager.
        /// </summary>
        public void AddView(View view, ViewGroup.LayoutParams @params)
        {
        }

        public void RemoveView(View view)
        {
        }

        public void UpdateViewLayout(View view, ViewGroup.LayoutParams @params)
        {
        }
    }

    public enum SurfaceOrientation
    {
        Rotation0 = 0,
        Rotation90 = 1,
        Rotation180 = 2,
        Rotation270 = 3,
    }

    public class Display : Java.Lang.Object
    {
        public void GetMetrics(DisplayMetrics outMetrics)
        {
            outMetrics.SetTo(Android.Content.Res.Resources.Instance.DisplayMetrics);
        }

        /// <summary>
        /// This is the same as GetMetrics, where Android's real metrics also count the system
        /// decoration areas.
        /// </summary>
        public void GetRealMetrics(DisplayMetrics outMetrics)
        {
            GetMetrics(outMetrics);
        }

        public void GetSize(Point outSize)
        {
            var m = Android.Content.Res.Resources.Instance.DisplayMetrics;
            outSize.X = m.WidthPixels;
            outSize.Y = m.HeightPixels;
        }

        /// <summary>
        /// The rotation comes from the configuration: landscape always gives Rotation90 and
        /// anything else Rotation0, never 180 or 270, where Android reports the display's actual
        /// rotation.
        /// </summary>
        public SurfaceOrientation Rotation => Android.Content.Res.Resources.Instance.Configuration.Orientation == Android.Content.Res.Orientation.Landscape ? SurfaceOrientation.Rotation90 : SurfaceOrientation.Rotation0;

        public int Width => Android.Content.Res.Resources.Instance.DisplayMetrics.WidthPixels;

        public int Height => Android.Content.Res.Resources.Instance.DisplayMetrics.HeightPixels;
    }

    public class TextureView : View
    {
        public TextureView(Context context) : base(context)
        {
        }

        public TextureView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public TextureView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        public SurfaceTexture SurfaceTexture { get; set; }

        public ISurfaceTextureListener SurfaceTextureListener { get; set; }

        public bool IsAvailable => SurfaceTexture != null;

        public bool Opaque { get; private set; } = true;

        public void SetOpaque(bool opaque)
        {
            Opaque = opaque;
        }

        /// <summary>
        /// The transform is ignored, and GetBitmap always gives null, where Android applies the
        /// matrix and returns a bitmap once the surface is available.
        /// </summary>
        public void SetTransform(Matrix transform)
        {
        }

        public Bitmap GetBitmap(int width, int height) => null;

        public interface ISurfaceTextureListener : IJavaObject
        {
            void OnSurfaceTextureAvailable(SurfaceTexture surface, int width, int height);
            bool OnSurfaceTextureDestroyed(SurfaceTexture surface);
            void OnSurfaceTextureSizeChanged(SurfaceTexture surface, int width, int height);
            void OnSurfaceTextureUpdated(SurfaceTexture surface);
        }
    }

    public class Surface : Java.Lang.Object
    {
        public Surface(SurfaceTexture surfaceTexture)
        {
            SurfaceTexture = surfaceTexture;
        }

        public SurfaceTexture SurfaceTexture { get; }

        /// <summary>
        /// This is always true, even after Release, where Android reports false once the surface is
        /// released.
        /// </summary>
        public bool IsValid => true;

        public void Release()
        {
        }
    }
}
