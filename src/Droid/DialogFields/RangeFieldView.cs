/*
 * Shows a labeled from/to pair of child fields for one dialog field. Init picks numeric, date or
 * date-time children by which setting is present, initializes them as range minimum and maximum,
 * and lays them side by side. Init must run before any other member is used, because the children
 * exist only after it. Error state, validation and value presence all combine the two children,
 * and the label turns to the error color whenever either child reports an error.
 */
using System;
using System.ComponentModel;
using Android.Content;
using Android.Text;
using Android.Views;
using Android.Widget;
using Mobile4.Droid.Util;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.DialogFields
{
    public class RangeFieldView : AbsFieldView
    {
        private TextView label;
        private AbsFieldView fieldViewFrom;
        private AbsFieldView fieldViewTo;

        /// <summary>
        /// Inner padding between the two halves. The static constructor computes it once, on first
        /// use of the type, from whichever activity is current then.
        /// </summary>
        private static int paddingHorizontalRange;

        public RangeFieldView(Context context) : base(context)
        {

        }

        static RangeFieldView()
        {
            paddingHorizontalRange = (int)Util.Util.PxFromDp(BaseActivity.CurrentActivity, 4);
        }

        /// <summary>
        /// Always empty, because the range has no single string form; the two values are reachable
        /// only through ViewFrom and ViewTo.
        /// </summary>
        public override string StringValue
        {
            get
            {
                return string.Empty;
            }
        }

        // Intern use only
        internal override void Init(IDialogField iDialogField, ExtendedDialogTypes dialogType)
        {
            base.Init(iDialogField, dialogType);
            SetPadding(0, 0, 0, 0);

            // The settings are tested in this order, so a field with several of them set gets
            // numeric children. With none set, Init throws before inflating anything.
            if (iDialogField.NumericField != null)
            {
                fieldViewFrom = new NumericFieldView(BaseActivity.CurrentActivity);
                fieldViewTo = new NumericFieldView(BaseActivity.CurrentActivity);
            }
            else if (iDialogField.DateField != null)
            {
                fieldViewFrom = new DateFieldView(BaseActivity.CurrentActivity);
                fieldViewTo = new DateFieldView(BaseActivity.CurrentActivity);
            }
            else if (iDialogField.DateTimeField != null)
            {
                fieldViewFrom = new VerticalDateTimeFieldView(BaseActivity.CurrentActivity);
                fieldViewTo = new VerticalDateTimeFieldView(BaseActivity.CurrentActivity);
            }
            else
            {
                throw new ArgumentException();
            }

            Inflate(Context, Resource.Layout.rangeFieldView, this);

            label = FindViewById<TextView>(Resource.Id.RangeFieldViewLabel);

            // Fields that must not be empty get a trailing asterisk after their label.
            if (iDialogField.NotEmpty)
            {
                label.Text = iDialogField.Label + " *";
            }
            else
            {
                label.Text = iDialogField.Label;
            }
            
            var linearLayout = FindViewById<LinearLayout>(Resource.Id.RangeFieldViewContainer);

            // Zero width with weight 1 gives each half an equal share of the row. Both children
            // share this one params object.
            var layoutParams = new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.WrapContent, 1.0f);

            fieldViewFrom.Init(iDialogField, dialogType);
            fieldViewTo.Init(iDialogField, dialogType);

            ((IRangeSearchable)fieldViewFrom).InitFieldMin(iDialogField);
            ((IRangeSearchable)fieldViewTo).InitFieldMax(iDialogField);

            // The outer edges use the base paddingHorizontal and the inner edges use the range
            // padding, so the gap between the halves is set separately from the outer margins.
            fieldViewFrom.SetPadding(paddingHorizontal, 0, paddingHorizontalRange, 0);
            fieldViewTo.SetPadding(paddingHorizontalRange, 0, paddingHorizontal, 0);

            fieldViewFrom.LayoutParameters = layoutParams;
            fieldViewTo.LayoutParameters = layoutParams;

            fieldViewFrom.PropertyChanged += OnFieldPropertyChanged;
            fieldViewTo.PropertyChanged += OnFieldPropertyChanged;

            linearLayout.AddView(fieldViewFrom);
            linearLayout.AddView(fieldViewTo);
        }

        public override void Check()
        {
            fieldViewFrom.Check();
            fieldViewTo.Check();

            // Each half validates itself first; the range is in error if either half is.
            Error = (fieldViewFrom.Error || fieldViewTo.Error);
        }

        public override bool HasValue()
        {
            return (fieldViewFrom.HasValue() || fieldViewTo.HasValue());
        }


        private void OnFieldPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Only Error changes matter. Recomputing from both halves means that clearing one
            // half's error keeps the range in error while the other half still has one.
            if (args.PropertyName.Equals("Error"))
            {
                Error = (fieldViewFrom.Error || fieldViewTo.Error);
                label.SetTextColor(Error ? errorColor : readOnlyColor);
            }
        }

        public AbsFieldView ViewFrom
        {
            get
            {
                return fieldViewFrom;
            }
        }

        public AbsFieldView ViewTo
        {
            get
            {
                return fieldViewTo;
            }
        }
    }
}
