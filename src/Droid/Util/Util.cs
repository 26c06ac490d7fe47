using System;
using System.Net;
using System.Text.RegularExpressions;
using Android.Content;
using Android.OS;
using Android.Views;
using Mobile4.Droid.ResultList;

namespace Mobile4.Droid.Util
{
    /// <summary>
    /// Screen sizes, dp conversion, view state and small helpers for the screens.
    /// </summary>
    public static class Util
    {
        public static int Android_Sdk => (int)Build.VERSION.SdkInt;

        public static T[] EnumValues<T>() where T : struct, Enum
        {
            return (T[])Enum.GetValues(typeof(T));
        }

        /// <summary>
        /// The text of an HTML string: line breaks for br and paragraph ends, tags dropped,
        /// entities decoded.
        /// </summary>
        public static string FromHtml(string html)
        {
            if (html == null)
            {
                return null;
            }

            string text = Regex.Replace(html, @"<br\s*/?>|</p>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, "<[^>]*>", string.Empty);
            return WebUtility.HtmlDecode(text).Trim();
        }

        public static float PxFromDp(Context context, float dp)
        {
            return dp * context.Resources.DisplayMetrics.Density;
        }

        public static float GetScreenWidth(Context context)
        {
            return context.Resources.DisplayMetrics.WidthPixels;
        }

        public static float GetScreenHeight(Context context)
        {
            return context.Resources.DisplayMetrics.HeightPixels;
        }

        /// <summary>
        /// Result tiles per row by the screen's width: 2 below 360 dp, 6 from 600 dp, else 3.
        /// </summary>
        public static ResultDisplay GetFormat(Context context)
        {
            float widthDp = GetScreenWidth(context) / context.Resources.DisplayMetrics.Density;
            if (widthDp < 360)
            {
                return ResultDisplay.Format_3X2;
            }
            if (widthDp >= 600)
            {
                return ResultDisplay.Format_1X6;
            }
            return ResultDisplay.Format_2X3;
        }

        public static bool IsAvailableAndVisible(View view)
        {
            return view != null && view.Visibility == ViewStates.Visible && view.Enabled;
        }

        public static void SetIsAvailableAndVisible(View view, bool value)
        {
            view.Visibility = value ? ViewStates.Visible : ViewStates.Gone;
            view.Enabled = value;
        }
    }
}
