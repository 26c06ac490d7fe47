// Stand-in for Android.Content.Res (Resources, Resources.Theme, Configuration, TypedArray, ColorStateList,
// Orientation) of the Android platform (Mono.Android). Values come from the app's embedded Resources/values/*.xml
// through AppResources; the screen is Android.Util.DisplayMetrics' default phone.
using System;
using System.Globalization;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;

namespace Android.Content.Res
{
    public enum Orientation
    {
        Undefined = 0,
        Portrait = 1,
        Landscape = 2,
        Square = 3,
    }

    public sealed class Configuration : Java.Lang.Object
    {
        public Configuration()
        {
        }

        public Configuration(Configuration o)
        {
            Orientation = o.Orientation;
            ScreenWidthDp = o.ScreenWidthDp;
            ScreenHeightDp = o.ScreenHeightDp;
            Locale = o.Locale;
            FontScale = o.FontScale;
        }

        public Orientation Orientation { get; set; } = Orientation.Portrait;

        public int ScreenWidthDp { get; set; } = 411;

        public int ScreenHeightDp { get; set; } = 731;

        public float FontScale { get; set; } = 1f;

        public Java.Util.Locale Locale { get; set; }
    }

    public class Resources : Java.Lang.Object
    {
        /// <summary>The device's resources (one for the whole app).</summary>
        public static Resources Instance { get; } = new Resources();

        /// <summary>
        /// Returns the same object as Instance, which holds the app's resources, whereas Android's
        /// system resources hold only framework resources.
        /// </summary>
        public static Resources System => Instance;

        private Resources()
        {
            AppTheme = new Theme(this);
        }

        internal Theme AppTheme { get; }

        public Configuration Configuration { get; } = new Configuration();

        public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();

        public Theme NewTheme() => new Theme(this);

        public string GetString(int id)
        {
            string name = AppResources.NameOf("string", id);
            string v = AppResources.Resolve("string", AppResources.Value("string", name));
            if (v == null)
            {
                throw new NotFoundException("String resource ID #0x" + id.ToString("x"));
            }
            return v;
        }

        public string GetString(int id, params Java.Lang.Object[] formatArgs)
        {
            return JavaFormat(GetString(id), formatArgs);
        }

        internal static string JavaFormat(string format, object[] args)
        {
            // Java's %s / %d / %1$s placeholders to .NET's {n}.
            var sb = new global::System.Text.StringBuilder();
            // Flags, width and precision are skipped and each argument is written with its
            // ToString, so a placeholder such as %.2f does not round its number as Java's
            // String.format would.
            int next = 0;
            for (int i = 0; i < format.Length; i++)
            {
                char c = format[i];
                if (c == '%' && i + 1 < format.Length)
                {
                    if (format[i + 1] == '%')
                    {
                        sb.Append('%');
                        i++;
                        continue;
                    }
                    int j = i + 1;
                    int index = -1;
                    int digits = j;
                    while (digits < format.Length && char.IsDigit(format[digits]))
                    {
                        digits++;
                    }
                    if (digits < format.Length && format[digits] == '$' && digits > j)
                    {
                        index = int.Parse(format.Substring(j, digits - j), CultureInfo.InvariantCulture) - 1;
                        j = digits + 1;
                    }
                    while (j < format.Length && !char.IsLetter(format[j]))
                    {
                        j++;
                    }
                    if (j < format.Length)
                    {
                        int k = index >= 0 ? index : next++;
                        sb.Append(args != null && k < args.Length ? args[k]?.ToString() : "");
                        i = j;
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        public Java.Lang.ICharSequence GetText(int id) => new Java.Lang.String(GetString(id));

        public string[] GetStringArray(int id)
        {
            // Always returns an empty array, whereas Android returns the string-array resource or
            // throws NotFoundException.
            return new string[0];
        }

        public int GetColor(int id)
        {
            return GetColor(id, null);
        }

        public int GetColor(int id, Theme theme)
        {
            string name = AppResources.NameOf("color", id);
            if (name == null && id == Android.Resource.Color.Transparent)
            {
                return 0;
            }
            // The theme is ignored, and an unknown id gives opaque black instead of Android's
            // NotFoundException.
            return AppResources.ParseColor(AppResources.Value("color", name), unchecked((int)0xFF000000));
        }

        public ColorStateList GetColorStateList(int id)
        {
            // Always a single-colour list; selector XML in the color folder is never read as
            // Android would.
            return ColorStateList.ValueOf(new Color(GetColor(id)));
        }

        public float GetDimension(int id)
        {
            string name = AppResources.NameOf("dimen", id);
            if (name == null && id == StatusBarHeightId)
            {
                return 24 * DisplayMetrics.Density;
            }
            // An unknown id gives 0 here rather than NotFoundException; GetInteger and GetBoolean
            // below likewise give 0 and false.
            return AppResources.ParseDimension(AppResources.Value("dimen", name), 0f);
        }

        public int GetDimensionPixelSize(int id)
        {
            float v = GetDimension(id);
            int px = (int)(v + 0.5f);
            // Android rounds negative values away from zero and gives -1 for a small negative
            // value; here -0.3 gives (int)0.2 = 0, and only positive values are raised to 1.
            return px == 0 && v > 0 ? 1 : px;
        }

        public int GetDimensionPixelOffset(int id)
        {
            return (int)GetDimension(id);
        }

        public int GetInteger(int id)
        {
            string v = AppResources.Resolve("integer", AppResources.Value("integer", AppResources.NameOf("integer", id)));
            return int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : 0;
        }

        public bool GetBoolean(int id)
        {
            return AppResources.Resolve("bool", AppResources.Value("bool", AppResources.NameOf("bool", id))) == "true";
        }

        public Drawable GetDrawable(int id)
        {
            // Never loads the image: the drawable only carries the id.
            return new Drawable { ResourceId = id };
        }

        public Drawable GetDrawable(int id, Theme theme)
        {
            return GetDrawable(id);
        }

        public string GetResourceName(int resid)
        {
            foreach (var kind in new[] { "id", "layout", "drawable", "string", "color", "dimen", "menu", "style", "mipmap" })
            {
                string n = AppResources.NameOf(kind, resid);
                if (n != null)
                {
                    return Android.App.ActivityManagerStandIn.ApplicationContext?.PackageName + ":" + kind + "/" + n;
                }
            }
            throw new NotFoundException("Unable to find resource ID #0x" + resid.ToString("x"));
        }

        public string GetResourceEntryName(int resid)
        {
            foreach (var kind in new[] { "id", "layout", "drawable", "string", "color", "dimen", "menu", "style", "mipmap" })
            {
                string n = AppResources.NameOf(kind, resid);
                if (n != null)
                {
                    return n;
                }
            }
            throw new NotFoundException("Unable to find resource ID #0x" + resid.ToString("x"));
        }

        private const int StatusBarHeightId = 0x01050000 + 1;

        /// <summary>The id of a resource by name and kind ("dimen", "id", "drawable", ...); the framework
        /// package "android" knows only status_bar_height. 0 when unknown.</summary>
        public int GetIdentifier(string name, string defType, string defPackage)
        {
            if (defPackage == "android")
            {
                return name == "status_bar_height" && defType == "dimen" ? StatusBarHeightId : 0;
            }
            return AppResources.IdOf(defType, name);
        }

        public class NotFoundException : Java.Lang.RuntimeException
        {
            public NotFoundException()
            {
            }

            public NotFoundException(string message) : base(message)
            {
            }
        }

        public sealed class Theme : Java.Lang.Object
        {
            private readonly Resources resources;

            internal Theme(Resources resources)
            {
                this.resources = resources;
            }

            public Resources Resources => resources;

            public void ApplyStyle(int resId, bool force)
            {
            }

            /// <summary>A typed array of the theme's values for the framework attributes asked (ActionBarSize: 56dp).</summary>
            public TypedArray ObtainStyledAttributes(int[] attrs)
            {
                var values = new float?[attrs.Length];
                for (int i = 0; i < attrs.Length; i++)
                {
                    if (attrs[i] == Android.Resource.Attribute.ActionBarSize)
                    {
                        values[i] = 56 * resources.DisplayMetrics.Density;
                    }
                }
                return new TypedArray(values);
            }
        }
    }

    public sealed class TypedArray : Java.Lang.Object
    {
        private readonly float?[] values;

        internal TypedArray(float?[] values)
        {
            this.values = values;
        }

        public int Length() => values.Length;

        public bool HasValue(int index) => index >= 0 && index < values.Length && values[index].HasValue;

        public float GetDimension(int index, float defValue) => HasValue(index) ? values[index].Value : defValue;

        public int GetDimensionPixelSize(int index, int defValue) => HasValue(index) ? (int)(values[index].Value + 0.5f) : defValue;

        public int GetInt(int index, int defValue) => HasValue(index) ? (int)values[index].Value : defValue;

        public int GetColor(int index, int defValue) => HasValue(index) ? (int)values[index].Value : defValue;

        public bool GetBoolean(int index, bool defValue) => HasValue(index) ? values[index].Value != 0 : defValue;

        public void Recycle()
        {
        }
    }

    public class ColorStateList : Java.Lang.Object
    {
        private ColorStateList(int color)
        {
            DefaultColor = color;
        }

        public int DefaultColor { get; }

        public static ColorStateList ValueOf(Color color) => new ColorStateList(color);

        public override string ToString() => "ColorStateList{" + DefaultColor.ToString("X8") + "}";
    }
}
