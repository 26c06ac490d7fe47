/*
 * Edits a dialog's integer or decimal field as text, and keeps that text in the device's decimal
 * separator and a single leading minus sign. A static constructor reads the locale separator once.
 * AfterTextChanged rewrites the text as it is typed: it swaps the separator, adds a leading zero,
 * moves the minus sign and changes the key filter. Check enforces the field's precision and the
 * required flag. UpdateSelectList fetches numeric entries using the typed text as a prefix and
 * shows them, with filtered suggestions, in the same number format. InitFieldMin and InitFieldMax
 * set the view up as one end of a range search.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using DocuWare.Platform.ServerClient;
using Google.Android.Material.TextField;
using Java.Text;
using Java.Util;
using Mobile4.Droid.Localization;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.DialogFields
{
    public class NumericFieldView : AbsSelectableFieldView, ITextWatcher, IRangeSearchable
    {
        const char DecimalSeparatorComma = ',';
        const char DecimalSeparatorPoint = '.';

        TextInputEditText field;
        TextInputLayout layout;
        TextView label;

        int precision;
        /// <summary>
        /// Shared by all instances and set once from the default locale's decimal symbols; Check
        /// and AfterTextChanged both depend on it.
        /// </summary>
        static char decimalSeparator;
        ImageButton selectListButton;

        public NumericFieldView(Context context) : base(context) {}

        static NumericFieldView()
        {
            var symbols = new DecimalFormatSymbols();
            decimalSeparator = symbols.DecimalSeparator;
        }

        public string Value => this.field.Text;

        /// <summary>
        /// Commas become points, so a German-style "3,5" is reported as "3.5".
        /// </summary>
        public override string StringValue => Convert.ToString(this.field.Text, CultureInfo.InvariantCulture).Replace(DecimalSeparatorComma, DecimalSeparatorPoint);

        /// <summary>
        /// Only digits and "-" can be typed, plus both separators when allowDecimalSeparator is
        /// true; AfterTextChanged drops the separators once the text already has one.
        /// </summary>
        private void ResetCharactersFilter(bool allowDecimalSeparator = true)
        {
            var allowedCharacters = "-0123456789";

            if (allowDecimalSeparator)
            {
                allowedCharacters += $"{DecimalSeparatorComma}{DecimalSeparatorPoint}";
            }

            this.field.KeyListener = DigitsKeyListener.GetInstance(allowedCharacters);

        }

        internal override void Init(IDialogField iDialogField, ExtendedDialogTypes dialogType)
        {
            base.Init(iDialogField, dialogType);
           
            if (iDialogField.NumericField == null)
            {
                throw new ArgumentException();   
            }

            Inflate(this.Context, Resource.Layout.NumericField, this);

            this.label = FindViewById<TextView>(Resource.Id.label);
            this.layout = FindViewById<TextInputLayout>(Resource.Id.layout);
            this.field = FindViewById<TextInputEditText>(Resource.Id.field);
            this.selectListButton = FindViewById<ImageButton>(Resource.Id.selectListButton);
            var numberPad = FindViewById<View>(Resource.Id.numberPad);

            this.selectListButton.Click += (sender, e) =>
            {
                if (selectListManager == null || !selectListManager.IsShowing)
                {
                    // The analytics label depends on precision: above zero it reports "Decimal",
                    // otherwise "Integer".
                    AppCenterAnalytics.TrackEventReleaseOnly("Select list used", new Dictionary<string, string>() { { "Field type", precision > 0 ? "Decimal" : "Integer"} });
                }

                OnSelectListClick(EventArgs.Empty);
            };

            if (iDialogField.NotEmpty)
            {
                this.label.Text = iDialogField.Label + " *";
            }
            else
            {
                this.label.Text = iDialogField.Label;
            }

            this.precision = iDialogField.NumericField.Precision;

            if (iDialogField.NumericField.PrefilledValue.HasValue)
            {
                // Values are shown with exactly precision decimals in the current culture, so 3.5
                // with precision 2 appears as "3.50" or "3,50".
                this.field.Text = iDialogField.NumericField.PrefilledValue.Value.ToString("F" + this.precision, CultureInfo.CurrentCulture);
            }

            // A stored value overrides the prefill only for Store and InfoDialog.
            if (dialogType == ExtendedDialogTypes.Store || dialogType == ExtendedDialogTypes.InfoDialog)
            {
                if (iDialogField.NumericField.Value.HasValue)
                {
                    this.field.Text = iDialogField.NumericField.Value.Value.ToString("F" + this.precision, CultureInfo.CurrentCulture);
                }
            }

            if (iDialogField.ReadOnly)
            {
                this.field.Focusable = false;
                this.field.FocusableInTouchMode = false;
                this.field.SetTextColor(AbsFieldView.readOnlyColor);
                this.field.SetBackgroundColor(Color.Transparent);
                this.field.SetCursorVisible(false);

            }
            else
            {
                // The numberPad view stays only for read-only fields.
                numberPad.Visibility = ViewStates.Gone;
            }

            selectListType = (SelectListType)iDialogField.NumericField.SelectListType;

            // The key filter is set before the watcher is attached and is then kept up to date by
            // AfterTextChanged.
            ResetCharactersFilter();

            this.field.AddTextChangedListener(this);
            this.field.OnFocusChangeListener = this;

            if (iDialogField.ReadOnly || !iDialogField.HasSelectList)
            {
                this.selectListButton.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// A lone "-" does not count as a value; "-5" does.
        /// </summary>
        public override bool HasValue()
        {
            return !string.IsNullOrEmpty(field.Text) && (!field.Text.StartsWith("-", StringComparison.InvariantCultureIgnoreCase) || field.Text.Length > 1);
        }

        public override void Check()
        {
            Error = false;

            if (this.HasValue())
            {
                // Only the locale separator is searched, which works because AfterTextChanged has
                // already turned any other separator into it.
                var index = this.field.Text.IndexOf(decimalSeparator);
                if (index >= 0)
                {
                    index++;
                    var fraction = this.field.Text.Substring(index);
                    // With precision 2, "1.234" has the fraction "234" of length 3 and fails.
                    // Precision 0 or 1 picks the singular word for the message.
                    if (fraction.Length > precision)
                    {
                        if (precision > 1)
                        {
                            ShowError(StringResources.precission_error.Replace("%d", precision.ToString()).Replace("%s", StringResources.digits));
                        }
                        else
                        {
                            ShowError(StringResources.precission_error.Replace("%d", precision.ToString()).Replace("%s", StringResources.digit));
                        }
                    }
                }
            }

            // The required check runs only when no precision error was raised, so only one message
            // is shown.
            if (!Error && !this.HasValue() && this.notEmpty)
            {
                ShowError(StringResources.field_empty_error);
            }

            if (!Error)
            {
                this.layout.Error = null;
                this.label.SetTextColor(AbsFieldView.readOnlyColor);
            }
        }

        internal override View AnchorView => this.field;

        internal override View SelectListButton => this.selectListButton;

        internal override bool ShowFiltering => this.iDialogField.NumericField.AllowFiltering && this.selectListType != SelectListType.ListOnly;

        internal override async void UpdateSelectList()
        {
            if (selectListManager != null && selectListManager.IsShowing)
            {
                base.UpdateSelectList();

                // A lone "-" is not used as a prefix.
                if (field.Text.Length > 0 && field.Text != "-")
                {
                    // The opposite separator is dropped from the prefix. In a comma locale
                    // "1.000,5" becomes "1000,5".
                    this.expression.ValuePrefix = field.Text.Replace(OppositeDecimalSeparator(decimalSeparator).ToString(), null);
                }

                // For decimal fields in comma locales the prefix is rebuilt from the raw text with
                // points, so "1,5" is sent as "1.5".
                if (this.iDialogField.FieldType == DialogFieldTypeEnum.Decimal && !string.IsNullOrEmpty(this.expression.ValuePrefix) && decimalSeparator == DecimalSeparatorComma)
                {
                    this.expression.ValuePrefix = this.field.Text.Replace(DecimalSeparatorComma, DecimalSeparatorPoint);
                }

                try
                {
                    var values = await this.iDialogField.GetSelectListEntriesAsync<double>(this.expression, this.tokenSource.Token).ConfigureAwait(true);

                    // Filter the sugessions
                    List<string> textSuggestions = new List<string>();
                    this.suggestions?.ForEach(s =>
                    {
                        // Only double suggestions are used, formatted like the entries and kept
                        // when the text is empty or the formatted value starts with it. With text
                        // "3" and precision 1, 3.25 shows as "3.3" (or "3,3") and is kept.
                        if (s != null && s is double doubleSuggestion)
                        {
                            var value = doubleSuggestion.ToString("F" + this.precision, CultureInfo.CurrentCulture);
                            if (this.field.Text.Length == 0 || value.StartsWith(this.field.Text, StringComparison.InvariantCultureIgnoreCase))
                            {
                                textSuggestions.Add(value);
                            }
                        }
                    });

                    List<string> entries = values.ConvertAll(v => v.ToString("F" + this.precision, CultureInfo.CurrentCulture));

                    selectListManager.Refresh(entries, textSuggestions);
                }
                catch (Exception ex)
                {
                    this.DismissSelectList();
                    ExceptionHandler.Handle(ex);
                }
            }
        }

        protected override void OnEntrySelected(string entry)
        {
            // Setting the text also runs AfterTextChanged, which normalises it and refreshes the
            // list; the cursor is then moved to the end.
            this.field.Text = entry;
            this.field.SetSelection(field.Text.Length);
            if (this.intellixLayout != null)
            {
                this.intellixLayout.Visibility = IsIntellixSuggestion() ? ViewStates.Visible : ViewStates.Invisible;
            }
        }

        #region ITextWatcherImplementation

        public void AfterTextChanged(IEditable s)
        {
            // The watcher is removed while this method rewrites the text, so those writes do not
            // re-enter it; it is added back before the list update.
            this.field.RemoveTextChangedListener(this);

            int decimalIndex = -1;
            char separator = '\0';

            // A point is looked for before a comma, and the first one found decides decimalIndex.
            foreach (var char2check in new[] { DecimalSeparatorPoint, DecimalSeparatorComma })
            {
                decimalIndex = this.field.Text.IndexOf(char2check);
                if (decimalIndex >= 0)
                {
                    separator = char2check;
                    break;
                }
            }

            // adapt point and comma
            if (separator != decimalSeparator)
            {
                int startIndex = this.field.SelectionStart;
                int endIndex = this.field.SelectionEnd;
                this.field.Text = this.field.Text.Replace(separator, decimalSeparator);
                this.field.SetSelection(startIndex, endIndex);
            }

            // Counted after the separator swap and before any zero is inserted.
            var numberOfMinusZigns = this.field.Text.Count(c => c == '-');

            if (decimalIndex < 0)
            {
                ResetCharactersFilter(true);
            }
            else
            {
                // A bare separator becomes "0." and "-." becomes "-0." (with the locale
                // separator). Text such as "-.5" becomes "-0.5"; ".5" is left as it is.
                if ((decimalIndex == 0 && this.field.Text.Length == 1) || (decimalIndex == 1 && this.field.Text.StartsWith("-", StringComparison.InvariantCultureIgnoreCase)))
                {
                    this.field.Text = this.field.Text.Insert(decimalIndex, "0");					
                    this.field.SetSelection(this.field.Text.Length);					
                }

                // Once a separator is present, separators can no longer be typed, which blocks a
                // second one.
                ResetCharactersFilter(false);
            }

            // Misplaced or repeated minus signs are removed. A single one is moved to the front,
            // so "5-" becomes "-5", while "--5" becomes "5".
            if (numberOfMinusZigns > 1 || (numberOfMinusZigns == 1 && !this.field.Text.StartsWith("-", StringComparison.InvariantCultureIgnoreCase)))
            {
                this.field.Text = this.field.Text.Replace("-", "");
                if (numberOfMinusZigns == 1)
                {
                    this.field.Text = this.field.Text.Insert(0, "-");
                }

                this.field.SetSelection(this.field.Text.Length);
            }

            this.field.AddTextChangedListener(this);
            if (this.intellixLayout != null)
            {
                this.intellixLayout.Visibility = this.IsIntellixSuggestion() ? ViewStates.Visible : ViewStates.Invisible;
            }

            this.UpdateSelectList();
        }

        public void BeforeTextChanged(Java.Lang.ICharSequence s, int start, int count, int after)
        {
            if (Error)
            {
                Error = false;
                layout.Error = null;
                label.SetTextColor(AbsFieldView.readOnlyColor);
            }
        }

        public void OnTextChanged(Java.Lang.ICharSequence s, int start, int before, int count)
        {

        }

        #endregion 

        public void InitFieldMin(IDialogField iDialogField)
        {
            this.label.Visibility = ViewStates.Invisible;
        }

        /// <summary>
        /// The maximum end of a range clears the text and uses the second prefilled value,
        /// formatted with the same precision.
        /// </summary>
        public void InitFieldMax(IDialogField iDialogField)
        {
            this.label.Visibility = ViewStates.Invisible;
            this.field.Text = string.Empty;
            if (iDialogField.NumericField.PrefilledValue2.HasValue)
            {
                this.field.Text = iDialogField.NumericField.PrefilledValue2.Value.ToString("F" + this.precision, CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Only the first suggestion is checked. A null suggestion matches an empty field. A double
        /// matches when the parsed text equals it rounded to precision, for example 3.456 with
        /// precision 2 matches "3.46".
        /// </summary>
        private bool IsIntellixSuggestion()
        {
            if (this.suggestions != null && this.suggestions.Count > 0)
            {
                if (this.suggestions[0] == null && string.IsNullOrEmpty(this.field.Text))
                {
                    return true;
                }

                if (this.suggestions[0] is double suggestion && !string.IsNullOrEmpty(this.field.Text))
                {
                    return double.TryParse(this.field.Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out double number)
                        && Math.Round(suggestion, this.precision).Equals(number);
                }
            }

            return false;
        }

        void ShowError(string message)
        {
            this.Error = true;

            this.label.SetTextColor(AbsFieldView.errorColor);
            this.layout.Error = message;
        }

        /// <summary>
        /// Swaps comma and point; any other character throws.
        /// </summary>
        static char OppositeDecimalSeparator(char decimalSeparator)
        {
            switch (decimalSeparator)
            {
                case DecimalSeparatorComma:
                    return DecimalSeparatorPoint;
                case DecimalSeparatorPoint:
                    return DecimalSeparatorComma;
                default:
                    throw new ArgumentException("The provided character is not a valid decimal separator.");
            }
        }
    }
}
