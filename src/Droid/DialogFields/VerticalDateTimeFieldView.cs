/*
 * Shows a date and a time as two tappable chips for one dialog field and combines them into a
 * single local timestamp. Init inflates the layout, fills Date and Time from the prefilled value,
 * the stored value (Store and InfoDialog dialogs) or the current moment, and wires the chips to
 * the platform date and time pickers, whose callbacks set Date and Time again. The Date and Time
 * setters keep the chip texts in step. HasValue, Check and DateTime read the state back partly
 * through those texts. InitFieldMin and InitFieldMax adapt the view to serve as the lower or upper
 * end of a range, with the upper end defaulting to late-day times.
 */
using System;
using System.Globalization;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Text.Format;
using Android.Util;
using Android.Views;
using Android.Widget;
using Google.Android.Material.TextField;
using Mobile4.Droid.Localization;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.DialogFields
{
    public class VerticalDateTimeFieldView : AbsFieldView, DatePickerDialog.IOnDateSetListener, TimePickerDialog.IOnTimeSetListener, IRangeSearchable
    {
        public VerticalDateTimeFieldView(Context context) : base(context)
        {
        }

        /// <summary>
        /// Built from the local calendar day of Date plus the hours, minutes and seconds of Time,
        /// as a local DateTime converted to DateTimeOffset. For example, day D with Time 14:30:00
        /// gives D at 14:30:00 with the device's offset. It is null while either chip still shows
        /// its placeholder.
        /// </summary>
        public DateTimeOffset? DateTime
        {
            get
            {
                if (!HasValue())
                    return null;
                return new DateTime(Date.Value.LocalDateTime.Year, Date.Value.LocalDateTime.Month, Date.Value.LocalDateTime.Day, Time.Value.Hours, Time.Value.Minutes, Time.Value.Seconds, DateTimeKind.Local);
            }
        }

        public override bool IsDynamicValue => isCurrentDateTime;

        /// <summary>
        /// Round-trip "o" format of the local time, or the empty string when no complete value
        /// exists.
        /// </summary>
        public override string StringValue
        {
            get
            {
                DateTimeOffset? dateTimeOffset = DateTime;
                if (!dateTimeOffset.HasValue)
                {
                    return string.Empty;
                }

                return dateTimeOffset.Value.LocalDateTime.ToString("o");
            }
        }

        internal override void Init(IDialogField iDialogField, ExtendedDialogTypes dialogType)
        {
            base.Init(iDialogField, dialogType);

            // A field without DateTimeField data cannot be shown by this view.
            if (iDialogField.DateTimeField == null)
                throw new ArgumentException();

            Inflate(Context, Resource.Layout.fragment_field_datetime_vertical, this);

            label = FindViewById<TextView>(Resource.Id.field_label_vertical_date_time);
            layout = FindViewById<TextInputLayout>(Resource.Id.text_input_layout_vertical_date_time);
            chipDate = FindViewById<RelativeLayout>(Resource.Id.chip_date);
            fieldDate = FindViewById<TextView>(Resource.Id.field_vertical_date_chip);
            removeDateButton = FindViewById<ImageButton>(Resource.Id.button_remove_date);
            View separatorMarker = FindViewById<View>(Resource.Id.vertical_edit_text_separator_marker);
            View chipSeparatorView = FindViewById<View>(Resource.Id.chip_separator);

            chipTime = FindViewById<RelativeLayout>(Resource.Id.chip_time);
            fieldTime = FindViewById<TextView>(Resource.Id.field_vertical_time_chip);
            removeTimeButton = FindViewById<ImageButton>(Resource.Id.button_remove_time);

            // Mandatory fields get " *" after the label.
            if (iDialogField.NotEmpty)
            {
                label.Text = iDialogField.Label + " *";
            }
            else
            {
                label.Text = iDialogField.Label;
            }

            // Placeholders are written first. HasValue treats these exact texts as no value, and
            // the Date and Time setters replace them.
            fieldDate.Text = StringResources.pick_a_date;
            fieldTime.Text = StringResources.pick_a_time;

            isCurrentDateTime = iDialogField.DateTimeField.IsCurrentDateTime;

            // The prefilled value is applied first and may be overwritten below by the stored
            // value or the current moment. Time comes from the local view of the same instant, so
            // both chips describe one moment.
            if (iDialogField.DateTimeField.PrefilledValue.HasValue)
            {
                Date = iDialogField.DateTimeField.PrefilledValue.Value;
                DateTimeOffset dt = Date.Value;
                dt = dt.ToLocalTime();
                Time = dt.TimeOfDay;
            }

            if (dialogType == ExtendedDialogTypes.Store || dialogType == ExtendedDialogTypes.InfoDialog)
            {
                if (iDialogField.DateTimeField.DateTime.HasValue)
                {
                    Date = iDialogField.DateTimeField.DateTime.Value;
                    DateTimeOffset dt = Date.Value;
                    dt = dt.ToLocalTime();
                    Time = dt.TimeOfDay;
                }
            }
            else if (isCurrentDateTime)
            {
                Date = System.DateTime.Now;
                DateTimeOffset dt = Date.Value;
                dt = dt.ToLocalTime();
                Time = dt.TimeOfDay;
            }

            // Read-only mode disables both chips, so the ShowHide methods hide the remove buttons
            // whatever the value.
            if (iDialogField.ReadOnly)
            {
                chipDate.Enabled = false;
                chipTime.Enabled = false;
                fieldDate.SetTextColor(readOnlyColor);
                fieldTime.SetTextColor(readOnlyColor);
                separatorMarker.SetBackgroundColor(Color.Transparent);
                ShowHideDateButton();
                ShowHideTimeButton();
            }
            else
            {
                chipSeparatorView.Visibility = ViewStates.Gone;
            }

            // A chip still showing its placeholder has no value, so its remove button is hidden
            // and the text padded.
            if (fieldDate.Text.Equals(StringResources.pick_a_date))
            {
                ShowHideDateButton();
            }

            if (fieldTime.Text.Equals(StringResources.pick_a_time))
            {
                ShowHideTimeButton();
            }

            chipDate.Click += (sender, e) =>
            {
                DateTime value = System.DateTime.Now;
                if (Date.HasValue)
                {
                    value = Date.Value.LocalDateTime.Date;
                }

                // The picker counts months from zero, hence Month - 1; for example, March (3) is
                // passed as 2. With no date set, the picker opens on today.
                DatePickerDialog dialog = new DatePickerDialog(Context, Resource.Style.MyTimePickerTheme, this, value.Year, value.Month - 1, value.Day);
                dialog.Show();
            };

            chipTime.Click += (sender, e) =>
            {
                TimeSpan value;
                // Seconds are dropped when the picker reopens. An empty upper-range field opens at
                // 23:59, and any other empty field at 00:00.
                if (Time.HasValue)
                {
                    value = new TimeSpan(Time.Value.Hours, Time.Value.Minutes, 0);
                }
                else if (isMaxField)
                {
                    value = new TimeSpan(23, 59, 59);
                }
                else
                {
                    value = new TimeSpan(0, 0, 0);
                }

                // 24-hour mode follows the device setting, which is read once into is24HourFormat.
                TimePickerDialog dialog = new TimePickerDialog(Context, Resource.Style.MyTimePickerTheme, this, value.Hours, value.Minutes, is24HourFormat);
                dialog.Show();
            };

            removeDateButton.Click += (sender, e) =>
            {
                Date = null;
                ShowHideDateButton();
                // Re-validates only when an error is already shown, so clearing a chip never
                // raises a new error by itself.
                if (Error)
                {
                    Check();
                }
            };

            removeTimeButton.Click += (sender, e) =>
            {
                Time = null;
                ShowHideTimeButton();
                if (Error)
                {
                    Check();
                }
            };
        }

        public override bool HasValue()
        {
            // Judged by the chip texts: both must be non-empty and differ from their placeholders.
            return (!string.IsNullOrEmpty(fieldDate.Text) && !fieldDate.Text.Equals(StringResources.pick_a_date) && !string.IsNullOrEmpty(fieldTime.Text) && !fieldTime.Text.Equals(StringResources.pick_a_time));
        }

        public override void Check()
        {
            // Example: notEmpty false, Date set, Time null. HasValue is false, the date branch
            // clears the error, and the time branch sets the time-empty error. With both empty and
            // notEmpty false, no error results.
            Error = false;

            if (!HasValue())
            {
                if (Date == null && (notEmpty || Time != null))
                {
                    Error = true;
                    layout.Error = StringResources.field_date_empty_error;
                }
                else
                {
                    layout.Error = null;
                }

                // The time check runs only if the date check passed, so at most one message shows,
                // and the date message takes priority.
                if (!Error) 
                { 
                    if (Time == null && (notEmpty || Date != null))
                    {
                        Error = true;
                        layout.Error = StringResources.field_time_empty_error;
                    }
                    else
                    {
                        layout.Error = null;
                    } 
                }
                
                if (Error)
                {
                    label.SetTextColor(errorColor);
                }
            }
            
            // Any path without an error ends with the message removed and the label in its normal
            // color.
            if (!Error)
            {
                layout.Error = null;
                label.SetTextColor(readOnlyColor);
            }
        }

        public void OnDateSet(DatePicker view, int year, int month, int dayOfMonth)
        {
            // Takes the date from the picker's DateTime, not from the year, month and day
            // arguments. Choosing a date with no time set fills in 23:59:00 for an upper-range
            // field and 00:00:00 otherwise.
            Date = view.DateTime;
            var time = Time;

            if (!time.HasValue)
            {
                time = isMaxField ? new TimeSpan(23, 59, 0) : new TimeSpan(0, 0, 0);
                Time = time;
                ShowHideTimeButton();
            }

            ShowHideDateButton();
            if (Error)
            {
                Check();
            }
        }

        public void OnTimeSet(TimePicker view, int hourOfDay, int minute)
        {
            // The picker supplies no seconds, so they are always zero.
            Time = new TimeSpan(hourOfDay, minute, 0);
            ShowHideTimeButton();
            if (Error)
            {
                Check();
            }
        }

        public void InitFieldMin(IDialogField iDialogField)
        {
            // Marks the lower end and hides the label, keeping whatever Init set.
            isMaxField = false;

            label.Visibility = ViewStates.Invisible;
        }

        public void InitFieldMax(IDialogField iDialogField)
        {
            isMaxField = true;
            // The upper end discards the values set by Init and starts again from the
            // placeholders. It then takes either the current moment (IsCurrentDateTime) or
            // PrefilledValue2.
            Date = null;
            Time = null;
            label.Visibility = ViewStates.Invisible;
            fieldDate.Text = StringResources.pick_a_date;
            fieldTime.Text = StringResources.pick_a_time;

            isCurrentDateTime = iDialogField.DateTimeField.IsCurrentDateTime;

            if (isCurrentDateTime)
            {
                Date = System.DateTime.Now;
                DateTimeOffset dt = Date.Value;
                dt = dt.ToLocalTime();
                Time = dt.TimeOfDay;
            }
            else
            {
                if (iDialogField.DateTimeField.PrefilledValue2.HasValue)
                {
                    Date = iDialogField.DateTimeField.PrefilledValue2.Value;
                    DateTimeOffset dt = Date.Value;
                    dt = dt.ToLocalTime();
                    Time = dt.TimeOfDay;
                }
            }

            ShowHideDateButton();
            ShowHideTimeButton();
        }

        private DateTimeOffset? Date
        {
            get
            {
                return date;
            }
            set
            {
                // Equal values are skipped. A null value always passes through and restores the
                // placeholder.
                if (date.HasValue && date.Value.Equals(value))
                {
                    return;
                }

                date = value;
                if (date.HasValue)
                {
                    // Shown in the current culture's short date pattern for the local calendar
                    // day.
                    fieldDate.Text = date.Value.LocalDateTime.Date.ToString("d", CultureInfo.CurrentCulture);
                }
                else
                {
                    fieldDate.Text = StringResources.pick_a_date;
                }
            }
        }

        private TimeSpan? Time
        {
            get
            {
                return time;
            }
            set
            {
                if (time.HasValue && time.Value.Equals(value))
                {
                    return;
                }

                time = value;
                if (time.HasValue)
                {
                    // A dummy day carries the time so it can be formatted with the culture's short
                    // time pattern, for example 14:30 or 2:30 PM.
                    DateTime dateTime = new DateTime(1, 1, 1, time.Value.Hours, time.Value.Minutes, time.Value.Seconds, DateTimeKind.Local);
                    fieldTime.Text = dateTime.ToString("t", CultureInfo.CurrentCulture);
                }
                else
                {
                    fieldTime.Text = StringResources.pick_a_time;
                }
            }
        }

        private void ShowHideDateButton()
        {
            // The remove button appears only for an enabled chip with a value. Otherwise the text
            // gets end padding of text_padding in place of the button.
            if (!chipDate.Enabled || !Date.HasValue)
            {
                removeDateButton.Visibility = ViewStates.Gone;
                fieldDate.SetPadding(0, 0, text_padding, 0);
            }
            else
            {
                removeDateButton.Visibility = ViewStates.Visible;
                fieldDate.SetPadding(0, 0, 0, 0);
            }
        }

        private void ShowHideTimeButton()
        {
            if (!chipTime.Enabled || !Time.HasValue)
            {
                removeTimeButton.Visibility = ViewStates.Gone;
                fieldTime.SetPadding(0, 0, text_padding, 0);
            }
            else
            {
                removeTimeButton.Visibility = ViewStates.Visible;
                fieldTime.SetPadding(0, 0, 0, 0);
            }
        }

        private TextView label;
        private TextInputLayout layout;
        private RelativeLayout chipDate;
        private ImageButton removeDateButton;
        private TextView fieldDate;
        private RelativeLayout chipTime;
        private ImageButton removeTimeButton;
        private TextView fieldTime;
        
        /// <summary>
        /// Set from the field's IsCurrentDateTime and reported as IsDynamicValue.
        /// </summary>
        private bool isCurrentDateTime;
        /// <summary>
        /// True only after InitFieldMax; it selects the late-day default times.
        /// </summary>
        private bool isMaxField;

        private DateTimeOffset? date;
        private TimeSpan? time;

        /// <summary>
        /// Static initializers read BaseActivity.CurrentActivity once, when the type is first used,
        /// so a later change of the device's 24-hour setting is not picked up.
        /// </summary>
        private static bool is24HourFormat = DateFormat.Is24HourFormat(BaseActivity.CurrentActivity);
        /// <summary>
        /// 16 dp converted to pixels using the activity current at type initialization.
        /// </summary>
        private static readonly int text_padding = (int)Util.Util.PxFromDp(BaseActivity.CurrentActivity, 16);
	}
}
