// Stands in for Android.Util: Log (written to the process's standard error when enabled), Size,
// DisplayMetrics, TypedValue and ComplexUnitType.
using System;

namespace Android.Util
{
    public static class Log
    {
        /// <summary>When true (the host's choice), log lines are written to standard error.</summary>
        public static bool Enabled { get; set; }

        /// <summary>
        /// Android always sends the line to logcat and returns the bytes written. This stub writes
        /// only when Enabled and returns the message's character count, or 0 for null.
        /// </summary>
        private static int Write(string level, string tag, string msg)
        {
            if (Enabled)
            {
                Console.Error.WriteLine($"{level}/{tag}: {msg}");
            }
            return msg?.Length ?? 0;
        }

        public static int Debug(string tag, string msg) => Write("D", tag, msg);
        public static int Info(string tag, string msg) => Write("I", tag, msg);
        public static int Warn(string tag, string msg) => Write("W", tag, msg);
        public static int Error(string tag, string msg) => Write("E", tag, msg);
    }

    public sealed class Size : Java.Lang.Object
    {
        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }

        public override string ToString() => Width + "x" + Height;
    }

    /// <summary>The stand-in device's screen: 1080 x 1920 pixels at density 2.625 (420 dpi).</summary>
    public class DisplayMetrics : Java.Lang.Object
    {
        public const int DefaultWidthPixels = 1080;
        public const int DefaultHeightPixels = 1920;
        public const float DefaultDensity = 2.625f;

        public int WidthPixels { get; set; } = DefaultWidthPixels;
        public int HeightPixels { get; set; } = DefaultHeightPixels;
        public float Density { get; set; } = DefaultDensity;
        public float ScaledDensity { get; set; } = DefaultDensity;
        public int DensityDpi { get; set; } = 420;

        public void SetTo(DisplayMetrics o)
        {
            WidthPixels = o.WidthPixels;
            HeightPixels = o.HeightPixels;
            Density = o.Density;
            ScaledDensity = o.ScaledDensity;
            DensityDpi = o.DensityDpi;
        }
    }

    public enum ComplexUnitType
    {
        Px = 0,
        Dip = 1,
        Sp = 2,
        Pt = 3,
        In = 4,
        Mm = 5,
    }

    public class TypedValue : Java.Lang.Object
    {
        public int Data;
        public int ResourceId;
        public string String;

        public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics)
        {
            switch (unit)
            {
                case ComplexUnitType.Dip: return value * metrics.Density;
                case ComplexUnitType.Sp: return value * metrics.ScaledDensity;
                // Points, inches and millimetres use DensityDpi here, whereas Android uses the
                // metrics' xdpi.
                case ComplexUnitType.Pt: return value * metrics.DensityDpi / 72f;
                case ComplexUnitType.In: return value * metrics.DensityDpi;
                case ComplexUnitType.Mm: return value * metrics.DensityDpi / 25.4f;
                default: return value;
            }
        }

    }
}
