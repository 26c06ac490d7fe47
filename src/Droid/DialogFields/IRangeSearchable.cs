/*
 * Internal contract with one method each to set up a range's minimum and maximum field.
 */
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.DialogFields
{
    internal interface IRangeSearchable
    {
        void InitFieldMin(IDialogField iDialogField);
        void InitFieldMax(IDialogField iDialogField);
    }
}
