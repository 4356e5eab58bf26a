// Engine stand-in (UnityEngine): textures that keep their pixels, render textures, sprites, and PNG/JPG conversion. A plain stand-in, not the engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>Pixels are kept row by row from the bottom row up, like the engine.</summary>
    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;
        internal TextureFormat format { get; private set; }
        /// <summary>Pixels are always kept here, so always true.</summary>
        public bool isReadable => true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            pixels = new Color32[width * height];
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("SetPixels32 needs width x height colors");
            pixels = (Color32[])colors.Clone();
        }

        public void Apply() { }

        /// <summary>Render textures hold no picture here, so the area read becomes opaque black.</summary>
        public void ReadPixels(Rect source, int destX, int destY) =>
            Fill(new Color32(0, 0, 0, 255), destX, destY, (int)source.width, (int)source.height);

        internal void Fill(Color32 color, int x0, int y0, int w, int h)
        {
            int from = Math.Max(0, x0), count = Math.Min(width, x0 + w) - from;
            for (int y = Math.Max(0, y0); y < Math.Min(height, y0 + h) && count > 0; y++) Array.Fill(pixels, color, y * width + from, count);
        }

        internal void Replace(int w, int h, Color32[] colors) { width = w; height = h; pixels = colors; }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; }
        public RenderTextureFormat format { get; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
        }

        /// <summary>There is no video memory to free.</summary>
        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>In pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite
        {
            texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit,
        };
    }

    /// <summary>Real PNG decoding (non-interlaced, every colour type) and encoding, and a baseline JPEG encoder.</summary>
    public static class ImageConversion
    {
        /// <summary>Decodes a PNG into the texture (resizing it); false, with the texture unchanged, for anything else.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            Color32[] px = DecodePng(data, out int w, out int h);
            if (px == null) return false;
            tex.Replace(w, h, px);
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            bool alpha = tex.format != TextureFormat.RGB24;
            int ch = alpha ? 4 : 3, w = tex.width, h = tex.height;
            Color32[] px = tex.GetPixels32();
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true))
            {
                var row = new byte[w * ch + 1];
                for (int y = h - 1; y >= 0; y--)
                {
                    for (int x = 0; x < w; x++)
                    {
                        Color32 c = px[y * w + x];
                        row[1 + x * ch] = c.r; row[2 + x * ch] = c.g; row[3 + x * ch] = c.b;
                        if (alpha) row[4 + x * ch] = c.a;
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            var o = new MemoryStream();
            o.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var header = new byte[13];
            BE(header, 0, w); BE(header, 4, h);
            header[8] = 8; header[9] = (byte)(alpha ? 6 : 2);
            Chunk(o, "IHDR", header); Chunk(o, "IDAT", packed.ToArray()); Chunk(o, "IEND", new byte[0]);
            return o.ToArray();
        }

        private static Color32[] DecodePng(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d == null || d.Length < 8 || BitConverter.ToUInt64(d, 0) != 0x0A1A0A0D474E5089UL) return null;
            int depth = 0, type = 0, interlace = 0;
            byte[] plte = null, trns = null;
            var idat = new MemoryStream();
            for (int p = 8; p + 12 <= d.Length;)
            {
                int len = Int(d, p), s = p + 8;
                string kind = Encoding.ASCII.GetString(d, p + 4, 4);
                if (len < 0 || s + len + 4 > d.Length) return null;
                if (kind == "IHDR" && len >= 13) { w = Int(d, s); h = Int(d, s + 4); depth = d[s + 8]; type = d[s + 9]; interlace = d[s + 12]; }
                else if (kind == "PLTE") plte = d[s..(s + len)];
                else if (kind == "tRNS") trns = d[s..(s + len)];
                else if (kind == "IDAT") idat.Write(d, s, len);
                else if (kind == "IEND") break;
                p = s + len + 4;
            }
            int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            bool depthOk = depth == 8 || (depth == 16 && type != 3) || ((depth == 1 || depth == 2 || depth == 4) && (type == 0 || type == 3));
            if (w <= 0 || h <= 0 || w > 16384 || h > 16384 || channels == 0 || !depthOk || interlace != 0 || (type == 3 && plte == null)) return null;
            byte[] raw;
            try
            {
                idat.Position = 0;
                using var z = new ZLibStream(idat, CompressionMode.Decompress);
                using var all = new MemoryStream();
                z.CopyTo(all);
                raw = all.ToArray();
            }
            catch (InvalidDataException) { return null; }
            int bits = channels * depth, stride = (w * bits + 7) / 8, step = Math.Max(1, bits / 8);
            if (raw.Length < h * (stride + 1)) return null;
            var px = new Color32[w * h];
            byte[] row = new byte[stride], prev = new byte[stride];
            for (int y = 0; y < h; y++)
            {
                int filter = raw[y * (stride + 1)];
                if (filter > 4) return null;
                Array.Copy(raw, y * (stride + 1) + 1, row, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= step ? row[i - step] : 0, b = prev[i], c = i >= step ? prev[i - step] : 0;
                    int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
                    row[i] += (byte)(filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 });
                }
                for (int x = 0; x < w; x++)
                {
                    // Sample k of this pixel: the high byte for 16-bit, the packed bits below 8.
                    int S(int k)
                    {
                        int bit = (x * channels + k) * depth;
                        return depth >= 8 ? row[bit / 8] : (row[bit / 8] >> (8 - depth - bit % 8)) & ((1 << depth) - 1);
                    }
                    Color32 col;
                    if (type == 3)
                    {
                        int i = S(0);
                        if (i * 3 + 2 >= plte.Length) return null;
                        col = new Color32(plte[i * 3], plte[i * 3 + 1], plte[i * 3 + 2], trns != null && i < trns.Length ? trns[i] : (byte)255);
                    }
                    else if (type == 2 || type == 6) col = new Color32((byte)S(0), (byte)S(1), (byte)S(2), type == 6 ? (byte)S(3) : (byte)255);
                    else
                    {
                        byte g = (byte)(depth < 8 ? S(0) * 255 / ((1 << depth) - 1) : S(0));
                        col = new Color32(g, g, g, type == 4 ? (byte)S(1) : (byte)255);
                    }
                    px[(h - 1 - y) * w + x] = col;
                }
                (prev, row) = (row, prev);
            }
            return px;
        }

        /// <summary>
        /// Baseline JPEG, 4:4:4, one flat quantizer step from the quality, and Huffman tables of fixed-length
        /// codes (4 bits per DC category, 8 bits per AC symbol), so no standard tables are needed.
        /// </summary>
        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            int w = tex.width, h = tex.height;
            Color32[] px = tex.GetPixels32();
            quality = Math.Clamp(quality, 1, 100);
            int scale = quality < 50 ? 5000 / quality : 200 - 2 * quality, q = Math.Clamp((16 * scale + 50) / 100, 2, 255);
            var o = new MemoryStream();
            void Segment(int marker, params byte[] body)
            {
                o.WriteByte(0xFF); o.WriteByte((byte)marker);
                o.WriteByte((byte)((body.Length + 2) >> 8)); o.WriteByte((byte)(body.Length + 2));
                o.Write(body, 0, body.Length);
            }
            o.WriteByte(0xFF); o.WriteByte(0xD8);
            Segment(0xE0, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0);
            var dqt = new byte[65];
            for (int i = 1; i < 65; i++) dqt[i] = (byte)q;
            Segment(0xDB, dqt);
            Segment(0xC0, 8, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, 3, 1, 0x11, 0, 2, 0x11, 0, 3, 0x11, 0);
            var acSymbols = new List<byte> { 0x00, 0xF0 };
            for (int r = 0; r < 16; r++) for (int s = 1; s <= 10; s++) acSymbols.Add((byte)(r << 4 | s));
            var acCode = new int[256];
            for (int i = 0; i < acSymbols.Count; i++) acCode[acSymbols[i]] = i;
            var dht = new List<byte> { 0x00, 0, 0, 0, 12, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0 };
            for (int i = 0; i < 12; i++) dht.Add((byte)i);
            dht.AddRange(new byte[] { 0x10, 0, 0, 0, 0, 0, 0, 0, (byte)acSymbols.Count, 0, 0, 0, 0, 0, 0, 0, 0 });
            dht.AddRange(acSymbols);
            Segment(0xC4, dht.ToArray());
            Segment(0xDA, 3, 1, 0, 2, 0, 3, 0, 0, 63, 0);

            int acc = 0, count = 0;
            void Put(int value, int n)
            {
                for (int i = n - 1; i >= 0; i--)
                {
                    acc = acc << 1 | (value >> i & 1);
                    if (++count < 8) continue;
                    o.WriteByte((byte)acc);
                    if (acc == 0xFF) o.WriteByte(0);
                    acc = count = 0;
                }
            }
            // Bit length of |v|, then v's bits (negative values as v - 1 in that many bits).
            int Size(int v) { int n = 0; for (int m = Math.Abs(v); m > 0; m >>= 1) n++; return n; }
            void PutValue(int v) { int n = Size(v); Put(v < 0 ? v + (1 << n) - 1 : v, n); }
            // Orthonormal 8-point DCT basis; a pass transforms each row and transposes, so two passes give the 2-D DCT.
            var basis = new float[64];
            void Pass(float[] from, float[] to)
            {
                for (int i = 0; i < 64; i++)
                {
                    float sum = 0f;
                    for (int x = 0; x < 8; x++) sum += basis[i / 8 * 8 + x] * from[i % 8 * 8 + x];
                    to[i] = sum;
                }
            }
            for (int u = 0; u < 8; u++)
                for (int x = 0; x < 8; x++) basis[u * 8 + x] = (float)((u == 0 ? Math.Sqrt(0.125) : 0.5) * Math.Cos((2 * x + 1) * u * Math.PI / 16));
            var zigzag = new int[64]; // coefficient order, as row * 8 + column
            for (int s = 0, k = 0; s < 15; s++)
                for (int i = Math.Max(0, s - 7); i <= Math.Min(s, 7); i++)
                {
                    int r = s % 2 == 1 ? i : s - i;
                    zigzag[k++] = r * 8 + s - r;
                }
            // A blank picture (one colour, as every screen capture here) is all flat blocks of that colour: no pixel to read.
            Span<int> raw = MemoryMarshal.Cast<Color32, int>(px.AsSpan());
            bool blank = raw.Length > 0 && raw.IndexOfAnyExcept(raw[0]) < 0;
            // Y, Cb and Cr of the pixel at (x, y), y counted from the top.
            float Plane(int c, int x, int y)
            {
                Color32 p = px[(h - 1 - y) * w + x];
                return c == 0 ? 0.299f * p.r + 0.587f * p.g + 0.114f * p.b - 128f
                    : c == 1 ? -0.1687f * p.r - 0.3313f * p.g + 0.5f * p.b
                    : 0.5f * p.r - 0.4187f * p.g - 0.0813f * p.b;
            }
            var lastDc = new int[3];
            float[] block = new float[64], rows = new float[64];
            var coef = new int[64];
            for (int by = 0; by < h; by += 8)
                for (int bx = 0; bx < w; bx += 8)
                    for (int c = 0; c < 3; c++)
                    {
                        bool flat = blank;
                        if (blank) block[0] = Plane(c, 0, 0);
                        else
                        {
                            for (int i = 0; i < 64; i++) block[i] = Plane(c, Math.Min(bx + i % 8, w - 1), Math.Min(by + i / 8, h - 1));
                            flat = Array.TrueForAll(block, v => v == block[0]);
                        }
                        // A flat block has only its DC term, 8 times its value.
                        if (flat) { Array.Clear(coef); coef[0] = Math.Clamp((int)Math.Round(block[0] * 8f / q), -1023, 1023); }
                        else
                        {
                            Pass(block, rows);
                            Pass(rows, block);
                            for (int k = 0; k < 64; k++) coef[k] = Math.Clamp((int)Math.Round(block[zigzag[k]] / q), -1023, 1023);
                        }
                        int diff = coef[0] - lastDc[c];
                        lastDc[c] = coef[0];
                        Put(Size(diff), 4); PutValue(diff);
                        int run = flat ? 63 : 0;
                        for (int k = 1; k < 64 && !flat; k++)
                        {
                            if (coef[k] == 0) { run++; continue; }
                            for (; run > 15; run -= 16) Put(acCode[0xF0], 8);
                            Put(acCode[run << 4 | Size(coef[k])], 8); PutValue(coef[k]);
                            run = 0;
                        }
                        if (run > 0) Put(acCode[0], 8);
                    }
            if (count > 0) Put((1 << (8 - count)) - 1, 8 - count);
            o.WriteByte(0xFF); o.WriteByte(0xD9);
            return o.ToArray();
        }

        private static int Int(byte[] d, int p) => d[p] << 24 | d[p + 1] << 16 | d[p + 2] << 8 | d[p + 3];

        private static void BE(byte[] d, int p, int v) { d[p] = (byte)(v >> 24); d[p + 1] = (byte)(v >> 16); d[p + 2] = (byte)(v >> 8); d[p + 3] = (byte)v; }

        private static readonly uint[] CrcTable = MakeCrcTable();

        private static uint[] MakeCrcTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        private static void Chunk(Stream o, string kind, byte[] data)
        {
            var body = new byte[data.Length + 4];
            Encoding.ASCII.GetBytes(kind, 0, 4, body, 0);
            data.CopyTo(body, 4);
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in body) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            var len = new byte[4]; var sum = new byte[4];
            BE(len, 0, data.Length); BE(sum, 0, (int)~crc);
            o.Write(len, 0, 4); o.Write(body, 0, body.Length); o.Write(sum, 0, 4);
        }
    }
}
