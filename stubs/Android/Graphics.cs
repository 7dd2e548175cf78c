// Stand-in of Mono.Android's Android.Graphics and Android.Graphics.Drawables: the members the Android head calls.
// A Bitmap holds its ARGB pixels and compresses to a real PNG; Canvas fills circles and rectangles and copies
// bitmaps; shadows, paths and clipping are not drawn. BitmapFactory reads the size of a PNG or JPEG.
using System;
using System.IO;
using System.IO.Compression;

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;

        Color(int argb)
        {
            this.argb = argb;
        }

        public static Color Argb(int alpha, int red, int green, int blue)
        {
            return new Color((alpha & 0xff) << 24 | (red & 0xff) << 16 | (green & 0xff) << 8 | (blue & 0xff));
        }

        public int ToArgb()
        {
            return argb;
        }

        public static Color Black => Argb(255, 0, 0, 0);
        public static Color White => Argb(255, 255, 255, 255);
        public static Color Red => Argb(255, 255, 0, 0);
    }

    public enum TypefaceStyle
    {
        Normal = 0,
        Bold = 1
    }

    public class Typeface : Java.Lang.Object
    {
        Typeface(TypefaceStyle style)
        {
            Style = style;
        }

        internal TypefaceStyle Style { get; }

        public static Typeface Default { get; } = new Typeface(TypefaceStyle.Normal);

        /// <summary>
        /// The family argument is ignored here and only the style is kept, unlike Android, which
        /// derives the typeface from the family.
        /// </summary>
        public static Typeface Create(Typeface family, TypefaceStyle style)
        {
            return new Typeface(style);
        }
    }

    [Flags]
    public enum PaintFlags
    {
        AntiAlias = 1
    }

    public class PathEffect : Java.Lang.Object
    {
    }

    public class DashPathEffect : PathEffect
    {
        public DashPathEffect(float[] intervals, float phase)
        {
        }
    }

    public class Paint : Java.Lang.Object
    {
        public enum Style
        {
            Fill = 0,
            Stroke = 1
        }

        public Paint()
        {
        }

        public Paint(PaintFlags flags)
        {
            AntiAlias = flags.HasFlag(PaintFlags.AntiAlias);
        }

        public Color Color { get; set; } = Color.Black;
        public bool AntiAlias { get; set; }
        public float StrokeWidth { get; set; }
        internal Style PaintStyle { get; private set; }

        public void SetARGB(int a, int r, int g, int b)
        {
            Color = Color.Argb(a, r, g, b);
        }

        public void SetStyle(Style style)
        {
            PaintStyle = style;
        }

        /// <summary>
        /// An empty body in this stub: no shadow is drawn, unlike Android, where the paint draws a
        /// blurred, offset shadow under what it draws.
        /// </summary>
        public void SetShadowLayer(float radius, float dx, float dy, Color shadowColor)
        {
        }

        /// <summary>
        /// This stub hands the effect back without keeping it, so dashes are never drawn; Android
        /// also returns the effect but applies it to the stroke.
        /// </summary>
        public PathEffect SetPathEffect(PathEffect effect)
        {
            return effect;
        }
    }

    public class Rect : Java.Lang.Object
    {
        public Rect()
        {
        }

        public Rect(int left, int top, int right, int bottom)
        {
            Set(left, top, right, bottom);
        }

        public int Left { get; set; }
        public int Top { get; set; }
        public int Right { get; set; }
        public int Bottom { get; set; }

        public int Height()
        {
            return Bottom - Top;
        }

        public void Set(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }

    public class RectF : Java.Lang.Object
    {
        public RectF(float left, float top, float right, float bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public float Left { get; }
        public float Top { get; }
        public float Right { get; }
        public float Bottom { get; }
    }

    public class Path : Java.Lang.Object
    {
        public enum Direction
        {
            Cw = 0,
            Ccw = 1
        }

        public void AddCircle(float x, float y, float radius, Direction dir)
        {
        }

        public void AddRoundRect(RectF rect, float rx, float ry, Direction dir)
        {
        }
    }

    public class Bitmap : Java.Lang.Object
    {
        public enum Config
        {
            Argb8888
        }

        public enum CompressFormat
        {
            Png
        }

        internal readonly int[] pixels;

        Bitmap(int width, int height)
        {
            Width = width;
            Height = height;
            pixels = new int[width * height];
        }

        public int Width { get; }
        public int Height { get; }

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentException("width and height must be > 0");
            }
            return new Bitmap(width, height);
        }

        public void SetPixels(int[] colors, int offset, int stride, int x, int y, int width, int height)
        {
            for (int row = 0; row < height; row++)
            {
                Array.Copy(colors, offset + row * stride, pixels, (y + row) * Width + x, width);
            }
        }

        // Writes the pixels as a PNG (8-bit RGBA, no filter); the quality is ignored, as PNG is lossless.
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            byte[] raw = new byte[Height * (Width * 4 + 1)];
            int i = 0;
            for (int y = 0; y < Height; y++)
            {
                raw[i++] = 0;
                for (int x = 0; x < Width; x++)
                {
                    int c = pixels[y * Width + x];
                    raw[i++] = (byte)(c >> 16);
                    raw[i++] = (byte)(c >> 8);
                    raw[i++] = (byte)c;
                    raw[i++] = (byte)(c >> 24);
                }
            }
            MemoryStream idat = new MemoryStream();
            using (ZLibStream z = new ZLibStream(idat, CompressionLevel.Fastest, true))
            {
                z.Write(raw, 0, raw.Length);
            }
            byte[] ihdr = new byte[13];
            WriteInt(ihdr, 0, Width);
            WriteInt(ihdr, 4, Height);
            ihdr[8] = 8;
            ihdr[9] = 6;
            stream.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            WriteChunk(stream, "IHDR", ihdr);
            WriteChunk(stream, "IDAT", idat.ToArray());
            WriteChunk(stream, "IEND", new byte[0]);
            return true;
        }

        static void WriteInt(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        static void WriteChunk(Stream s, string type, byte[] data)
        {
            byte[] chunk = new byte[data.Length + 12];
            WriteInt(chunk, 0, data.Length);
            for (int k = 0; k < 4; k++)
            {
                chunk[4 + k] = (byte)type[k];
            }
            Array.Copy(data, 0, chunk, 8, data.Length);
            uint crc = 0xffffffff;
            for (int k = 4; k < data.Length + 8; k++)
            {
                crc ^= chunk[k];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? 0xedb88320 ^ (crc >> 1) : crc >> 1;
                }
            }
            WriteInt(chunk, data.Length + 8, (int)~crc);
            s.Write(chunk, 0, chunk.Length);
        }

        internal static Bitmap OfSize(int width, int height)
        {
            return new Bitmap(width, height);
        }
    }

    public static class BitmapFactory
    {
        // Reads the size from the PNG header or the JPEG frame; the pixels stay blank. Other data gives null.
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            if (length >= 24 && data[offset] == 0x89 && data[offset + 1] == (byte)'P')
            {
                return Bitmap.OfSize(ReadInt(data, offset + 16, 4), ReadInt(data, offset + 20, 4));
            }
            if (length >= 4 && data[offset] == 0xFF && data[offset + 1] == 0xD8)
            {
                int i = offset + 2;
                while (i + 9 < offset + length && data[i] == 0xFF)
                {
                    byte marker = data[i + 1];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        return Bitmap.OfSize(ReadInt(data, i + 7, 2), ReadInt(data, i + 5, 2));
                    }
                    i += 2 + ReadInt(data, i + 2, 2);
                }
            }
            return null;
        }

        static int ReadInt(byte[] b, int at, int n)
        {
            int v = 0;
            for (int k = 0; k < n; k++)
            {
                v = v << 8 | b[at + k];
            }
            return v;
        }
    }

    public class Canvas : Java.Lang.Object
    {
        readonly Bitmap bitmap;

        public Canvas(Bitmap bitmap)
        {
            this.bitmap = bitmap;
        }

        public bool GetClipBounds(Rect bounds)
        {
            bounds.Set(0, 0, bitmap.Width, bitmap.Height);
            return true;
        }

        public void DrawCircle(float cx, float cy, float radius, Paint paint)
        {
            Fill(cx - radius, cy - radius, cx + radius, cy + radius, paint, (x, y) => (x - cx) * (x - cx) + (y - cy) * (y - cy) <= radius * radius);
        }

        public void DrawRect(Rect r, Paint paint)
        {
            Fill(r.Left, r.Top, r.Right, r.Bottom, paint, (x, y) => true);
        }

        // The corners are drawn square.
        public void DrawRoundRect(RectF r, float rx, float ry, Paint paint)
        {
            Fill(r.Left, r.Top, r.Right, r.Bottom, paint, (x, y) => true);
        }

        /// <summary>
        /// An empty body in this stub: no path is drawn, unlike Android, which draws it with the
        /// paint.
        /// </summary>
        public void DrawPath(Path path, Paint paint)
        {
        }

        /// <summary>
        /// The paint is ignored and the source pixels overwrite the target, alpha included, unlike
        /// Android, which blends them over what is already there.
        /// </summary>
        public void DrawBitmap(Bitmap source, float left, float top, Paint paint)
        {
            for (int y = 0; y < source.Height; y++)
            {
                for (int x = 0; x < source.Width; x++)
                {
                    Set(x + (int)left, y + (int)top, source.pixels[y * source.Width + x]);
                }
            }
        }

        /// <summary>
        /// The src rectangle is ignored and the whole source is scaled, nearest pixel, into dst,
        /// unlike Android, which draws only the src part of the source.
        /// </summary>
        public void DrawBitmap(Bitmap source, Rect src, Rect dst, Paint paint)
        {
            for (int y = Math.Max(dst.Top, 0); y < Math.Min(dst.Bottom, bitmap.Height); y++)
            {
                for (int x = Math.Max(dst.Left, 0); x < Math.Min(dst.Right, bitmap.Width); x++)
                {
                    int sx = (x - dst.Left) * source.Width / (dst.Right - dst.Left);
                    int sy = (y - dst.Top) * source.Height / (dst.Bottom - dst.Top);
                    Set(x, y, source.pixels[sy * source.Width + sx]);
                }
            }
        }

        /// <summary>
        /// Always 1 in this stub, whatever the depth of earlier saves, unlike Android, which
        /// returns the save count to give back to restoreToCount.
        /// </summary>
        public int Save()
        {
            return 1;
        }

        /// <summary>
        /// Nothing is clipped in this stub, so later drawing is not limited to the path, unlike
        /// Android.
        /// </summary>
        public bool ClipPath(Path path)
        {
            return true;
        }

        public void Restore()
        {
        }

        void Fill(float left, float top, float right, float bottom, Paint paint, Func<float, float, bool> inside)
        {
            // A Stroke paint draws nothing here, and filled pixels overwrite without blending or
            // anti-aliasing, unlike Android, which draws outlines and blends translucent colours.
            if (paint.PaintStyle != Paint.Style.Fill)
            {
                return;
            }
            for (int y = Math.Max((int)top, 0); y < Math.Min((int)Math.Ceiling(bottom), bitmap.Height); y++)
            {
                for (int x = Math.Max((int)left, 0); x < Math.Min((int)Math.Ceiling(right), bitmap.Width); x++)
                {
                    if (inside(x + 0.5f, y + 0.5f))
                    {
                        Set(x, y, paint.Color.ToArgb());
                    }
                }
            }
        }

        void Set(int x, int y, int argb)
        {
            if (x >= 0 && y >= 0 && x < bitmap.Width && y < bitmap.Height)
            {
                bitmap.pixels[y * bitmap.Width + x] = argb;
            }
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color)
        {
        }
    }

    public enum ShapeType
    {
        Rectangle = 0
    }

    public class GradientDrawable : Drawable
    {
        public void SetShape(ShapeType shape)
        {
        }

        public void SetColor(Color color)
        {
        }

        public void SetStroke(int width, Color color)
        {
        }

        public void SetCornerRadius(float radius)
        {
        }
    }
}
