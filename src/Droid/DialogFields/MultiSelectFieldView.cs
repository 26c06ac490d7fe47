/*
 * Presents a dialog field that holds several keyword values as one comma-separated, read-only text
 * line, which changes only through a select list. Init fills the private values list and the
 * visible text together from the prefilled values, so StringValue and the field text stay in step.
 * When the select list is open, UpdateSelectList splits the current text back into entries to mark
 * them as selected. OnMultiEntrySelected then replaces the list and the text with the user's
 * choice. Check reports an error only when a required field is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Android.Graphics;
using Android.Text;
using Android.Views;
using Android.Widget;
using DocuWare.Platform.ServerClient;
using Google.Android.Material.TextField;
using Mobile4.PlatformWrappers;
using Mobile4.Droid.Localization;
using Mobile4.Droid.Util;
namespace Mobile4.Droid.DialogFields
{
    /// <summary>
    /// Values and the field text are kept equal: both are rebuilt together in Init and in
    /// OnMultiEntrySelected.
    /// </summary>
    public class MultiSelectFieldView: AbsSelectableFieldView
    {
        private TextInputEditText field;
        private TextInputLayout layout;
        private TextView label;
        private ImageButton selectListButton;
        private List<string> values;
        public List<string> Values => values;

        public override string StringValue => string.Join(valueSeparator, values);
        
        /// <summary>
        /// Used both to join values for display and as the Regex.Split pattern in UpdateSelectList;
        /// ", " has no regex metacharacters, so it splits literally.
        /// </summary>
        private string valueSeparator = ", ";

        public MultiSelectFieldView(Android.Content.Context context) : base(context)
        {
        }

        internal override void Init(IDialogField iDialogField, ExtendedDialogTypes dialogType)
        {
            base.Init(iDialogField, dialogType);
            // A view of this type cannot work without the multi-select settings, so it fails early
            // instead of later in the prefill step.
            if (iDialogField.DecisionMultiSelectField == null)
            {
                throw new ArgumentException();
            }

            values = new List<string>();

            Inflate(Context, Resource.Layout.dialog_multi_select, this);
            label = FindViewById<TextView>(Resource.Id.label);
            layout = FindViewById<TextInputLayout>(Resource.Id.layout);
            field = FindViewById<TextInputEditText>(Resource.Id.field);
            selectListButton = FindViewById<ImageButton>(Resource.Id.selectListButton);
            var divider = FindViewById<View>(Resource.Id.divider);
            selectListButton.Click += (sender, e) =>
            {
                OnSelectListClick(EventArgs.Empty);
            };
            if (iDialogField.NotEmpty)
            {
                label.Text = iDialogField.Label + " *";
            }
            else
            {
                label.Text = iDialogField.Label;
            }

            if (iDialogField.DecisionMultiSelectField.PrefilledValues != null &&
                iDialogField.DecisionMultiSelectField.PrefilledValues.Count > 0)
            {
                var sb = new Java.Lang.StringBuilder();
                foreach (var prefilledValue in iDialogField.DecisionMultiSelectField.PrefilledValues)
                {
                    // Appends the separator before every keyword but the first, so keywords "A"
                    // and "B" become "A, B" with no trailing separator.
                    if (sb.Length() > 0)
                        sb.Append(valueSeparator);
                    values.Add(prefilledValue.Keyword);

                    sb.Append(prefilledValue.Keyword);
                }

                field.Text = sb.ToString();
            }

            if (iDialogField.ReadOnly)
            {
                field.Focusable = false;
                field.FocusableInTouchMode = false;
                field.SetTextColor(readOnlyColor);
                field.SetBackgroundColor(Color.Transparent);
                field.SetCursorVisible(false);
            }
            else
            {
                divider.Visibility = ViewStates.Gone;
            }

            // Multi-select text is never typed, so focus and cursor are turned off even for
            // editable fields; unlike the read-only branch, the text colour and background stay as
            // they are.
            if (iDialogField.IsMultiSelect)
            {
                field.Focusable = false;
                field.FocusableInTouchMode = false;
                field.SetCursorVisible(false);
            }

            field.OnFocusChangeListener = this;

            // The button only appears when the field is editable and actually has a select list.
            if (iDialogField.ReadOnly || !iDialogField.HasSelectList)
            {
                selectListButton.Visibility = ViewStates.Gone;
            }
        }

        public override bool HasValue()
        {
            return !string.IsNullOrEmpty(field.Text);
        }

        public override void Check()
        {
            // Resets the error first so a value entered since the last check clears an earlier
            // error.
            Error = false;
            if (!HasValue())
            {
                if (notEmpty)
                {
                    Error = true;
                    layout.Error = StringResources.field_empty_error;
                    label.SetTextColor(errorColor);
                }
            }

            // Clearing also restores the label colour set to errorColor by a failed check.
            if (!Error)
            {
                layout.Error = null;
                label.SetTextColor(readOnlyColor);
            }
        }

        internal override View AnchorView => this.field;

        internal override View SelectListButton => selectListButton;

        internal override bool ShowFiltering => false;

        internal override async void UpdateSelectList()
        {
            // Refreshes only while the list is on screen; otherwise nothing is fetched.
            if (selectListManager?.IsShowing ?? false)
            {
                base.UpdateSelectList();
                try
                {
                    var items = await iDialogField.GetSelectListEntriesAsync<string>(expression, tokenSource.Token);
                    // Turns "A, B" back into ["A", "B"] so the list can mark those entries as
                    // selected; an empty field gives null, meaning nothing is selected.
                    var selectedItems = string.IsNullOrEmpty(field.Text) ? null : Regex.Split(field.Text, valueSeparator).ToList();

                    // Fetched items are passed as suggestions, not entries, and no filtering by
                    // typed text happens here because ShowFiltering is false.
                    selectListManager.Refresh(entries: null, suggestions: items, selectedEntries: selectedItems);
                }
                catch (Exception e)
                {
                    // The list is dismissed before the error is handled so it does not stay open
                    // with stale content.
                    DismissSelectList();
                    ExceptionHandler.Handle(e);
                }
            }
        }

        /// <summary>
        /// Single-entry selection leaves the field unchanged; values change only through
        /// OnMultiEntrySelected.
        /// </summary>
        protected override void OnEntrySelected(string entry) { }

        private void ShowError(string message)
        {
            Error = true;
            label.SetTextColor(errorColor);
            layout.Error = message;
        }

        internal void OnMultiEntrySelected(List<string> selectedEntries)
        {
            // Replacing values is only valid when the dialog field is multi-select.
            if (!IsMultiSelect)
            {
                throw new InvalidOperationException();
            }

            // The previous selection is replaced, not merged: selecting ["B"] after ["A", "B"]
            // leaves only "B".
            values.Clear();
            values.AddRange(selectedEntries);
            field.Text = string.Join(valueSeparator, selectedEntries);
        }

        internal override bool IsMultiSelect => iDialogField.IsMultiSelect;
    }
}
