/*
 * Shows a table field as a fixed, non-editable placeholder text under its label, without holding
 * or checking any table data. Init builds the label (with " *" when required) and styles the text
 * field as read-only in every case. HasValue is always false and Check only clears the error flag,
 * so this view never reports a validation error.
 */
using Android.Graphics;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

using Mobile4.Droid.Localization;

using DocuWare.Platform.ServerClient;

using Mobile4.PlatformWrappers;

using Google.Android.Material.TextField;


namespace Mobile4.Droid.DialogFields
{
    public class TableFieldView: AbsFieldView
    {
        private TextInputEditText field;
        private TextInputLayout layout;
        private TextView label;

        public override string StringValue => this.field.Text;

        public TableFieldView(Android.Content.Context context) : base(context)
        {
        }

        internal override void Init(IDialogField iDialogField, ExtendedDialogTypes dialogType)
        {
            base.Init(iDialogField, dialogType);

            Inflate(Context, Resource.Layout.dialog_table, this);
            label = FindViewById<TextView>(Resource.Id.label);
            layout = FindViewById<TextInputLayout>(Resource.Id.layout);
            field = FindViewById<TextInputEditText>(Resource.Id.field);
            var divider = FindViewById<View>(Resource.Id.divider);


            if (iDialogField.NotEmpty)
            {
                label.Text = iDialogField.Label + " *";
            }
            else
            {
                label.Text = iDialogField.Label;
            }

            // The placeholder is shown whether or not the field is read-only, and the field never
            // takes focus or shows a cursor.
            field.Text = StringResources.table_field_placeholder;
            field.Focusable = false;
            field.FocusableInTouchMode = false;
            field.SetTextColor(readOnlyColor);
            field.SetBackgroundColor(Color.Transparent);
            field.SetCursorVisible(false);
        }

        /// <summary>
        /// Always false, so StringValue returns the placeholder text while the view still reports
        /// having no value.
        /// </summary>
        public override bool HasValue() => false;

        public override void Check()
        {
            
            // Only resets the flag; a required table field is not reported as empty here.
            Error = false;
            
        }
    }
}
