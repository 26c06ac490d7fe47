using System;
using System.Globalization;
using DocuWare.Platform.ServerClient;

namespace Mobile4.PlatformWrappers
{
	public static class DocumentIndexFieldValueExtension
	{
		/// <summary>
		/// Formats a field value in the current culture for display. precision applies only to
		/// Decimal values. For example, 3.5 with precision 2 gives "3.50" in en-US and "3,50" in
		/// de-DE.
		/// </summary>
		public static string StringValue(this DocumentIndexFieldValue value, int precision = 0) {
			if (value?.Item != null) {
				switch (value.ItemElementName) {
					case ItemChoiceType.Int:
						// The cast to long assumes that integer values arrive boxed as long. A
						// boxed int would throw an InvalidCastException here.
						return ((long)value.Item).ToString("F" + 0, CultureInfo.CurrentCulture);
					case ItemChoiceType.Decimal:
						return ((decimal)value.Item).ToString("F" + precision, CultureInfo.CurrentCulture);
					case ItemChoiceType.Date:
						DateTime date = (DateTime)value.Item;
						// The value is converted to local time before formatting unless its kind is
						// Unspecified, as ToLocalTime would treat it as UTC and could shift a
						// date-only value to the neighbouring day.
						if (date.Kind != DateTimeKind.Unspecified)
							date = date.ToLocalTime();
						return date.ToString("d", CultureInfo.CurrentCulture);
					case ItemChoiceType.DateTime:
						DateTime datetime = (DateTime)value.Item;
						datetime = datetime.ToLocalTime();
						return datetime.ToString("G", CultureInfo.CurrentCulture);
					case ItemChoiceType.Keywords:
						DocumentIndexFieldKeywords keywords = (DocumentIndexFieldKeywords)value.Item;
						if (keywords.Keyword == null) {
							return "";
						}
						// Keywords are joined with a comma and a line break, giving one keyword
						// per line.
						return String.Join(",\n", keywords.Keyword);
				}
				// Types with no case above use their default ToString. A null value or a null Item
				// returns null, not an empty string.
				return value.Item.ToString();
			}
			else
				return null;
		}
	}
}
