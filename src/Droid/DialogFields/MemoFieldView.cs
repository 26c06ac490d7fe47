/*
 * Shows a dialog's memo field as a single text input, filled from the prefilled or stored memo and
 * checked only for being required. The view itself is the field's text watcher: BeforeTextChanged
 * clears any shown error, and AfterTextChanged only updates the suggestion marker. Validation
 * happens when Check is called.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using Android.OS;
using Google.Android.Material.TextField;
using Mobile4.Droid.Localization;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.DialogFields
{
    public class MemoFieldView : AbsFieldView, ITextWatcher
    {
        TextInputEditText field;
        TextInputLayout layout;
        TextView label;

        public MemoFieldView(Context context) : base(context) { }

        /// <summary>
        /// Same text as StringValue; no trimming or conversion is applied.
        /// </summary>
        public string Memo => this.field.Text;

        public override string StringValue => this.field.Text;

        internal override void Init(IDialogField iDialogField, ExtendedDialogTypes dialogType)
        {
            // base.Init runs before the type check and inflation, so shared state such as notEmpty
            // and intellixLayout is set first.
            base.Init(iDialogField, dialogType);

            if (iDialogField.MemoField == null)
            {
                throw new ArgumentException();
            }

            Inflate(this.Context, Resource.Layout.MemoField, this);

            this.label = FindViewById<TextView>(Resource.Id.label);
            this.layout = FindViewById<TextInputLayout>(Resource.Id.layout);
            this.field = FindViewById<TextInputEditText>(Resource.Id.field);
            var selectList = FindViewById<View>(Resource.Id.selectList);

            if (iDialogField.NotEmpty)
            {
                this.label.Text = iDialogField.Label + " *";
            }
            else
            {
                this.label.Text = iDialogField.Label;
            }

            if (!string.IsNullOrEmpty(iDialogField.MemoField.PrefilledValue))
            {
                field.Text = iDialogField.MemoField.PrefilledValue;
            }

            // For Store and InfoDialog a non-empty stored memo overrides the prefilled value;
            // empty stored memos leave the prefill in place.
            if (dialogType == ExtendedDialogTypes.Store || dialogType == ExtendedDialogTypes.InfoDialog)
            {
                if (!string.IsNullOrEmpty(iDialogField.MemoField.Memo))
                {
                    field.Text = iDialogField.MemoField.Memo;
                }
            }

            if (iDialogField.ReadOnly)
            {
                // Read-only memos cannot take focus, lose the field background and hide the
                // cursor; the selectList view stays visible only in this case.
                this.field.Focusable = false;
                this.field.FocusableInTouchMode = false;
                this.field.SetTextColor(AbsFieldView.readOnlyColor);
                this.field.SetBackgroundColor(Color.Transparent);
                this.field.SetCursorVisible(false);
            }
            else
            {
                selectList.Visibility = ViewStates.Gone;
            }

            this.field.AddTextChangedListener(this);
            // The view itself handles focus changes through a listener implementation from its
            // base class.
            this.field.OnFocusChangeListener = this;
        }

        public override bool HasValue()
        {
            return !string.IsNullOrEmpty(this.field.Text);
        }

        /// <summary>
        /// Only the required rule is checked: an empty field fails only when notEmpty is set.
        /// </summary>
        public override void Check()
        {
            this.Error = false;

            if (!this.HasValue() && this.notEmpty)
            {
                this.Error = true;
                this.layout.Error = StringResources.field_empty_error;
                this.label.SetTextColor(AbsFieldView.errorColor);
            }

            if (!Error)
            {
                this.layout.Error = null;
                this.label.SetTextColor(AbsFieldView.readOnlyColor);
            }
        }

        #region ITextWatcher implementation

        public void AfterTextChanged(IEditable s)
        {
            if (this.intellixLayout != null)
            {
                this.intellixLayout.Visibility = IsIntellixSuggestion() ? ViewStates.Visible : ViewStates.Invisible;
            }
        }

        public void BeforeTextChanged(Java.Lang.ICharSequence s, int start, int count, int after)
        {
            // The first edit after a failed Check clears the error message and restores the label
            // colour.
            if (this.Error)
            {
                this.Error = false;
                this.layout.Error = null;
                this.label.SetTextColor(AbsFieldView.readOnlyColor);
            }
        }

        public void OnTextChanged(Java.Lang.ICharSequence s, int start, int before, int count)
        {

        }

        #endregion

        /// <summary>
        /// True when any string suggestion equals the whole current text, ignoring case; with no
        /// suggestions it is false.
        /// </summary>
        private bool IsIntellixSuggestion()
        {
            return this.suggestions == null ? false : this.suggestions.Any(s => s is string && (s as string).Equals(this.field.Text, StringComparison.InvariantCultureIgnoreCase));     
        }
    }
}
