// Stand-in of the shop's image and barcode service: a plain PNG writer for the customer's barcode (Profile/BarCode)
// the blank placeholder served for every product, car and banner image, and the schemes of the OEM catalogues.
using System.IO.Compression;
using ZXing;
using ZXing.Common;

namespace Brinovo.Server
{
    public static class Png
    {
        static readonly uint[] Crc = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        public static byte[] Blank() => Write(1, 1, (x, y) => false);

        // A unit's scheme for the OEM catalogues: a white page with a frame and the frame of each numbered place [x1, y1, x2, y2].
        public static byte[] Scheme(int w, int h, List<int[]> rects) => Write(w, h, (x, y) => x < 2 || y < 2 || x >= w - 2 || y >= h - 2 || rects.Any(r =>
            (x >= r[0] && x <= r[2] && (Math.Abs(y - r[1]) < 2 || Math.Abs(y - r[3]) < 2)) || (y >= r[1] && y <= r[3] && (Math.Abs(x - r[0]) < 2 || Math.Abs(x - r[2]) < 2))));

        public static byte[] Barcode(string text)
        {
            BitMatrix m = new MultiFormatWriter().encode(text, BarcodeFormat.CODE_128, 600, 150);
            return Write(m.Width, m.Height, (x, y) => m[x, y]);
        }

        // 8-bit greyscale PNG: black where dark(x, y), white elsewhere.
        static byte[] Write(int w, int h, Func<int, int, bool> dark)
        {
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
                for (int y = 0; y < h; y++)
                {
                    z.WriteByte(0);
                    for (int x = 0; x < w; x++) z.WriteByte(dark(x, y) ? (byte)0 : (byte)255);
                }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(png, "IHDR", Be(w).Concat(Be(h)).Concat(new byte[] { 8, 0, 0, 0, 0 }).ToArray());
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] td = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint c = 0xFFFFFFFF;
            foreach (byte b in td) c = Crc[(c ^ b) & 0xFF] ^ (c >> 8);
            s.Write(Be(data.Length));
            s.Write(td);
            s.Write(Be((int)~c));
        }

        static byte[] Be(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
    }
}
