// Stand-in of Mono.Android's Android.Text and Android.Util: the members the Android head calls.
// Text is measured by a simple, deterministic estimate of a sans-serif font: each character has an advance that is
// a fixed fraction of the text size (narrow, normal, wide), bold text is 10% wider, a line is 1.17 sizes high, and
// StaticLayout wraps at spaces (or inside a word longer than the line), as the device's layout does.
using System;
using System.Collections.Generic;

namespace Android.Util
{
    public enum ComplexUnitType
    {
        Dip = 1
    }

    // The phone's display: the screen's size in dp, at a density of 1 (one pixel a dp).
    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; set; } = 1;
        public float ScaledDensity { get; set; } = 1;
        public int WidthPixels { get; set; } = Xamarin.Forms.Screen.Width;
        public int HeightPixels { get; set; } = Xamarin.Forms.Screen.Height;
    }

    public static class TypedValue
    {
        public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics)
        {
            return unit == ComplexUnitType.Dip ? value * metrics.Density : value;
        }
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        Null = 0,
        ClassText = 1,
        TextFlagCapCharacters = 0x1000
    }

    public class TextPaint : Android.Graphics.Paint
    {
        public float TextSize { get; set; } = 12;
        internal Android.Graphics.Typeface Typeface { get; private set; } = Android.Graphics.Typeface.Default;

        public Android.Graphics.Typeface SetTypeface(Android.Graphics.Typeface typeface)
        {
            Typeface = typeface;
            return typeface;
        }

        internal float Advance(char c)
        {
            float em;
            if (" .,:;'!|iIjlft()[]".IndexOf(c) >= 0)
            {
                em = 0.3f;
            }
            else if ("mwMWШЩЖМЮшщжмю@%".IndexOf(c) >= 0)
            {
                em = 0.85f;
            }
            else if (char.IsUpper(c))
            {
                em = 0.65f;
            }
            else
            {
                em = 0.55f;
            }
            return em * TextSize * (Typeface.Style == Android.Graphics.TypefaceStyle.Bold ? 1.1f : 1f);
        }

        internal float Measure(string text, int start, int end)
        {
            float w = 0;
            for (int i = start; i < end; i++)
            {
                if (text[i] != '\n')
                {
                    w += Advance(text[i]);
                }
            }
            return w;
        }

        // Whole pixels, as the device's font metrics are hinted to the pixel.
        public float MeasureText(string text, int start, int end)
        {
            return (float)Math.Ceiling(Measure(text, start, end));
        }

        // The ink of the text: from the cap height above the baseline to the descent below it.
        public void GetTextBounds(string text, int start, int end, Android.Graphics.Rect bounds)
        {
            if (start == end)
            {
                bounds.Set(0, 0, 0, 0);
                return;
            }
            bounds.Set(0, -(int)Math.Ceiling(TextSize * 0.72f), (int)MeasureText(text, start, end), (int)Math.Ceiling(TextSize * 0.21f));
        }

        internal int LineHeight => (int)Math.Ceiling(TextSize * 1.17f);
    }

    public abstract class Layout : Java.Lang.Object
    {
        public enum Alignment
        {
            AlignNormal = 0
        }

        public int Height { get; protected set; }
    }

    public class StaticLayout : Layout
    {
        public StaticLayout(string source, TextPaint paint, int width, Alignment align, float spacingmult, float spacingadd, bool includepad)
        {
            if (width < 0)
            {
                throw new ArgumentException("Layout: " + width + " < 0");
            }
            int lines = 0;
            foreach (string paragraph in source.Split('\n'))
            {
                lines += Lines(paragraph, paint, width);
            }
            Height = (int)Math.Round(lines * paint.LineHeight * spacingmult + (lines - 1) * spacingadd);
        }

        // Greedy wrapping: a line takes words while they fit; a word longer than a line is broken inside.
        static int Lines(string text, TextPaint paint, int width)
        {
            int lines = 1;
            float x = 0;
            foreach (string word in text.Split(' '))
            {
                float w = paint.Measure(word, 0, word.Length);
                float space = x > 0 ? paint.Advance(' ') : 0;
                if (x > 0 && x + space + w > width)
                {
                    lines++;
                    x = 0;
                    space = 0;
                }
                x += space;
                foreach (char c in word)
                {
                    float a = paint.Advance(c);
                    if (x > 0 && x + a > width)
                    {
                        lines++;
                        x = 0;
                    }
                    x += a;
                }
            }
            return lines;
        }
    }
}
