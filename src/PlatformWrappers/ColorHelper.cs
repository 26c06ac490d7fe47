/*
 * Maps a color name or hex code to one of five Colors values, ignoring case and surrounding
 * whitespace, with Black for null or unknown input.
 */
using System;

namespace Mobile4.PlatformWrappers
{
    public static class ColorHelper
    {
		public static Colors GetColor(this string value)
		{
			if (value == null)
			{
				return Colors.Black;
			}

			switch (value.ToLower().Trim())
			{
				case "blue":
				case "#0000ff":
					return Colors.Blue;
				case "yellow":
				case "#ffff00":
					return Colors.Yellow;
				case "green":
				case "#00ff00":
				// Both the pure and the darker green hex codes give Green.
				case "#008000":
					return Colors.Green;
				case "red":
				case "#ff0000":
					return Colors.Red;
				default:
					return Colors.Black;
			}
		}
    }
}
