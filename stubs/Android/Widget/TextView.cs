// Stands in for Android.Widget's text views: TextView (text, hint, colours, text watchers, editor
// actions), EditText, Button, CompoundButton (CheckBox, Switch) and ICheckable.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Java.Lang;

namespace Android.Widget
{
    /// <summary>
    /// TextView turns XML input types, text changes and editor actions into calls on its watchers,
    /// its TextChanged handlers and its editor listener. CompoundButton raises CheckedChange only
    /// when the state really flips.
    /// </summary>
    public interface ICheckable : IJavaObject
    {
        bool Checked { get; set; }
        void Toggle();
    }

    public class TextView : View
    {
        private string text = "";
        private readonly List<ITextWatcher> watchers = new List<ITextWatcher>();
        private IOnEditorActionListener editorActionListener;

        public TextView(Context context) : base(context)
        {
        }

        public TextView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            ApplyInputType(attrs);
        }

        public TextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
            ApplyInputType(attrs);
        }

        /// <summary>android:inputType of the XML element (e.g. "textPassword", "number|numberDecimal").</summary>
        private void ApplyInputType(IAttributeSet attrs)
        {
            string value = attrs?.GetAttributeValue("http://schemas.android.com/apk/res/android", "inputType");
            if (value == null)
            {
                return;
            }
            var type = InputTypes.Null;
            // Only the names in this switch set bits. Others, such as numberPassword or
            // textCapSentences, add nothing here, while Android maps them all.
            foreach (var flag in value.Split('|'))
            {
                switch (flag.Trim())
                {
                    case "text": type |= InputTypes.ClassText; break;
                    case "textPassword": type |= InputTypes.ClassText | InputTypes.TextVariationPassword; break;
                    case "textVisiblePassword": type |= InputTypes.ClassText | InputTypes.TextVariationVisiblePassword; break;
                    case "textUri": type |= InputTypes.ClassText | InputTypes.TextVariationUri; break;
                    case "textEmailAddress": type |= InputTypes.ClassText | InputTypes.TextVariationEmailAddress; break;
                    case "textMultiLine": type |= InputTypes.ClassText | InputTypes.TextFlagMultiLine; break;
                    case "number": type |= InputTypes.ClassNumber; break;
                    case "numberDecimal": type |= InputTypes.ClassNumber | InputTypes.NumberFlagDecimal; break;
                    case "numberSigned": type |= InputTypes.ClassNumber | InputTypes.NumberFlagSigned; break;
                    case "phone": type |= InputTypes.ClassPhone; break;
                    case "datetime": type |= InputTypes.ClassDatetime; break;
                }
            }
            InputType = type;
        }

        protected TextView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public event EventHandler<EditorActionEventArgs> EditorAction;

        /// <summary>The shown text. Setting it tells the text watchers and TextChanged, as typing does.</summary>
        public virtual string Text
        {
            get => text;
            set => ChangeText(value ?? "", null);
        }

        /// <summary>The spans of the text when it was set from a spannable string.</summary>
        public ICharSequence TextFormatted { get; private set; }

        public string Hint { get; set; }

        public int CurrentTextColor { get; private set; } = Color.Black;

        public float TextSize { get; private set; } = 42f;

        public GravityFlags Gravity { get; set; }

        public IKeyListener KeyListener { get; set; }

        public ImeAction ImeOptions { get; set; }

        public string ImeActionLabel { get; private set; }

        public InputTypes InputType { get; set; } = InputTypes.ClassText;

        public Paint Paint { get; } = new Paint();

        public TextUtils.TruncateAt Ellipsize { get; set; }

        public Typeface Typeface { get; set; }

        public int SelectionStart { get; private set; }

        public int SelectionEnd { get; private set; }

        public int MaxLines { get; private set; } = int.MaxValue;

        public bool CursorVisible { get; private set; } = true;

        private void ChangeText(string value, ICharSequence formatted)
        {
            string old = text;
            TextFormatted = formatted;
            // Setting the same text again tells no one, whereas Android notifies its watchers on
            // every setText.
            if (old == value)
            {
                return;
            }
            var oldSequence = new Java.Lang.String(old);
            foreach (var w in watchers.ToArray())
            {
                w.BeforeTextChanged(oldSequence, 0, old.Length, value.Length);
            }
            text = value;
            SelectionStart = SelectionEnd = Math.Min(SelectionEnd, value.Length);
            var newSequence = new Java.Lang.String(value);
            foreach (var w in watchers.ToArray())
            {
                w.OnTextChanged(newSequence, 0, old.Length, value.Length);
            }
            TextChanged?.Invoke(this, new TextChangedEventArgs(value, 0, old.Length, value.Length));
            var editable = new Editable(value);
            foreach (var w in watchers.ToArray())
            {
                w.AfterTextChanged(editable);
            }
        }

        public void SetText(ICharSequence text, BufferType type)
        {
            ChangeText(text?.ToString() ?? "", text);
        }

        public void AddTextChangedListener(ITextWatcher watcher)
        {
            watchers.Add(watcher);
        }

        public void RemoveTextChangedListener(ITextWatcher watcher)
        {
            watchers.Remove(watcher);
        }

        public void SetOnEditorActionListener(IOnEditorActionListener l)
        {
            editorActionListener = l;
        }

        /// <summary>
        /// The keyboard's action key (Done, Go, Search...) pressed in this field: the listener and the
        /// EditorAction event get it.
        /// </summary>
        public bool OnEditorAction(ImeAction actionCode)
        {
            // The listener goes first, then the EditorAction event. When neither handles the key
            // nothing more happens, unlike Android, which for instance moves focus on Next.
            if (editorActionListener != null && editorActionListener.OnEditorAction(this, actionCode, null))
            {
                return true;
            }
            var handler = EditorAction;
            if (handler != null)
            {
                var args = new EditorActionEventArgs(true, actionCode, null);
                handler(this, args);
                return args.Handled;
            }
            return false;
        }

        public void SetCursorVisible(bool visible)
        {
            CursorVisible = visible;
        }

        /// <summary>
        /// The action id is dropped, while Android keeps it as ImeActionId.
        /// </summary>
        public void SetImeActionLabel(string label, ImeAction actionId)
        {
            ImeActionLabel = label;
        }

        /// <summary>
        /// These three size setters do nothing, so no size limit applies, unlike Android.
        /// </summary>
        public void SetMaxHeight(int maxPixels)
        {
        }

        public void SetMaxWidth(int maxPixels)
        {
        }

        public void SetMinHeight(int minPixels)
        {
        }

        public void SetMaxLines(int maxLines)
        {
            MaxLines = maxLines;
        }

        public void SetSingleLine(bool singleLine)
        {
            MaxLines = singleLine ? 1 : int.MaxValue;
        }

        public void SetSelection(int index)
        {
            SetSelection(index, index);
        }

        /// <summary>
        /// Android offers SetSelection on EditText only, but here every TextView has it. It throws
        /// as EditText does when an index falls outside the text.
        /// </summary>
        public void SetSelection(int start, int stop)
        {
            if (start < 0 || start > text.Length || stop < 0 || stop > text.Length)
            {
                throw new IndexOutOfBoundsException("setSpan (" + start + " ... " + stop + ") ends beyond length " + text.Length);
            }
            SelectionStart = start;
            SelectionEnd = stop;
        }

        public void SetTextColor(Color color)
        {
            CurrentTextColor = color;
        }

        public void SetTextSize(ComplexUnitType unit, float size)
        {
            // Converts with a fresh DisplayMetrics rather than the device's, which Android would
            // use.
            TextSize = TypedValue.ApplyDimension(unit, size, new DisplayMetrics());
            Paint.TextSize = TextSize;
        }

        public void SetTypeface(Typeface tf, TypefaceStyle style)
        {
            // A given typeface is kept as it is and the style is dropped, whereas Android derives
            // the styled variant of that typeface.
            Typeface = tf == null ? Typeface.DefaultFromStyle(style) : tf;
        }

        public sealed class BufferType : Java.Lang.Object
        {
            private BufferType()
            {
            }

            public static BufferType Spannable { get; } = new BufferType();
        }

        public interface IOnEditorActionListener : IJavaObject
        {
            bool OnEditorAction(TextView v, ImeAction actionId, KeyEvent e);
        }

        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(bool handled, ImeAction actionId, KeyEvent e)
            {
                Handled = handled;
                ActionId = actionId;
                Event = e;
            }

            public bool Handled { get; set; }

            public ImeAction ActionId { get; }

            public KeyEvent Event { get; }
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }

        public EditText(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public EditText(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        protected EditText(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }

        public Button(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public Button(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        protected Button(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }
    }

    public abstract class CompoundButton : Button, ICheckable
    {
        private bool isChecked;

        protected CompoundButton(Context context) : base(context)
        {
        }

        protected CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        protected CompoundButton(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        protected CompoundButton(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public virtual bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked != value)
                {
                    isChecked = value;
                    CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
                }
            }
        }

        public virtual void Toggle()
        {
            Checked = !Checked;
        }

        /// <summary>A tap toggles the button, then the click handlers run.</summary>
        public override bool PerformClick()
        {
            Toggle();
            return base.PerformClick();
        }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked)
            {
                IsChecked = isChecked;
            }

            public bool IsChecked { get; }
        }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context)
        {
        }

        public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public CheckBox(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }
    }

    public class Switch : CompoundButton
    {
        public Switch(Context context) : base(context)
        {
        }

        public Switch(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public Switch(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }
    }
}
