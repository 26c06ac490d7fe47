// Stands in for Android.Widget's ProgressBar, DatePicker, TimePicker, PopupWindow, Toast and
// RemoteViews. Shown popups and toasts are recorded in ActivityManagerStandIn.Popups / .Toasts for the host.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Java.Lang;

namespace Android.Widget
{
    /// <summary>
    /// Only PopupWindow and Toast act outside themselves, through ActivityManagerStandIn's lists.
    /// The other widgets just keep the values set on them.
    /// </summary>
    public class ProgressBar : View
    {
        private int progress;

        public ProgressBar(Context context) : base(context)
        {
        }

        public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            ApplyAttributes(attrs);
        }

        public ProgressBar(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
            ApplyAttributes(attrs);
        }

        /// <summary>style (a horizontal bar shows progress, the others spin), android:indeterminate, max, progress.</summary>
        private void ApplyAttributes(IAttributeSet attrs)
        {
            const string ns = "http://schemas.android.com/apk/res/android";
            if (attrs == null)
            {
                return;
            }
            string style = attrs.GetAttributeValue(null, "style");
            if (style != null && style.Contains("Horizontal"))
            {
                Indeterminate = false;
            }
            string value = attrs.GetAttributeValue(ns, "indeterminate");
            if (value != null)
            {
                Indeterminate = value == "true";
            }
            if (int.TryParse(attrs.GetAttributeValue(ns, "max"), out int max))
            {
                Max = max;
            }
            if (int.TryParse(attrs.GetAttributeValue(ns, "progress"), out int p))
            {
                Progress = p;
            }
        }

        protected ProgressBar(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public int Max { get; set; } = 100;

        public bool Indeterminate { get; set; } = true;

        /// <summary>
        /// Progress is clamped to 0..Max even while the bar is indeterminate, where Android ignores
        /// it. Setting a smaller Max later leaves Progress above Max, where Android lowers it.
        /// </summary>
        public int Progress
        {
            get => progress;
            set => progress = System.Math.Max(0, System.Math.Min(Max, value));
        }

        public ColorStateList IndeterminateTintList { get; set; }

        public Drawable IndeterminateDrawable { get; } = new Drawable();

        public Drawable ProgressDrawable { get; } = new Drawable();
    }

    public class DatePicker : FrameLayout
    {
        public DatePicker(Context context) : base(context)
        {
        }

        public DatePicker(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>The picked date (Xamarin's DateTime view of year, month, day).</summary>
        public DateTime DateTime { get; set; } = DateTime.Today;

        public int Year => DateTime.Year;

        /// <summary>Zero-based, as on Android.</summary>
        public int Month => DateTime.Month - 1;

        public int DayOfMonth => DateTime.Day;

        public void UpdateDate(int year, int month, int dayOfMonth)
        {
            DateTime = new DateTime(year, month + 1, dayOfMonth);
        }
    }

    public class TimePicker : FrameLayout
    {
        public TimePicker(Context context) : base(context)
        {
        }

        public TimePicker(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>
        /// Both start at 0, while Android's picker starts at the current time.
        /// </summary>
        public int Hour { get; set; }

        public int Minute { get; set; }
    }

    public class PopupWindow : Java.Lang.Object
    {
        public PopupWindow()
        {
        }

        public event EventHandler DismissEvent;

        public View ContentView { get; set; }

        public bool Focusable { get; set; }

        public bool OutsideTouchable { get; set; }

        public bool Touchable { get; set; } = true;

        public int AnimationStyle { get; set; } = -1;

        public int Height { get; set; }

        public int Width { get; set; }

        public bool IsShowing { get; private set; }

        public Drawable BackgroundDrawable { get; private set; }

        public View Parent { get; private set; }

        public GravityFlags Gravity { get; private set; }

        public int X { get; private set; }

        public int Y { get; private set; }

        public void SetBackgroundDrawable(Drawable background)
        {
            BackgroundDrawable = background;
        }

        /// <summary>
        /// Unlike Android, which returns at once when already showing or when ContentView is null,
        /// this stub records the position again while showing and shows a popup with a null
        /// ContentView.
        /// </summary>
        public void ShowAtLocation(View parent, GravityFlags gravity, int x, int y)
        {
            Parent = parent;
            Gravity = gravity;
            X = x;
            Y = y;
            if (!IsShowing)
            {
                IsShowing = true;
                ActivityManagerStandIn.Popups.Add(this);
            }
        }

        public void Update(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public void Dismiss()
        {
            if (!IsShowing)
            {
                return;
            }
            IsShowing = false;
            ActivityManagerStandIn.Popups.Remove(this);
            DismissEvent?.Invoke(this, EventArgs.Empty);
        }
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }

    public class Toast : Java.Lang.Object
    {
        private Toast(Context context, string text, ToastLength duration)
        {
            Text = text;
            Duration = duration;
            var layout = new LinearLayout(context);
            var message = new TextView(context)
            {
                Id = Android.Resource.Id.Message,
                Text = text,
                LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent),
            };
            layout.AddView(message);
            View = layout;
        }

        public string Text { get; }

        public ToastLength Duration { get; }

        public View View { get; }

        public bool IsCancelled { get; private set; }

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            return new Toast(context, text, duration);
        }

        public void Show()
        {
            ActivityManagerStandIn.Toasts.Add(this);
        }

        /// <summary>
        /// Only sets the flag, and the toast stays in ActivityManagerStandIn.Toasts, unlike
        /// Android, which hides it.
        /// </summary>
        public void Cancel()
        {
            IsCancelled = true;
        }
    }

    /// <summary>A layout shown by another process (a notification): records what is set on its views.</summary>
    public class RemoteViews : Java.Lang.Object
    {
        public RemoteViews(string packageName, int layoutId)
        {
            Package = packageName;
            LayoutId = layoutId;
        }

        public string Package { get; }

        public int LayoutId { get; }

        /// <summary>
        /// Each setter overwrites the entry for its view id, so only the last value per view
        /// remains. Android's RemoteViews keeps every action in order.
        /// </summary>
        public Dictionary<int, string> Texts { get; } = new Dictionary<int, string>();

        public Dictionary<int, int> ImageResources { get; } = new Dictionary<int, int>();

        public Dictionary<int, ViewStates> Visibilities { get; } = new Dictionary<int, ViewStates>();

        public Dictionary<int, (int Max, int Progress, bool Indeterminate)> Progress { get; } = new Dictionary<int, (int, int, bool)>();

        public Dictionary<int, PendingIntent> ClickIntents { get; } = new Dictionary<int, PendingIntent>();

        public void SetImageViewResource(int viewId, int srcId)
        {
            ImageResources[viewId] = srcId;
        }

        public void SetOnClickPendingIntent(int viewId, PendingIntent pendingIntent)
        {
            ClickIntents[viewId] = pendingIntent;
        }

        public void SetProgressBar(int viewId, int max, int progress, bool indeterminate)
        {
            Progress[viewId] = (max, progress, indeterminate);
        }

        public void SetTextViewText(int viewId, ICharSequence text)
        {
            Texts[viewId] = text?.ToString();
        }

        public void SetTextViewText(int viewId, string text)
        {
            Texts[viewId] = text;
        }

        public void SetViewVisibility(int viewId, ViewStates visibility)
        {
            Visibilities[viewId] = visibility;
        }
    }
}
