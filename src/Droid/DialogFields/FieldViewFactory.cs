/*
 * Builds the Android view for one dialog field by checking its typed sub-fields in a fixed order
 * and taking the first one present. Numeric, date and date-time fields become a RangeFieldView in
 * search dialogs. The chosen view is initialised and asked to show its confidence before it is
 * returned.
 */
using System;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.DialogFields
{
    internal static class FieldViewFactory
    {
        public static AbsFieldView Create(IDialogField iDialogField, ExtendedDialogTypes dialogType)
        {
            // A null field gets ArgumentException. A field matching none of the branches below
            // gets InvalidOperationException instead.
            if (iDialogField == null)
            {
                throw new ArgumentException();
            }

            AbsFieldView view = null;
            if (iDialogField.TextField != null)
            {
                view = new TextFieldView(BaseActivity.CurrentActivity);
            }
            else if (iDialogField.NumericField != null)
            {
                if (dialogType == ExtendedDialogTypes.Search)
                {
                    view = new RangeFieldView(BaseActivity.CurrentActivity);
                }
                else
                {
                    view = new NumericFieldView(BaseActivity.CurrentActivity);
                }
            }
            else if (iDialogField.MemoField != null)
            {
                view = new MemoFieldView(BaseActivity.CurrentActivity);
            }
            else if (iDialogField.DateField != null)
            {
                if(dialogType == ExtendedDialogTypes.Search)
                {
                    view = new RangeFieldView(BaseActivity.CurrentActivity);
                }
                else
                {
                    view = new DateFieldView(BaseActivity.CurrentActivity);
                }
                
            }
            else if (iDialogField.DateTimeField != null)
            {
                if (dialogType == ExtendedDialogTypes.Search)
                {
                    view = new RangeFieldView(BaseActivity.CurrentActivity);
                }
                else
                {
                    view = new DateTimeFieldView(BaseActivity.CurrentActivity);
                }
            }
            else if (iDialogField.KeywordField != null)
            {
                view = new KeywordFieldView(BaseActivity.CurrentActivity);
            }
            else if (iDialogField.DecisionMultiSelectField != null)
            {
                view = new MultiSelectFieldView(BaseActivity.CurrentActivity);
            }
            else if (iDialogField.FieldType == DialogFieldTypeEnum.Table)
            {
                view = new TableFieldView(BaseActivity.CurrentActivity);
            }

            if (view == null)
            {
                throw new InvalidOperationException();
            }

            // Init comes first, because the date views create their child views only in Init.
            view.Init(iDialogField, dialogType);
            view.ShowConfidence();
            return view;
        }
    }
}
