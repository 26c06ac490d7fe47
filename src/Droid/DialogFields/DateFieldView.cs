/*
 * Shows a date-only dialog field as a tappable chip that opens the platform date picker, with a
 * remove button and an optional select list of dates. Init builds the view from the field
 * description and seeds the value from the prefill, the stored data or the current moment. The
 * Date property is the one place that keeps the backing value and the displayed text in step.
 * Picker results, list entries and the remove button all go through Date and then refresh the
 * suggestion marker, the remove button and validation. As one end of a range, InitFieldMin or
 * InitFieldMax sets which time of day a picked date is stored with.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using DocuWare.Platform.ServerClient;
using Google.Android.Material.TextField;
using Mobile4.Droid.Localization;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.DialogFields
{
    public class DateFieldView : AbsSelectableFieldView, DatePickerDialog.IOnDateSetListener, IRangeSearchable
    {
        private RelativeLayout chip;
        private ImageButton removeButton;
        private TextInputLayout layout;
        private TextView field;
        private TextView label;
        private ImageButton selectListButton;

        private bool isCurrentDate;
        /// <summary>
        /// Set to true only by InitFieldMax. OnDateSet then stores 23:59:59 instead of midnight, so
        /// an upper bound covers the whole chosen day.
        /// </summary>
        private bool isMaxField = false;

        /// <summary>
        /// Right padding for the text while the remove button is hidden. It is computed once from
        /// 16 dp, using the activity that is current when the type is first used.
        /// </summary>
        private static readonly int text_padding;

        private DateTimeOffset? date;

        public DateFieldView(Context context) : base(context)
        {
        }

        static DateFieldView()
        {
            text_padding = (int)Util.Util.PxFromDp(BaseActivity.CurrentActivity, 16);
        }

        public DateTimeOffset? Date
        {
            get => date;
            // A value equal to the current one is skipped, so the text isn't rewritten.
            // DateTimeOffset equality compares instants, so the same moment at another offset also
            // counts as equal. Only the local calendar date is shown, in the culture's short
            // pattern, while the full value with its time is kept.
            set
            {
                if (date.HasValue)
                    if (date.Value.Equals(value)) return;
                date = value;

                if (date.HasValue)
                    this.field.Text = date.Value.LocalDateTime.Date.ToString("d", CultureInfo.CurrentCulture);
                else
                    this.field.Text = StringResources.pick_a_date;
            }
        }

        public override bool IsDynamicValue => isCurrentDate;

        /// <summary>
        /// Gives local midnight of the date in round-trip "o" format. LocalDateTime has local kind,
        /// so the result carries the device offset and has the shape
        /// yyyy-MM-ddT00:00:00.0000000+hh:mm. An unset date gives an empty string.
        /// </summary>
        public override string StringValue
        {
            get
            {
                if (!Date.HasValue)
                    return string.Empty;
                else
                    return Date.Value.LocalDateTime.Date.ToString("o");
            }
        }

        /// <summary>
        /// Must run before the view is used, because it inflates the layout and finds every child
        /// view the other members use. A field without DateField is rejected with ArgumentException
        /// after base.Init has already run.
        /// </summary>
        internal override void Init(IDialogField iDialogField, ExtendedDialogTypes dialogType)
        {
            base.Init(iDialogField, dialogType);
            if (iDialogField.DateField == null)
            {
                throw new ArgumentException();
            }
            Inflate(Context, Resource.Layout.date_field_view, this);

            label = FindViewById<TextView>(Resource.Id.field_label);
            layout = FindViewById<TextInputLayout>(Resource.Id.text_input_layout);
            chip = FindViewById<RelativeLayout>(Resource.Id.chip);
            field = FindViewById<TextView>(Resource.Id.edit_text);
            selectListButton = FindViewById<ImageButton>(Resource.Id.btn_select);
            removeButton = FindViewById<ImageButton>(Resource.Id.btn_discard);

            var divider1 = FindViewById<View>(Resource.Id.divider1);
            var divider2 = FindViewById<View>(Resource.Id.divider2);

            // The select-list button is hidden for this field name. The later ReadOnly and
            // HasSelectList check can also hide it, but nothing here shows it again.
            if (DBFieldName == "DWSTOREDATETIME")
            {
                selectListButton.Visibility = ViewStates.Gone;
            }
            selectListButton.Click += (sender, e) =>
            {
                // The analytics event is sent only when the list isn't already showing, so a tap
                // while it is open isn't counted again.
                if (selectListManager == null || !selectListManager.IsShowing)
                {
                    //Send event to analytics
                    var analyticsProperties = new Dictionary<string, string>();
                    analyticsProperties.Add("Field type", "Date");
                    AppCenterAnalytics.TrackEventReleaseOnly("Select list used", analyticsProperties);
                }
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
            field.Text = StringResources.pick_a_date;

            isCurrentDate = iDialogField.DateField.IsCurrentDate;
            // Order matters. The prefill is applied first, then a stored date overrides it in
            // store and info dialogs. In other dialog types the current-date flag overrides it
            // with now.
            if (iDialogField.DateField.PrefilledValue.HasValue)
            {
                Date = iDialogField.DateField.PrefilledValue.Value;
            }
            if (dialogType == ExtendedDialogTypes.Store || dialogType == ExtendedDialogTypes.InfoDialog)
            {
                if (iDialogField.DateField.Date.HasValue)
                {
                    Date = iDialogField.DateField.Date.Value;
                }
            }
            else
            {
                if (isCurrentDate)
                {
                    Date = DateTime.Now;
                }
            }

            // A disabled chip opens no picker, and ShowHideButton then hides the remove button.
            if (iDialogField.ReadOnly)
            {
                chip.Enabled = false;
                field.SetTextColor(readOnlyColor);
                divider1.SetBackgroundColor(Color.Transparent);
                ShowHideButton();
            }
            else
            {
                divider2.Visibility = ViewStates.Gone;
            }
            // While the placeholder is shown there is nothing to remove, so the button is hidden
            // and the text padded.
            if (field.Text.Equals(StringResources.pick_a_date))
            {
                ShowHideButton();
            }

            selectListType = (SelectListType)iDialogField.DateField.SelectListType;

            // Any open select list is closed before the picker opens on the chosen date or on
            // today. Android months are zero-based, so March (3) is passed as 2. The result
            // arrives in OnDateSet because this view is the listener.
            chip.Click += (sender, e) =>
            {
                DismissSelectList();
                DateTime current = DateTime.Now;
                if (Date.HasValue)
                    current = Date.Value.LocalDateTime.Date;
                DatePickerDialog dialog = new DatePickerDialog(Context, Resource.Style.DatePicker, this, current.Year, current.Month - 1, current.Day);
                dialog.Show();
            };

            removeButton.Click += (sender, e) =>
            {
                Date = null;
                if (intellixLayout != null)
                {
                    intellixLayout.Visibility = IsIntellixSuggestion() ? ViewStates.Visible : ViewStates.Invisible;
                }
                ShowHideButton();
                Check();
            };

            if (iDialogField.ReadOnly || !iDialogField.HasSelectList)
            {
                selectListButton.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Judged from the displayed text, not from the backing date. Any text other than empty or
        /// the placeholder counts as a value.
        /// </summary>
        public override bool HasValue()
        {
            return !String.IsNullOrEmpty(field.Text) && !field.Text.Equals(StringResources.pick_a_date);
        }

        public override void Check()
        {
            Error = false;
            if (!this.HasValue() && notEmpty)
            {
                Error = true;
                layout.Error = StringResources.field_empty_error;
                label.SetTextColor(errorColor);
            }

            if (!Error)
            {
                layout.Error = null;
                label.SetTextColor(readOnlyColor);
            }
        }

        internal override View AnchorView => chip;

        internal override View SelectListButton => selectListButton;

        /// <summary>
        /// Filtering is offered only when the field allows it and the select list type isn't List.
        /// </summary>
        internal override bool ShowFiltering => iDialogField.DateField.AllowFiltering && selectListType != SelectListType.List;

        public override void ShowSelectList(List<DialogExpressionCondition> conditions)
        {
            base.ShowSelectList(conditions);
            if (selectListManager != null && selectListManager.IsShowing)
                RequestFocus();
        }
        // ReSharper disable once ImplicitlyCapturedClosure
        internal override void UpdateSelectList()
        {

            // Works only while the list is showing. Entries are fetched asynchronously for the
            // current expression and token. The continuation fills the list, and any failure
            // closes the list and goes to ExceptionHandler.
            if (selectListManager != null && selectListManager.IsShowing)
            {
                base.UpdateSelectList();
                var awaiter = iDialogField.GetSelectListEntriesAsync<DateTime>(expression, tokenSource.Token)
                           .GetAwaiter();
                awaiter.OnCompleted(() =>
                            {
                                try
                                {
                                    // GetResult rethrows any failure of the fetch, cancellation
                                    // included, so it has to stay inside the try.
                                    var dates = awaiter.GetResult();

                                    var textSuggestions = new List<string>();
                                    if (suggestions != null)
                                    {
                                        suggestions.ForEach(s => {
                                            // Only DateTimeOffset suggestions are listed, so null
                                            // or other kinds are dropped.
                                            if (s != null && s is DateTimeOffset)
                                            {
                                                DateTimeOffset dateTimeOffset = (DateTimeOffset)s;
                                                textSuggestions.Add(dateTimeOffset.Date.ToString("d"));
                                            }
                                        });
                                    }

                                    // Uses the current culture's short date pattern, the same one
                                    // OnEntrySelected parses, so a chosen entry comes back as
                                    // local midnight of that day.
                                    var entries = dates.ConvertAll(d => d.Date.ToString("d"));
                                    selectListManager.Refresh(entries, textSuggestions);
                                }
                                catch (Exception e)
                                {
                                    DismissSelectList();
                                    ExceptionHandler.Handle(e);
                                }
                            });
            }
        }

        private void AfterSetDate()
        {
            if (intellixLayout != null)
            {
                intellixLayout.Visibility = IsIntellixSuggestion() ? ViewStates.Visible : ViewStates.Invisible;
            }
            ShowHideButton();
            Check();
        }

        protected override void OnEntrySelected(string entry)
        {
            // The string carries no offset, so Parse applies the local one and the result is local
            // midnight. Unlike OnDateSet, this ignores isMaxField.
            Date = DateTimeOffset.Parse(entry, CultureInfo.CurrentCulture);
            AfterSetDate();
        }

        /// <summary>
        /// The year, month and day arguments are not used; the date is read from view.DateTime. The
        /// DateTime built here has unspecified kind, so the DateTimeOffset constructor applies the
        /// local offset.
        /// </summary>
        public void OnDateSet(DatePicker view, int year, int month, int dayOfMonth)
        {
            DateTime date = isMaxField
                ? new DateTime(view.DateTime.Year, view.DateTime.Month, view.DateTime.Day, 23, 59, 59)
                : new DateTime(view.DateTime.Year, view.DateTime.Month, view.DateTime.Day);
            Date = new DateTimeOffset(date);

            AfterSetDate();
        }
        #region Search

        public void InitFieldMin(IDialogField iDialogField)
        {
            isMaxField = false;
            label.Visibility = ViewStates.Invisible;
        }

        /// <summary>
        /// Clears whatever Init set, then reseeds from the current-date flag or else from the
        /// second prefilled value. A value seeded here keeps its own time; only picked dates get
        /// 23:59:59.
        /// </summary>
        public void InitFieldMax(IDialogField iDialogField)
        {
            isMaxField = true;
            Date = null;
            label.Visibility = ViewStates.Invisible;
            field.Text = StringResources.pick_a_date;

            if (isCurrentDate)
            {
                Date = DateTime.Now;
            }
            else if (iDialogField.DateField.PrefilledValue2.HasValue)
            {
                Date = iDialogField.DateField.PrefilledValue2.Value;
            }

            ShowHideButton();
        }
        #endregion
        /// <summary>
        /// Looks only at the first suggestion. A null or empty list gives false. A null first entry
        /// with no date gives true, since both are empty. Otherwise the result is true only if a
        /// date is set, the first entry is a DateTimeOffset, and both fall on the same calendar
        /// date, each taken in its own offset.
        /// </summary>
        private bool IsIntellixSuggestion()
        {
            if (suggestions != null && suggestions.Count > 0)
            {
                if (suggestions[0] != null || Date.HasValue)
                {
                    if (Date.HasValue && suggestions[0] is DateTimeOffset)
                    {
                        return DateTime.Compare(Date.Value.Date, ((DateTimeOffset)suggestions[0]).Date) == 0;
                    }
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The remove button shows only for an enabled chip with a value. When the button is gone,
        /// the text gets text_padding on its right instead.
        /// </summary>
        private void ShowHideButton()
        {
            if (!chip.Enabled || !HasValue())
            {
                removeButton.Visibility = ViewStates.Gone;
                field.SetPadding(0, 0, text_padding, 0);
            }
            else
            {
                removeButton.Visibility = ViewStates.Visible;
                field.SetPadding(0, 0, 0 ,0);
            }
        }
    }
}
