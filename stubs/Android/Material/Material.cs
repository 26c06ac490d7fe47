// Stand-in for the Google Material components library of the Android platform binding: AppBarLayout, BottomSheet
// (BottomSheetBehavior, BottomSheetDialog, BottomSheetDialogFragment), MaterialCardView, FloatingActionButton,
// CheckableImageButton, Snackbar (shown snackbars are listed in ActivityManagerStandIn.Snackbars) and TextInputLayout /
// TextInputEditText.
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.CardView.Widget;
using AndroidX.CoordinatorLayout.Widget;

namespace Google.Android.Material.AppBar
{
    public class AppBarLayout : LinearLayout
    {
        public AppBarLayout(Context context) : base(context)
        {
            Orientation = Orientation.Vertical;
        }

        public AppBarLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Orientation = Orientation.Vertical;
        }

        /// <summary>
        /// Empty in this stub, so the bar never expands or collapses; the library's AppBarLayout
        /// expands or collapses the bar, animating by default.
        /// </summary>
        public void SetExpanded(bool expanded)
        {
        }
    }
}

namespace Google.Android.Material.Card
{
    public class MaterialCardView : CardView
    {
        public MaterialCardView(Context context) : base(context)
        {
        }

        public MaterialCardView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public MaterialCardView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        /// <summary>
        /// A plain flag here; in the library a card changes its checked state only when it is
        /// checkable and enabled.
        /// </summary>
        public bool Checked { get; set; }

        public int StrokeColor { get; set; }
    }
}

namespace Google.Android.Material.FloatingActionButton
{
    public class FloatingActionButton : ImageButton
    {
        public FloatingActionButton(Context context) : base(context)
        {
        }

        public FloatingActionButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public FloatingActionButton(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        /// <summary>
        /// Show and Hide switch visibility at once here; the library animates the button in and
        /// out.
        /// </summary>
        public void Show()
        {
            Visibility = ViewStates.Visible;
        }

        public void Hide()
        {
            Visibility = ViewStates.Gone;
        }
    }
}

namespace Google.Android.Material.Internal
{
    public class CheckableImageButton : ImageButton, ICheckable
    {
        public CheckableImageButton(Context context) : base(context)
        {
        }

        public CheckableImageButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public CheckableImageButton(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        public bool Checked { get; set; }

        public void Toggle()
        {
            Checked = !Checked;
        }

        public override bool PerformClick()
        {
            Toggle();
            return base.PerformClick();
        }
    }
}

namespace Google.Android.Material.BottomSheet
{
    public class BottomSheetBehavior : CoordinatorLayout.Behavior
    {
        public const int StateDragging = 1;
        public const int StateSettling = 2;
        public const int StateExpanded = 3;
        public const int StateCollapsed = 4;
        public const int StateHidden = 5;
        public const int StateHalfExpanded = 6;
        public const int PeekHeightAuto = -1;

        public BottomSheetBehavior()
        {
        }

        public BottomSheetBehavior(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        protected BottomSheetBehavior(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public int PeekHeight { get; set; } = PeekHeightAuto;

        /// <summary>
        /// Any value is stored as given; the library's setState rejects StateDragging and
        /// StateSettling with an IllegalArgumentException and moves the sheet toward the new state.
        /// </summary>
        public int State { get; set; } = StateCollapsed;

        public bool Hideable { get; set; }

        public bool SkipCollapsed { get; set; }

        public static BottomSheetBehavior From(View view)
        {
            if (view.LayoutParameters is CoordinatorLayout.LayoutParams lp && lp.Behavior is BottomSheetBehavior b)
            {
                return b;
            }
            throw new Java.Lang.IllegalArgumentException("The view is not associated with BottomSheetBehavior");
        }
    }

    /// <summary>A dialog whose content sits in a sheet (a FrameLayout with CoordinatorLayout.LayoutParams and a
    /// BottomSheetBehavior) inside a CoordinatorLayout, as the library builds it.</summary>
    public class BottomSheetDialog : AppCompatDialog
    {
        public BottomSheetDialog(Context context) : base(context)
        {
        }

        public BottomSheetDialog(Context context, int theme) : base(context, theme)
        {
        }

        public FrameLayout Sheet { get; private set; }

        /// <summary>
        /// Null until content is set in this stub; the library's getBehavior builds the sheet
        /// container on its first call, so it does not return null.
        /// </summary>
        public BottomSheetBehavior Behavior => (BottomSheetBehavior)((CoordinatorLayout.LayoutParams)Sheet?.LayoutParameters)?.Behavior;

        private View Wrap(View view, ViewGroup.LayoutParams @params)
        {
            var coordinator = new CoordinatorLayout(Context) { Id = global::Android.Content.Res.AppResources.IdOf("id", "coordinator") };
            Sheet = new FrameLayout(Context) { Id = global::Android.Content.Res.AppResources.IdOf("id", "design_bottom_sheet") };
            var lp = new CoordinatorLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent)
            {
                Behavior = new BottomSheetBehavior(),
            };
            coordinator.AddView(Sheet, lp);
            if (@params != null)
            {
                Sheet.AddView(view, @params);
            }
            else
            {
                Sheet.AddView(view);
            }
            return coordinator;
        }

        public override void SetContentView(View view)
        {
            base.SetContentView(Wrap(view, null));
        }

        public override void SetContentView(View view, ViewGroup.LayoutParams @params)
        {
            base.SetContentView(Wrap(view, @params));
        }

        public override void SetContentView(int layoutResID)
        {
            SetContentView(LayoutInflater.From(Context).Inflate(layoutResID, null));
        }
    }

    public class BottomSheetDialogFragment : AppCompatDialogFragment
    {
        public BottomSheetDialogFragment()
        {
        }

        protected BottomSheetDialogFragment(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            // The fragment's theme is not passed on here; the library builds the dialog with the
            // fragment's theme.
            return new BottomSheetDialog(Context);
        }
    }
}

namespace Google.Android.Material.Snackbar
{
    using global::Android.OS;

    public abstract class BaseTransientBottomBar : Java.Lang.Object
    {
        public const int LengthIndefinite = -2;
        public const int LengthShort = -1;
        public const int LengthLong = 0;
    }

    /// <summary>A message bar: Make finds the coordinator layout or content root above the view; Show adds the bar
    /// there (and to ActivityManagerStandIn.Snackbars) and takes it away after its duration; the action button's
    /// click runs the action and dismisses.</summary>
    public class Snackbar : BaseTransientBottomBar
    {
        private readonly ViewGroup target;
        private readonly TextView text;
        private readonly Button action;
        private Action<View> actionHandler;
        private int token;

        private Snackbar(ViewGroup target, string message, int duration)
        {
            this.target = target;
            Duration = duration;
            var ctx = target.Context;
            var layout = new SnackbarLayout(ctx);
            var content = new LinearLayout(ctx) { Orientation = Orientation.Horizontal };
            text = new TextView(ctx) { Id = global::Android.Content.Res.AppResources.IdOf("id", "snackbar_text"), Text = message };
            action = new Button(ctx) { Id = global::Android.Content.Res.AppResources.IdOf("id", "snackbar_action"), Visibility = ViewStates.Gone };
            action.SetOnClickListener(new ActionListener(this));
            content.AddView(text);
            content.AddView(action);
            layout.AddView(content);
            View = layout;
        }

        public static Snackbar Make(View view, string text, int duration)
        {
            var parent = FindSuitableParent(view);
            if (parent == null)
            {
                throw new Java.Lang.IllegalArgumentException("No suitable parent found from the given view. Please provide a valid view.");
            }
            return new Snackbar(parent, text, duration);
        }

        private static ViewGroup FindSuitableParent(View view)
        {
            ViewGroup fallback = null;
            View v = view;
            while (v != null)
            {
                if (v is CoordinatorLayout c)
                {
                    return c;
                }
                // Any ViewGroup counts here, as content root or as fallback; the library only
                // takes a FrameLayout at these two steps.
                if (v is ViewGroup g && v.Id == global::Android.Resource.Id.Content)
                {
                    return g;
                }
                if (v is ViewGroup any)
                {
                    fallback = any;
                }
                v = v.Parent as View;
            }
            return fallback;
        }

        public View View { get; }

        public int Duration { get; set; }

        /// <summary>The message shown (stand-in).</summary>
        public string Text => text.Text;

        /// <summary>The action's text, or null when there is none (stand-in).</summary>
        public string ActionText => action.Visibility == ViewStates.Visible ? action.Text : null;

        public bool IsShown { get; private set; }

        public Snackbar SetText(string message)
        {
            text.Text = message;
            return this;
        }

        public Snackbar SetAction(string text, Action<View> clickHandler)
        {
            actionHandler = clickHandler;
            action.Text = text;
            action.Visibility = string.IsNullOrEmpty(text) || clickHandler == null ? ViewStates.Gone : ViewStates.Visible;
            return this;
        }

        public Snackbar SetActionTextColor(int color)
        {
            action.SetTextColor(new global::Android.Graphics.Color(color));
            return this;
        }

        public Snackbar SetDuration(int duration)
        {
            Duration = duration;
            return this;
        }

        /// <summary>
        /// Several snackbars can be shown at once here, and showing one that is already shown does
        /// nothing; in the library a shared manager shows one at a time, dismisses the current one
        /// for a new one, and restarts the timeout when the current one is shown again.
        /// </summary>
        public void Show()
        {
            if (IsShown)
            {
                return;
            }
            IsShown = true;
            target.AddView(View);
            global::Android.App.ActivityManagerStandIn.Snackbars.Add(this);
            (target as CoordinatorLayout)?.DispatchDependentViewsChanged(View);
            int mine = ++token;
            if (Duration != LengthIndefinite)
            {
                long ms = Duration == LengthShort ? 1500 : Duration == LengthLong ? 2750 : Duration;
                Looper.MainLooper.Enqueue(() =>
                {
                    if (token == mine)
                    {
                        Dismiss();
                    }
                }, ms);
            }
        }

        public void Dismiss()
        {
            if (!IsShown)
            {
                return;
            }
            IsShown = false;
            token++;
            global::Android.App.ActivityManagerStandIn.Snackbars.Remove(this);
            target.RemoveView(View);
            (target as CoordinatorLayout)?.DispatchDependentViewsChanged(View);
        }

        /// <summary>Host: presses the action if its text matches (case-insensitive).</summary>
        public bool PressAction(string actionText)
        {
            if (ActionText != null && string.Equals(ActionText.Trim(), actionText?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return action.PerformClick();
            }
            return false;
        }

        private sealed class ActionListener : Java.Lang.Object, View.IOnClickListener
        {
            private readonly Snackbar owner;

            public ActionListener(Snackbar owner)
            {
                this.owner = owner;
            }

            public void OnClick(View v)
            {
                owner.actionHandler?.Invoke(v);
                owner.Dismiss();
            }
        }

        public override string ToString() => "Snackbar \"" + Text + "\"" + (ActionText != null ? " [" + ActionText + "]" : "");

        public class SnackbarLayout : FrameLayout
        {
            public SnackbarLayout(Context context) : base(context)
            {
            }

            public SnackbarLayout(Context context, IAttributeSet attrs) : base(context, attrs)
            {
            }
        }
    }
}

namespace Google.Android.Material.TextField
{
    /// <summary>A labelled text field: hint, error (shown when ErrorEnabled or set), counter, password toggle.</summary>
    public class TextInputLayout : LinearLayout
    {
        private string error;

        public TextInputLayout(Context context) : base(context)
        {
            Orientation = Orientation.Vertical;
        }

        public TextInputLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Orientation = Orientation.Vertical;
            Hint = LayoutInflater.ResolveString(attrs?.GetAttributeValue(null, "hint"));
            CounterEnabled = attrs?.GetAttributeValue(null, "counterEnabled") == "true";
            // A missing counterMaxLength gives 0 here; the library defaults to -1.
            int.TryParse(attrs?.GetAttributeValue(null, "counterMaxLength"), out int max);
            CounterMaxLength = max;
            PasswordVisibilityToggleEnabled = attrs?.GetAttributeValue(null, "passwordToggleEnabled") == "true";
            ErrorEnabled = attrs?.GetAttributeValue(null, "errorEnabled") == "true";
        }

        public TextInputLayout(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs)
        {
        }

        public string Hint { get; set; }

        public bool HintEnabled { get; set; } = true;

        public bool ErrorEnabled { get; set; }

        public string Error
        {
            get => error;
            set
            {
                error = value;
                if (!string.IsNullOrEmpty(value))
                {
                    ErrorEnabled = true;
                }
            }
        }

        public bool CounterEnabled { get; set; }

        public int CounterMaxLength { get; set; }

        public bool PasswordVisibilityToggleEnabled { get; set; }

        public bool HelperTextEnabled { get; set; }

        /// <summary>
        /// Setting text does not enable helper text in this stub; the library's setHelperText turns
        /// helper text on for non-empty text and off for empty text.
        /// </summary>
        public string HelperText { get; set; }

        /// <summary>The field's edit text (the first EditText inside).</summary>
        public EditText EditText => Find(this);

        private static EditText Find(ViewGroup g)
        {
            for (int i = 0; i < g.ChildCount; i++)
            {
                var c = g.GetChildAt(i);
                if (c is EditText e)
                {
                    return e;
                }
                if (c is ViewGroup sub && Find(sub) is EditText inner)
                {
                    return inner;
                }
            }
            return null;
        }
    }

    public class TextInputEditText : EditText
    {
        public TextInputEditText(Context context) : base(context)
        {
        }

        public TextInputEditText(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public TextInputEditText(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }
    }
}
