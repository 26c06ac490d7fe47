// Stands in for Android.Text (text watchers, editable text, spannable strings, input types),
// Android.Text.Format.DateFormat, Android.Text.Method (key listeners) and Android.Text.Style (spans).
using System;
using System.Collections.Generic;
using Java.Lang;

namespace Android.Text
{
    public interface ITextWatcher : Android.Runtime.IJavaObject
    {
        void AfterTextChanged(IEditable s);
        void BeforeTextChanged(ICharSequence s, int start, int count, int after);
        void OnTextChanged(ICharSequence s, int start, int before, int count);
    }

    public interface ISpanned : ICharSequence
    {
    }

    public interface IEditable : ICharSequence
    {
    }

    [Flags]
    public enum InputTypes
    {
        Null = 0,
        ClassText = 1,
        ClassNumber = 2,
        ClassPhone = 3,
        ClassDatetime = 4,
        TextVariationNormal = 0,
        TextVariationUri = 16,
        TextVariationEmailAddress = 32,
        TextVariationPassword = 128,
        TextVariationVisiblePassword = 144,
        TextFlagMultiLine = 131072,
        NumberFlagDecimal = 8192,
        NumberFlagSigned = 4096,
    }

    [Flags]
    public enum SpanTypes
    {
        ExclusiveExclusive = 33,
        ExclusiveInclusive = 34,
        InclusiveExclusive = 17,
        InclusiveInclusive = 18,
    }

    /// <summary>Text with the spans (colours, styles) set on ranges of it.</summary>
    public class SpannableString : Java.Lang.Object, ISpanned
    {
        private readonly string text;

        public SpannableString(string source)
        {
            text = source ?? "";
        }

        public List<(Java.Lang.Object What, int Start, int End, SpanTypes Flags)> Spans { get; } = new List<(Java.Lang.Object, int, int, SpanTypes)>();

        public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags)
        {
            if (start < 0 || end > text.Length || start > end)
            {
                // Throws .NET's IndexOutOfRangeException, whereas Android throws
                // java.lang.IndexOutOfBoundsException, so a catch for the Java type does not see
                // it.
                throw new IndexOutOfRangeException($"setSpan ({start} ... {end}) ends beyond length {text.Length}");
            }
            Spans.Add((what, start, end, flags));
        }

        public int Length() => text.Length;

        public char CharAt(int index) => text[index];

        /// <summary>
        /// The new string carries no spans, unlike Android's subSequence, which keeps the spans
        /// that fall within the range.
        /// </summary>
        public ICharSequence SubSequenceFormatted(int start, int end) => new SpannableString(text.Substring(start, end - start));

        public override string ToString() => text;
    }

    /// <summary>The text of an edit field as handed to a text watcher.</summary>
    public class Editable : Java.Lang.Object, IEditable
    {
        private readonly string text;

        public Editable(string text)
        {
            this.text = text ?? "";
        }

        public int Length() => text.Length;

        public char CharAt(int index) => text[index];

        public ICharSequence SubSequenceFormatted(int start, int end) => new Editable(text.Substring(start, end - start));

        public override string ToString() => text;
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(IEnumerable<char> text, int start, int beforeCount, int afterCount)
        {
            Text = text;
            Start = start;
            BeforeCount = beforeCount;
            AfterCount = afterCount;
        }

        public IEnumerable<char> Text { get; }
        public int Start { get; }
        public int BeforeCount { get; }
        public int AfterCount { get; }
    }

    public class TextUtils : Java.Lang.Object
    {
        public sealed class TruncateAt : Java.Lang.Object
        {
            private readonly string name;

            private TruncateAt(string name)
            {
                this.name = name;
            }

            public static TruncateAt End { get; } = new TruncateAt("END");

            public override string ToString() => name;
        }
    }
}

namespace Android.Text.Format
{
    public class DateFormat : Java.Lang.Object
    {
        /// <summary>True when the current culture writes times with a 24-hour clock.</summary>
        public static bool Is24HourFormat(Android.Content.Context context)
        {
            // The context is ignored and the answer comes only from the current culture's short
            // time pattern. For example, "h:mm tt" holds an AM/PM designator and gives false,
            // while "HH:mm" gives true. Android also reads the user's 24-hour setting.
            return !System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains("t");
        }
    }
}

namespace Android.Text.Method
{
    public interface IKeyListener : Android.Runtime.IJavaObject
    {
        /// <summary>The characters this listener lets through, or null for any.</summary>
        string AcceptedCharacters { get; }
    }

    public class DigitsKeyListener : Java.Lang.Object, IKeyListener
    {
        private DigitsKeyListener(string accepted)
        {
            AcceptedCharacters = accepted;
        }

        public string AcceptedCharacters { get; }

        public static DigitsKeyListener GetInstance(string accepted) => new DigitsKeyListener(accepted);
    }
}

namespace Android.Text.Style
{
    using Android.Graphics;

    public abstract class CharacterStyle : Java.Lang.Object
    {
    }

    public class ForegroundColorSpan : CharacterStyle
    {
        public ForegroundColorSpan(Color color)
        {
            ForegroundColor = color;
        }

        public int ForegroundColor { get; }
    }

    public class StyleSpan : CharacterStyle
    {
        public StyleSpan(TypefaceStyle style)
        {
            Style = style;
        }

        public TypefaceStyle Style { get; }
    }

    public class UnderlineSpan : CharacterStyle
    {
    }
}
