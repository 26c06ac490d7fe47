/*
 * Shows a date-and-time dialog field as two chips, one opening the date picker and one the time
 * picker, each with its own remove button. The private Date and Time properties hold the two
 * halves separately and keep their display text in step. The public DateTime joins them into one
 * local value only when both are set. Init seeds both halves from the prefill or, in store and
 * info dialogs, from the stored value. Picker callbacks and remove buttons change one half,
 * refresh the suggestion marker and that half's remove button, and re-run Check only when an error
 * is already shown.
 */
using DocuWare.Platform.ServerClient;
using Google.Android.Material.TextField;
using Mobile4.Droid.Localization;
using Mobile4.PlatformWrappers;
using NodaTime;
using System;
using System.Globalization;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Text.Format;
using Android.Views;
using Android.Widget;
using Mobile4.Droid.Util;
using DocuWare.Platform.ServerClient.Client;
using System.Linq;

namespace Mobile4.Droid.DialogFields
{
    public class DateTimeFieldView : AbsFieldView, DatePickerDialog.IOnDateSetListener, TimePickerDialog.IOnTimeSetListener
    {
        private TextView label;

        private RelativeLayout chipDate;
        private ImageButton removeDateButton;
        private TextInputLayout layoutDate;
        private TextView fieldDate;

        private RelativeLayout chipTime;
        private ImageButton removeTimeButton;
        private TextInputLayout layoutTime;
        private TextView fieldTime;

        private bool isCurrentDateTime;
        private DateTimeOffset? date;
        private TimeSpan? time;

        /// <summary>
        /// Read from the device setting once, when the type is first used, and passed to every time
        /// picker. The displayed time still follows CultureInfo.CurrentCulture.
        /// </summary>
        private static bool is24HourFormat;
        private static readonly int text_padding;

        public DateTimeFieldView(Context context) : base(context)
        {
        }

        static DateTimeFieldView()
        {
            text_padding = (int)Util.Util.PxFromDp(BaseActivity.CurrentActivity, 16);
            is24HourFormat = DateFormat.Is24HourFormat(BaseActivity.CurrentActivity);
        }

        /// <summary>
        /// Null unless both halves are set. Otherwise the local calendar date is joined with the
        /// time's hours, minutes and seconds as local time. The offset is therefore the device's
        /// for that day, and fractions of a second are dropped. For example, a date plus a Time of
        /// 14:30 gives 14:30:00 local on that date.
        /// </summary>
        public DateTimeOffset? DateTime
        {
            get
            {
                if (!HasValue())
                    return null;
                else
                {
                    var localDate = Date.Value.LocalDateTime;
                    return new DateTimeOffset(new System.DateTime(localDate.Year, localDate.Month, localDate.Day, Time.Value.Hours, Time.Value.Minutes, Time.Value.Seconds, DateTimeKind.Local));
                }
            }
        }

        /// <summary>
        /// In this class the flag is only reported here and never prefills the chips.
        /// </summary>
        public override bool IsDynamicValue => isCurrentDateTime;

        /// <summary>
        /// Round-trip format of the combined local value, device offset included. It is empty when
        /// either half is missing.
        /// </summary>
        public override string StringValue => DateTime?.LocalDateTime.ToString("o") ?? string.Empty;

        /// <summary>
        /// Must run before use, because it inflates the layout and finds every child view the other
        /// members use. A field without DateTimeField throws ArgumentException after base.Init has
        /// run.
        /// </summary>
        internal override void Init(IDialogField iDialogField, ExtendedDialogTypes dialogType)
        {
            base.Init(iDialogField, dialogType);
            if (iDialogField.DateTimeField == null)
            {
                throw new ArgumentException();
            }
            Inflate(Context, Resource.Layout.datetime_field_view, this);

            label = FindViewById<TextView>(Resource.Id.field_label);

            layoutDate = FindViewById<TextInputLayout>(Resource.Id.text_input_layout_date);
            chipDate = FindViewById<RelativeLayout>(Resource.Id.chip_date);
            fieldDate = FindViewById<TextView>(Resource.Id.edit_text_date);
            removeDateButton = FindViewById<ImageButton>(Resource.Id.btn_discard_date);
            var divider1 = FindViewById<View>(Resource.Id.divider1);
            var divider2 = FindViewById<View>(Resource.Id.divider2);

            layoutTime = FindViewById<TextInputLayout>(Resource.Id.text_input_layout_time);
            chipTime = FindViewById<RelativeLayout>(Resource.Id.chip_time);
            fieldTime = FindViewById<TextView>(Resource.Id.edit_text_time);
            removeTimeButton = FindViewById<ImageButton>(Resource.Id.btn_discard_time);
            var divider3 = FindViewById<View>(Resource.Id.divider3);
            var divider4 = FindViewById<View>(Resource.Id.divider4);

            if (iDialogField.NotEmpty)
            {
                label.Text = iDialogField.Label + " *";
            }
            else
            {
                label.Text = iDialogField.Label;
            }
            fieldDate.Text = StringResources.pick_a_date;
            fieldTime.Text = StringResources.pick_a_time;

            isCurrentDateTime = iDialogField.DateTimeField.IsCurrentDateTime;
            // Both halves come from the same instant taken in local time. For example, a stored
            // 22:30 UTC on a +02:00 device shows the next day in the date chip and 00:30 in the
            // time chip. In store and info dialogs a stored value then overrides this prefill.
            if (iDialogField.DateTimeField.PrefilledValue.HasValue)
            {
                Date = iDialogField.DateTimeField.PrefilledValue.Value;
                DateTimeOffset dateTimeOffset = Date.Value;
                dateTimeOffset = dateTimeOffset.ToLocalTime();
                Time = dateTimeOffset.TimeOfDay;
            }
            if (dialogType == ExtendedDialogTypes.Store || dialogType == ExtendedDialogTypes.InfoDialog)
            {
                if (iDialogField.DateTimeField.DateTime.HasValue)
                {
                    Date = iDialogField.DateTimeField.DateTime.Value;
                    DateTimeOffset dateTimeOffset = Date.Value;
                    dateTimeOffset = dateTimeOffset.ToLocalTime();
                    Time = dateTimeOffset.TimeOfDay;
                }
            }

            // Disabled chips open no picker, and the remove buttons stay hidden.
            if (iDialogField.ReadOnly)
            {
                chipDate.Enabled = false;
                chipTime.Enabled = false;
                fieldDate.SetTextColor(readOnlyColor);
                fieldTime.SetTextColor(readOnlyColor);
                divider1.SetBackgroundColor(Color.Transparent);
                divider3.SetBackgroundColor(Color.Transparent);
                ShowHideDateButton();
                ShowHideTimeButton();
            }
            else
            {
                divider2.Visibility = ViewStates.Gone;
                divider4.Visibility = ViewStates.Gone;
            }

            // Each remove button is hidden here only for a half that still shows its placeholder.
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
                System.DateTime current = System.DateTime.Now;
                if (Date.HasValue)
                    current = Date.Value.LocalDateTime.Date;

                // The picker opens on the chosen date or on today. Android months are zero-based,
                // so March (3) goes in as 2.
                DatePickerDialog dialog = new DatePickerDialog(Context, Resource.Style.DatePicker, this, current.Year, current.Month - 1, current.Day);
                dialog.Show();
            };

            chipTime.Click += (sender, e) =>
            {
                TimeSpan timeOfDay = System.DateTime.Now.TimeOfDay;
                if (Time.HasValue)
                    timeOfDay = new TimeSpan(Time.Value.Hours, Time.Value.Minutes, 0);
                // The picker is seeded with the stored hour and minute, or with the current ones.
                // Seconds are not offered.
                TimePickerDialog dialog = new TimePickerDialog(Context, Resource.Style.DatePicker, this, timeOfDay.Hours, timeOfDay.Minutes, is24HourFormat);
                dialog.Show();

            };

            // A cleared half can't match any suggestion, so the marker is hidden without a
            // comparison. Check re-runs only if an error is already shown, so clearing alone never
            // raises one.
            removeDateButton.Click += (sender, e) =>
            {
                Date = null;
                if (intellixLayout != null)
                {
                    intellixLayout.Visibility = ViewStates.Invisible;
                }
                ShowHideDateButton();
                if (Error)
                    Check();
            };

            removeTimeButton.Click += (sender, e) =>
            {
                Time = null;
                if (intellixLayout != null)
                {
                    intellixLayout.Visibility = ViewStates.Invisible;
                }
                ShowHideTimeButton();
                if (Error)
                    Check();
            };
        }

        /// <summary>
        /// Based on the display texts: both chips must show something other than empty text or
        /// their placeholder.
        /// </summary>
        public override bool HasValue()
        {
            return !String.IsNullOrEmpty(fieldDate.Text) && !fieldDate.Text.Equals(StringResources.pick_a_date)
                && !String.IsNullOrEmpty(fieldTime.Text) && !fieldTime.Text.Equals(StringResources.pick_a_time);
        }

        /// <summary>
        /// When the field is incomplete, each missing half is flagged if the field is mandatory or
        /// the other half is set. For example, an optional field with a date but no time gets an
        /// error on the time only. With both halves empty and the field optional, there is no error
        /// and both messages are cleared.
        /// </summary>
        public override void Check()
        {
            Error = false;
            if (!HasValue())
            {

                if (!Date.HasValue && (notEmpty || Time.HasValue))
                {
                    // if date is not given but is mandatory or time is given then report error
                    Error = true;
                    layoutDate.Error = StringResources.field_empty_error;
                }
                else
                    layoutDate.Error = null;

                if (!Time.HasValue && (notEmpty || Date.HasValue))
                {
                    // if time is not given but is mandatory or date is given then report error
                    Error = true;
                    layoutTime.Error = StringResources.field_empty_error;
                }
                else
                    layoutTime.Error = null;

                if (Error)
                    label.SetTextColor(errorColor);
                	
            }
            
            if (!Error)
            {
                layoutDate.Error = null;
                layoutTime.Error = null;
                label.SetTextColor(readOnlyColor);
            }
        }

        public void OnDateSet(DatePicker view, int year, int month, int dayOfMonth)
        {
            // The year, month and day arguments are ignored; view.DateTime is stored.
            Date = view.DateTime;
            if (intellixLayout != null)
            {
                intellixLayout.Visibility = IsIntellixSuggestion() ? ViewStates.Visible : ViewStates.Invisible;
            }
            ShowHideDateButton();
            if (Error)
                Check();

        }

        public void OnTimeSet(TimePicker view, int hourOfDay, int minute)
        {
            // A picked time always has 0 seconds, while a prefilled time may keep its seconds.
            Time = new TimeSpan(hourOfDay, minute, 0);
            if (intellixLayout != null)
            {
                intellixLayout.Visibility = IsIntellixSuggestion() ? ViewStates.Visible : ViewStates.Invisible;
            }
            ShowHideTimeButton();
            if (Error)
                Check();
        }

        private DateTimeOffset? Date
        {
            get => date;
            // Equal values are skipped, and equality compares instants. Only the local calendar
            // date is shown, in the culture's short pattern. The full value is kept, but DateTime
            // later uses just its local date.
            set
            {
                if (date.HasValue)
                    if (date.Value.Equals(value)) return;
                date = value;

                if (date.HasValue)
                    fieldDate.Text = date.Value.LocalDateTime.Date.ToString("d", CultureInfo.CurrentCulture);
                else
                    fieldDate.Text = StringResources.pick_a_date;
            }
        }

        private TimeSpan? Time
        {
            get => time;
            // Equal values are skipped. The time is placed on a dummy day and shown with the
            // culture's short time pattern, so 14:30 appears as 2:30 PM for en-US or 14:30 for
            // de-DE.
            set
            {
                if (time.HasValue)
                    if (time.Value.Equals(value)) return;

                time = value;

                if (time.HasValue)
                    fieldTime.Text = new System.DateTime(1, 1, 1, time.Value.Hours, time.Value.Minutes, time.Value.Seconds, DateTimeKind.Local).ToString("t", CultureInfo.CurrentCulture);
                else
                    fieldTime.Text = StringResources.pick_a_time;
            }
        }

        /// <summary>
        /// True if any DateTimeOffset suggestion, taken in local time, equals the combined DateTime
        /// to the tick. Because DateTime has no fractions of a second, a suggestion that has them
        /// never matches. The result is false when either half is missing.
        /// </summary>
        private bool IsIntellixSuggestion()
        {
            return suggestions != null && suggestions.Any(s => this.DateTime.HasValue && s is DateTimeOffset && System.DateTime.Compare(this.DateTime.Value.LocalDateTime, ((DateTimeOffset)s).LocalDateTime) == 0);
        }

        /// <summary>
        /// Uses the backing value rather than the text, and shows the button only for an enabled
        /// chip. When the button is hidden, the text gets text_padding on its right.
        /// </summary>
        private void ShowHideDateButton()
        {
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
    }
}
