/*
 * Formats one field of a search result item as a `SpannableString`. The value is converted by
 * field type using the current culture. Unless the field's Intellix trust is `NotRead`, a colored
 * bullet is put in front that reflects the trust level.
 */
using Android.Graphics;
using Android.Text;
using Android.Text.Style;
using AndroidX.Core.Content;
using DocuWare.Platform.ServerClient;
using Mobile4.PlatformWrappers;
using System;
using System.Globalization;

namespace Mobile4.Droid.ResultList
{

    public static class ResultItemExtension
    {
        public static SpannableString FieldValue(this ResultItem resultItem, int index)
        {
            // An index at or past the field count yields an empty string instead of throwing.
            if (index >= resultItem.Fields.Count)
            {
                return new SpannableString(string.Empty);
            }

            string value = null;
            var hitListField = resultItem.Fields[index];

            switch (hitListField.Type)
            {
                case DialogFieldTypeEnum.Text:
                case DialogFieldTypeEnum.Memo:
                    value = hitListField.String;
                    break;
                case DialogFieldTypeEnum.Numeric:
                case DialogFieldTypeEnum.Decimal:
                case DialogFieldTypeEnum.Integer:
                    // "N" gives grouped digits with the culture's default decimals, e.g. 1234.5
                    // becomes "1,234.50" in en-US.
                    value = hitListField.Numeric.Value.ToString("N", CultureInfo.CurrentCulture);
                    break;

                case DialogFieldTypeEnum.Date:
                    // Date fields show only the local date ("d"); DateTime fields below show short
                    // date and short time ("g").
                    value = hitListField.DateTime.Value.LocalDateTime.Date.ToString("d", CultureInfo.CurrentCulture);
                    break;
                case DialogFieldTypeEnum.DateTime:
                    value = hitListField.DateTime.Value.LocalDateTime.ToString("g", CultureInfo.CurrentCulture);
                    break;

                default:
                    // Any other field type shows as empty text.
                    value = string.Empty;
                    break;
            }

            SpannableString ss = null;
            IntellixFieldTrust trust = hitListField.Confidence;
            if (trust != IntellixFieldTrust.NotRead)
            {
                // A rejected value gets an invisible bullet; trust values not listed fall back to
                // the disabled text color. Colors are resolved through
                // `BaseActivity.CurrentActivity`.
                Color theColor = trust switch
                {
                    IntellixFieldTrust.RejectedValue => Color.Transparent,
                    IntellixFieldTrust.ManuallyEntered => new Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.intellix_manually_entered)),
                    IntellixFieldTrust.ValueToCheck => new Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.intellix_value_to_check)),
                    IntellixFieldTrust.Valid => new Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.intellix_valid)),
                    _ => new Color(ContextCompat.GetColor(BaseActivity.CurrentActivity, Resource.Color.disabled_light_primary_text_material_light)),
                };

                // The bullet covers index 0 and the value starts after the bullet and space.
                // Example: value "42" gives "• 42", bullet span [0,1), text span [2,4).
                ss = new SpannableString("• " + value);
                ss.SetSpan(new ForegroundColorSpan(theColor), start: 0, end: 1, flags: 0);
                ss.SetSpan(new ForegroundColorSpan(Color.ParseColor("#8A000000")), start: 2, end: value.Length + 2, flags: 0);
            }
            else
            {
                ss = new SpannableString(value);
                ss.SetSpan(new ForegroundColorSpan(Color.ParseColor("#8A000000")), start: 0, end: value.Length, flags: 0);
            }

            return ss;
        }
    }
}
