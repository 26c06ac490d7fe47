// Stand-in for Android.Views.View of the Android platform (Mono.Android): a plain object tree node.
// It records id, visibility, enabled/focus state, tag, layout params, background, padding, position and size,
// and raises Click/LongClick/Touch/FocusChange the way Android's listeners do. There is no drawing and no real
// layout pass: sizes are whatever SetMeasuredDimension/Layout set. The host drives input through
// PerformClick(), PerformLongClick(), DispatchTouchEvent(MotionEvent) and RequestFocus().
using System;
using System.Collections.Generic;
using Android.Animation;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views.Animations;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8,
    }

    public interface IViewParent : IJavaObject
    {
        IViewParent Parent { get; }
        void RequestDisallowInterceptTouchEvent(bool disallowIntercept);
        void RequestLayout();
    }

    public class View : Java.Lang.Object
    {
        public const int NoId = -1;

        private static readonly int[] emptyState = new int[0];

        private Context context;
        private ViewStates visibility = ViewStates.Visible;
        private bool enabled = true;
        private bool focused;
        private EventHandler click;
        private EventHandler<LongClickEventArgs> longClick;
        private EventHandler<TouchEventArgs> touch;
        private IOnClickListener clickListener;
        private IOnLongClickListener longClickListener;
        private IOnTouchListener touchListener;
        private ViewTreeObserver ownObserver;
        private int left, top, right, bottom;
        private int measuredWidth, measuredHeight;
        private int[] drawableState;

        public View(Context context)
        {
            this.context = context;
        }

        public View(Context context, IAttributeSet attrs) : this(context)
        {
            ApplyXmlAttributes(attrs);
        }

        /// <summary>
        /// The defStyleAttr and defStyleRes arguments are ignored in this stub, so no theme or
        /// style defaults are applied, unlike Android, where they supply attribute values the XML
        /// leaves out.
        /// </summary>
        public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context)
        {
            ApplyXmlAttributes(attrs);
        }

        public View(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : this(context)
        {
            ApplyXmlAttributes(attrs);
        }

        /// <summary>The attributes the view was inflated with (stand-in bookkeeping), or null.</summary>
        public IAttributeSet XmlAttributes { get; private set; }

        /// <summary>Applies the common XML attributes: id, visibility, enabled, clickable, focusable, tag,
        /// contentDescription, alpha, padding, minWidth/minHeight, background and onClick.</summary>
        internal void ApplyXmlAttributes(IAttributeSet attrs)
        {
            if (attrs == null)
            {
                return;
            }
            XmlAttributes = attrs;
            string v;
            if ((v = LayoutAttributes.Get(attrs, "id")) != null)
            {
                Id = LayoutInflater.ResolveId(v);
            }
            if ((v = LayoutAttributes.Get(attrs, "visibility")) != null)
            {
                visibility = LayoutInflater.ParseVisibility(v);
            }
            if ((v = LayoutAttributes.Get(attrs, "enabled")) != null)
            {
                enabled = v != "false";
            }
            if ((v = LayoutAttributes.Get(attrs, "clickable")) != null)
            {
                Clickable = v == "true";
            }
            if ((v = LayoutAttributes.Get(attrs, "focusable")) != null)
            {
                Focusable = v == "true";
            }
            if ((v = LayoutAttributes.Get(attrs, "focusableInTouchMode")) != null)
            {
                FocusableInTouchMode = v == "true";
            }
            if ((v = LayoutAttributes.Get(attrs, "tag")) != null)
            {
                Tag = new Java.Lang.String(LayoutInflater.ResolveString(v));
            }
            if ((v = LayoutAttributes.Get(attrs, "contentDescription")) != null)
            {
                ContentDescription = LayoutInflater.ResolveString(v);
            }
            Alpha = LayoutAttributes.Float(attrs, "alpha", 1f);
            int padding = LayoutAttributes.Dimension(attrs, "padding", 0);
            int ph = LayoutAttributes.Dimension(attrs, "paddingHorizontal", padding);
            int pv = LayoutAttributes.Dimension(attrs, "paddingVertical", padding);
            SetPadding(
                LayoutAttributes.Dimension(attrs, "paddingLeft", LayoutAttributes.Dimension(attrs, "paddingStart", ph)),
                LayoutAttributes.Dimension(attrs, "paddingTop", pv),
                LayoutAttributes.Dimension(attrs, "paddingRight", LayoutAttributes.Dimension(attrs, "paddingEnd", ph)),
                LayoutAttributes.Dimension(attrs, "paddingBottom", pv));
            MinimumWidth = LayoutAttributes.Dimension(attrs, "minWidth", 0);
            MinimumHeight = LayoutAttributes.Dimension(attrs, "minHeight", 0);
            if ((v = LayoutAttributes.Get(attrs, "background")) != null)
            {
                if (v.StartsWith("#", StringComparison.Ordinal) || v.StartsWith("@color/", StringComparison.Ordinal) || v.StartsWith("@android:color/", StringComparison.Ordinal))
                {
                    BackgroundColorArgb = AppResources.ParseColor(v, 0);
                }
                else
                {
                    BackgroundResourceId = LayoutInflater.ResolveResource(v);
                }
            }
            if ((v = LayoutAttributes.Get(attrs, "onClick")) != null)
            {
                SetOnClickListener(new XmlOnClick(v));
            }
        }

        /// <summary>android:onClick: calls the context's public method of that name (or [Export] name) taking a View.</summary>
        private sealed class XmlOnClick : Java.Lang.Object, IOnClickListener
        {
            private readonly string method;

            public XmlOnClick(string method)
            {
                this.method = method;
            }

            public void OnClick(View v)
            {
                object target = v.Context;
                // This stub also matches non-public methods and searches only the view's own
                // Context object, while Android looks only for public methods and also walks the
                // base contexts of a ContextWrapper.
                var flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
                foreach (var m in target.GetType().GetMethods(flags))
                {
                    var export = (Java.Interop.ExportAttribute)Attribute.GetCustomAttribute(m, typeof(Java.Interop.ExportAttribute));
                    var ps = m.GetParameters();
                    if ((m.Name == method || export?.Name == method) && ps.Length == 1 && ps[0].ParameterType.IsAssignableFrom(typeof(View)))
                    {
                        try
                        {
                            m.Invoke(target, new object[] { v });
                        }
                        catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
                        {
                            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                        }
                        return;
                    }
                }
                throw new Java.Lang.IllegalStateException("Could not find method " + method + "(View) in a parent or ancestor Context for android:onClick attribute defined on view " + v);
            }
        }

        internal void FinishInflate()
        {
            OnFinishInflate();
        }

        protected virtual void OnFinishInflate()
        {
        }

        protected View(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        #region identity and tree

        public virtual int Id { get; set; } = NoId;

        public Context Context => context;

        public Resources Resources => context?.Resources;

        public Java.Lang.Object Tag { get; set; }

        private Dictionary<int, Java.Lang.Object> keyedTags;

        public Java.Lang.Object GetTag(int key)
        {
            return keyedTags != null && keyedTags.TryGetValue(key, out var v) ? v : null;
        }

        public void SetTag(int key, Java.Lang.Object tag)
        {
            (keyedTags ??= new Dictionary<int, Java.Lang.Object>())[key] = tag;
        }

        public IViewParent Parent { get; internal set; }

        public View RootView
        {
            get
            {
                View v = this;
                while (v.Parent is View p)
                {
                    v = p;
                }
                return v;
            }
        }

        /// <summary>The activity or dialog window this view tree is shown in, if any (stand-in bookkeeping).</summary>
        internal object AttachedTo { get; set; }

        public bool IsAttachedToWindow => RootView.AttachedTo != null;

        public View FindViewById(int id)
        {
            return FindViewTraversal(id);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return (T)FindViewTraversal(id);
        }

        public View FindViewWithTag(Java.Lang.Object tag)
        {
            if (Tag != null && Tag.Equals(tag))
            {
                return this;
            }
            if (this is ViewGroup g)
            {
                for (int i = 0; i < g.ChildCount; i++)
                {
                    var found = g.GetChildAt(i).FindViewWithTag(tag);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        internal virtual View FindViewTraversal(int id)
        {
            return id == Id && id != NoId ? this : null;
        }

        public static View Inflate(Context context, int resource, ViewGroup root)
        {
            return LayoutInflater.From(context).Inflate(resource, root);
        }

        #endregion

        #region state

        public virtual ViewStates Visibility
        {
            get => visibility;
            set
            {
                if (visibility != value)
                {
                    visibility = value;
                    ScheduleLayoutPass();
                }
            }
        }

        /// <summary>A change that Android would follow with a layout pass: the tree's global layout listeners run
        /// from the main queue (coalesced).</summary>
        internal void ScheduleLayoutPass()
        {
            var root = RootView;
            root.ownObserver?.ScheduleGlobalLayout();
        }

        public virtual bool Enabled
        {
            get => enabled;
            set
            {
                enabled = value;
                RefreshDrawableState();
            }
        }

        public bool Clickable { get; set; }

        public bool LongClickable { get; set; }

        /// <summary>
        /// A plain view starts focusable and focusable in touch mode in this stub, whereas on
        /// Android a plain View reports neither until it is set.
        /// </summary>
        public bool Focusable { get; set; } = true;

        public bool FocusableInTouchMode { get; set; } = true;

        public bool Selected { get; set; }

        public bool Activated { get; set; }

        /// <summary>
        /// Setting Pressed, Selected or Activated does not refresh the cached DrawableState in this
        /// stub, unlike Android, whose setters call refreshDrawableState.
        /// </summary>
        public virtual bool Pressed { get; set; }

        public bool ScrollbarFadingEnabled { get; set; }

        public bool VerticalScrollBarEnabled { get; set; }

        public bool HorizontalScrollBarEnabled { get; set; }

        public string ContentDescription { get; set; }

        public float Alpha { get; set; } = 1f;

        public float Rotation { get; set; }

        public float RotationX { get; set; }

        public float RotationY { get; set; }

        public float ScaleX { get; set; } = 1f;

        public float ScaleY { get; set; } = 1f;

        public float TranslationX { get; set; }

        public float TranslationY { get; set; }

        public float Elevation { get; set; }

        public float PivotX { get; set; }

        public float PivotY { get; set; }

        public int ScrollX { get; set; }

        public int ScrollY { get; set; }

        public bool IsShown
        {
            get
            {
                View v = this;
                while (true)
                {
                    if (v.Visibility != ViewStates.Visible)
                    {
                        return false;
                    }
                    if (v.Parent is View p)
                    {
                        v = p;
                    }
                    else
                    {
                        return v.AttachedTo != null;
                    }
                }
            }
        }

        public ViewGroup.LayoutParams LayoutParameters { get; set; }

        public LayoutTransition LayoutTransition { get; set; }

        public Drawable Background { get; set; }

        public int BackgroundResourceId { get; private set; }

        /// <summary>Last colour given to SetBackgroundColor (ARGB), or null.</summary>
        public int? BackgroundColorArgb { get; private set; }

        /// <summary>
        /// Only the colour is recorded here and Background is left unchanged, while Android
        /// replaces the background with a ColorDrawable.
        /// </summary>
        public void SetBackgroundColor(Color color)
        {
            BackgroundColorArgb = color;
        }

        public void SetBackgroundResource(int resid)
        {
            BackgroundResourceId = resid;
        }

        public void SetBackgroundDrawable(Drawable background)
        {
            Background = background;
        }

        public IBinder WindowToken => IsAttachedToWindow ? windowToken : null;

        /// <summary>
        /// Each view here gets its own Binder, so two views in the same window report different
        /// tokens, whereas on Android every view in a window shares that window's token.
        /// </summary>
        private readonly IBinder windowToken = new Binder();

        #endregion

        #region geometry

        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }

        /// <summary>
        /// Changing padding here does not request a layout, unlike Android.
        /// </summary>
        public virtual void SetPadding(int left, int top, int right, int bottom)
        {
            PaddingLeft = left;
            PaddingTop = top;
            PaddingRight = right;
            PaddingBottom = bottom;
        }

        public int MinimumWidth { get; private set; }

        public int MinimumHeight { get; private set; }

        public void SetMinimumWidth(int minWidth)
        {
            MinimumWidth = minWidth;
        }

        public void SetMinimumHeight(int minHeight)
        {
            MinimumHeight = minHeight;
        }

        public int Left => left;
        public int Top => top;
        public int Right => right;
        public int Bottom => bottom;
        public int Width => right - left;
        public int Height => bottom - top;

        public int MeasuredWidth => measuredWidth & 0x00ffffff;
        public int MeasuredHeight => measuredHeight & 0x00ffffff;
        public int MeasuredWidthAndState => measuredWidth;
        public int MeasuredHeightAndState => measuredHeight;

        public float GetX() => left + TranslationX;
        public float GetY() => top + TranslationY;

        public void SetX(float x)
        {
            TranslationX = x - left;
        }

        public void SetY(float y)
        {
            TranslationY = y - top;
        }

        /// <summary>
        /// This stub never calls OnSizeChanged when the size changes and always calls OnLayout,
        /// while Android calls onSizeChanged from the frame update.
        /// </summary>
        public void Layout(int l, int t, int r, int b)
        {
            bool changed = l != left || t != top || r != right || b != bottom;
            left = l;
            top = t;
            right = r;
            bottom = b;
            OnLayout(changed, l, t, r, b);
        }

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
        }

        /// <summary>
        /// Measure always runs OnMeasure with no caching and no check that SetMeasuredDimension was
        /// called, where Android throws IllegalStateException if it was not.
        /// </summary>
        public void Measure(int widthMeasureSpec, int heightMeasureSpec)
        {
            OnMeasure(widthMeasureSpec, heightMeasureSpec);
        }

        protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            SetMeasuredDimension(GetDefaultSize(MinimumWidth, widthMeasureSpec), GetDefaultSize(MinimumHeight, heightMeasureSpec));
        }

        public static int GetDefaultSize(int size, int measureSpec)
        {
            var mode = MeasureSpec.GetMode(measureSpec);
            return mode == MeasureSpecMode.Unspecified ? size : MeasureSpec.GetSize(measureSpec);
        }

        protected void SetMeasuredDimension(int measuredWidth, int measuredHeight)
        {
            this.measuredWidth = measuredWidth;
            this.measuredHeight = measuredHeight;
        }

        /// <summary>
        /// This sums each ancestor's position and translation minus its scroll, ignoring scale,
        /// rotation and the window's offset, which Android applies; in this stub
        /// GetLocationInWindow therefore gives the same result.
        /// </summary>
        public void GetLocationOnScreen(int[] outLocation)
        {
            int x = 0, y = 0;
            View v = this;
            while (v != null)
            {
                x += (int)v.GetX() - v.ScrollX;
                y += (int)v.GetY() - v.ScrollY;
                v = v.Parent as View;
            }
            outLocation[0] = x;
            outLocation[1] = y;
        }

        public void GetLocationInWindow(int[] outLocation)
        {
            GetLocationOnScreen(outLocation);
        }

        /// <summary>
        /// This gives the full display size, or a fixed 1080 by 1920 when there are no display
        /// metrics, not the visible frame minus system bars as on Android.
        /// </summary>
        public void GetWindowVisibleDisplayFrame(Rect outRect)
        {
            var metrics = context?.Resources?.DisplayMetrics;
            outRect.Left = 0;
            outRect.Top = 0;
            outRect.Right = metrics?.WidthPixels ?? 1080;
            outRect.Bottom = metrics?.HeightPixels ?? 1920;
        }

        public void GetDrawingRect(Rect outRect)
        {
            outRect.Left = ScrollX;
            outRect.Top = ScrollY;
            outRect.Right = ScrollX + Width;
            outRect.Bottom = ScrollY + Height;
        }

        /// <summary>
        /// Only the tree's global layout listeners are scheduled here; nothing propagates to
        /// parents and no measure or layout pass runs, unlike Android.
        /// </summary>
        public virtual void RequestLayout()
        {
            ScheduleLayoutPass();
        }

        /// <summary>
        /// Invalidate and PostInvalidate do nothing in this stub, whereas on Android they schedule
        /// a redraw.
        /// </summary>
        public void Invalidate()
        {
        }

        public void PostInvalidate()
        {
        }

        protected virtual void OnDraw(Canvas canvas)
        {
        }

        /// <summary>
        /// Draw only calls OnDraw here, whereas Android also draws the background, the children and
        /// the scrollbars.
        /// </summary>
        public virtual void Draw(Canvas canvas)
        {
            OnDraw(canvas);
        }

        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
        }

        protected virtual void OnAttachedToWindow()
        {
        }

        protected virtual void OnDetachedFromWindow()
        {
        }

        internal void DispatchAttached(bool attached)
        {
            if (attached)
            {
                OnAttachedToWindow();
            }
            else
            {
                OnDetachedFromWindow();
            }
            if (this is ViewGroup g)
            {
                for (int i = 0; i < g.ChildCount; i++)
                {
                    g.GetChildAt(i).DispatchAttached(attached);
                }
            }
        }

        #endregion

        #region drawable state

        public int[] DrawableState => drawableState ??= OnCreateDrawableState(0);

        /// <summary>
        /// Only the enabled, focused and pressed states are reported here, while Android also adds
        /// states such as selected, activated and window focus.
        /// </summary>
        public virtual int[] OnCreateDrawableState(int extraSpace)
        {
            var state = new List<int>();
            if (enabled)
            {
                state.Add(Android.Resource.Attribute.StateEnabled);
            }
            if (focused)
            {
                state.Add(Android.Resource.Attribute.StateFocused);
            }
            if (Pressed)
            {
                state.Add(Android.Resource.Attribute.StatePressed);
            }
            var result = new int[state.Count + extraSpace];
            state.CopyTo(result);
            return result;
        }

        protected static int[] MergeDrawableStates(int[] baseState, int[] additionalState)
        {
            int i = baseState.Length - 1;
            while (i >= 0 && baseState[i] == 0)
            {
                i--;
            }
            Array.Copy(additionalState, 0, baseState, i + 1, additionalState.Length);
            return baseState;
        }

        protected virtual void DrawableStateChanged()
        {
        }

        public void RefreshDrawableState()
        {
            drawableState = null;
            DrawableStateChanged();
        }

        #endregion

        #region focus

        public bool IsFocused => focused;

        public virtual bool HasFocus
        {
            get
            {
                if (focused)
                {
                    return true;
                }
                if (this is ViewGroup g)
                {
                    for (int i = 0; i < g.ChildCount; i++)
                    {
                        if (g.GetChildAt(i).HasFocus)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        public IOnFocusChangeListener OnFocusChangeListener { get; set; }

        public event EventHandler<FocusChangeEventArgs> FocusChange;

        /// <summary>
        /// This checks only the view's own Focusable flag and visibility; FocusableInTouchMode and
        /// ancestor focus blocking, which Android applies, are ignored.
        /// </summary>
        public bool RequestFocus()
        {
            if (!Focusable || Visibility != ViewStates.Visible)
            {
                return false;
            }
            if (focused)
            {
                return true;
            }
            var old = RootView.FindFocus();
            old?.SetFocused(false);
            SetFocused(true);
            return true;
        }

        public void ClearFocus()
        {
            if (focused)
            {
                SetFocused(false);
            }
        }

        public View FindFocus()
        {
            if (focused)
            {
                return this;
            }
            if (this is ViewGroup g)
            {
                for (int i = 0; i < g.ChildCount; i++)
                {
                    var f = g.GetChildAt(i).FindFocus();
                    if (f != null)
                    {
                        return f;
                    }
                }
            }
            return null;
        }

        private void SetFocused(bool value)
        {
            focused = value;
            drawableState = null;
            OnFocusChanged(value);
            OnFocusChangeListener?.OnFocusChange(this, value);
            FocusChange?.Invoke(this, new FocusChangeEventArgs(value));
        }

        protected virtual void OnFocusChanged(bool gainFocus)
        {
        }

        #endregion

        #region input

        /// <summary>Xamarin event: subscribing installs the event's dispatcher as the click listener.</summary>
        public event EventHandler Click
        {
            add
            {
                click += value;
                clickListener = new ClickDispatcher(this);
                Clickable = true;
            }
            remove
            {
                click -= value;
            }
        }

        public event EventHandler<LongClickEventArgs> LongClick
        {
            add
            {
                longClick += value;
                longClickListener = new LongClickDispatcher(this);
                LongClickable = true;
            }
            remove
            {
                longClick -= value;
            }
        }

        public event EventHandler<TouchEventArgs> Touch
        {
            add
            {
                touch += value;
                touchListener = new TouchDispatcher(this);
            }
            remove
            {
                touch -= value;
            }
        }

        public bool HasOnClickListeners => clickListener != null;

        public void SetOnClickListener(IOnClickListener l)
        {
            clickListener = l;
            if (l != null)
            {
                Clickable = true;
            }
        }

        public void SetOnLongClickListener(IOnLongClickListener l)
        {
            longClickListener = l;
            if (l != null)
            {
                LongClickable = true;
            }
        }

        public void SetOnTouchListener(IOnTouchListener l)
        {
            touchListener = l;
        }

        /// <summary>Calls the click listener, as a tap does. Returns true when a listener ran.</summary>
        public virtual bool PerformClick()
        {
            if (clickListener == null)
            {
                return false;
            }
            clickListener.OnClick(this);
            return true;
        }

        public virtual bool PerformLongClick()
        {
            return longClickListener != null && longClickListener.OnLongClick(this);
        }

        public virtual bool DispatchTouchEvent(MotionEvent e)
        {
            if (touchListener != null && enabled && touchListener.OnTouch(this, e))
            {
                return true;
            }
            return OnTouchEvent(e);
        }

        /// <summary>
        /// Any Up event on a clickable, enabled view clicks at once in this stub, with no pressed
        /// state, no check that a Down came first and no long-press timing; LongClickable is
        /// ignored, unlike Android.
        /// </summary>
        public virtual bool OnTouchEvent(MotionEvent e)
        {
            if (!enabled)
            {
                return Clickable;
            }
            if (e != null && e.Action == MotionEventActions.Up && Clickable)
            {
                PerformClick();
                return true;
            }
            return Clickable;
        }

        /// <summary>
        /// OnKeyDown and OnKeyUp always return false here, whereas Android's View handles the
        /// center and enter keys to press and click a clickable view.
        /// </summary>
        public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            return false;
        }

        public virtual bool OnKeyUp(Keycode keyCode, KeyEvent e)
        {
            return false;
        }

        private sealed class ClickDispatcher : Java.Lang.Object, IOnClickListener
        {
            private readonly View owner;

            public ClickDispatcher(View owner)
            {
                this.owner = owner;
            }

            public void OnClick(View v)
            {
                owner.click?.Invoke(owner, EventArgs.Empty);
            }
        }

        private sealed class LongClickDispatcher : Java.Lang.Object, IOnLongClickListener
        {
            private readonly View owner;

            public LongClickDispatcher(View owner)
            {
                this.owner = owner;
            }

            public bool OnLongClick(View v)
            {
                var args = new LongClickEventArgs(true);
                owner.longClick?.Invoke(owner, args);
                return args.Handled;
            }
        }

        private sealed class TouchDispatcher : Java.Lang.Object, IOnTouchListener
        {
            private readonly View owner;

            public TouchDispatcher(View owner)
            {
                this.owner = owner;
            }

            public bool OnTouch(View v, MotionEvent e)
            {
                var args = new TouchEventArgs(true, e);
                owner.touch?.Invoke(owner, args);
                return args.Handled;
            }
        }

        #endregion

        #region posting, animation, observer

        public bool Post(Action action)
        {
            Looper.MainLooper.Enqueue(action, 0);
            return true;
        }

        public bool Post(Java.Lang.IRunnable action)
        {
            return Post(action.Run);
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            Looper.MainLooper.Enqueue(action, delayMillis);
            return true;
        }

        public bool PostDelayed(Java.Lang.IRunnable action, long delayMillis)
        {
            return PostDelayed(action.Run, delayMillis);
        }

        public bool RemoveCallbacks(Action action)
        {
            return Looper.MainLooper.Remove(action);
        }

        private ViewPropertyAnimator animator;

        public ViewPropertyAnimator Animate()
        {
            return animator ??= new ViewPropertyAnimator(this);
        }

        public Android.Views.Animations.Animation Animation { get; private set; }

        public void StartAnimation(Android.Views.Animations.Animation animation)
        {
            Animation = animation;
            animation?.RunOn(this);
        }

        public void ClearAnimation()
        {
            Animation = null;
        }

        public ViewTreeObserver ViewTreeObserver
        {
            get
            {
                var root = RootView;
                return root.ownObserver ??= new ViewTreeObserver();
            }
        }

        internal void MergeObserverInto(View newRoot)
        {
            if (ownObserver != null && newRoot != this)
            {
                var target = newRoot.ownObserver ??= new ViewTreeObserver();
                target.MergeFrom(ownObserver);
                ownObserver = null;
            }
        }

        #endregion

        public override string ToString()
        {
            return GetType().Name + "#" + Id;
        }

        #region nested types

        public interface IOnClickListener : IJavaObject
        {
            void OnClick(View v);
        }

        public interface IOnLongClickListener : IJavaObject
        {
            bool OnLongClick(View v);
        }

        public interface IOnTouchListener : IJavaObject
        {
            bool OnTouch(View v, MotionEvent e);
        }

        public interface IOnFocusChangeListener : IJavaObject
        {
            void OnFocusChange(View v, bool hasFocus);
        }

        public interface IOnKeyListener : IJavaObject
        {
            bool OnKey(View v, Keycode keyCode, KeyEvent e);
        }

        public class FocusChangeEventArgs : EventArgs
        {
            public FocusChangeEventArgs(bool hasFocus)
            {
                HasFocus = hasFocus;
            }

            public bool HasFocus { get; }
        }

        public class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled)
            {
                Handled = handled;
            }

            public bool Handled { get; set; }
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e)
            {
                Handled = handled;
                Event = e;
            }

            public bool Handled { get; set; }

            public MotionEvent Event { get; }
        }

        public static class MeasureSpec
        {
            public static MeasureSpecMode GetMode(int measureSpec) => (MeasureSpecMode)(measureSpec & unchecked((int)0xC0000000));
            public static int GetSize(int measureSpec) => measureSpec & 0x3FFFFFFF;
            public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => (size & 0x3FFFFFFF) | (int)mode;
        }

        #endregion
    }

    public enum MeasureSpecMode
    {
        Unspecified = 0,
        Exactly = 0x40000000,
        AtMost = unchecked((int)0x80000000),
    }
}
