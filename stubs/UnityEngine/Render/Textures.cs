// Engine stand-in (UnityEngine): textures that keep their pixels, render textures, sprites, and PNG/JPG conversion (through StbImageSharp and StbImageWriteSharp). A plain stand-in, not the engine.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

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

    /// <summary>PNG/JPEG decoding through StbImageSharp, PNG/JPEG encoding through StbImageWriteSharp.</summary>
    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPEG (or another format StbImageSharp reads) into the texture, resizing it; false, with the texture unchanged, for data it can't decode.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            int w = image.Width, h = image.Height;
            var px = new Color32[w * h];
            byte[] d = image.Data;
            // The file's rows run top to bottom, the texture's bottom to top.
            for (int y = 0; y < h; y++)
                for (int x = 0, i = y * w * 4; x < w; x++, i += 4)
                    px[(h - 1 - y) * w + x] = new Color32(d[i], d[i + 1], d[i + 2], d[i + 3]);
            tex.Replace(w, h, px);
            return true;
        }

        /// <summary>RGB for an RGB24 texture, RGBA otherwise.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            bool alpha = tex.format != TextureFormat.RGB24;
            var o = new MemoryStream();
            new ImageWriter().WritePng(TopDown(tex, alpha), tex.width, tex.height,
                alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue, o);
            return o.ToArray();
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            var o = new MemoryStream();
            new ImageWriter().WriteJpg(TopDown(tex, false), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlue, o, Math.Clamp(quality, 1, 100));
            return o.ToArray();
        }

        /// <summary>The texture's pixels as bytes, top row first, 3 or 4 to a pixel.</summary>
        private static byte[] TopDown(Texture2D tex, bool alpha)
        {
            int ch = alpha ? 4 : 3, w = tex.width, h = tex.height, i = 0;
            Color32[] px = tex.GetPixels32();
            var d = new byte[w * h * ch];
            for (int y = h - 1; y >= 0; y--)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[y * w + x];
                    d[i++] = c.r; d[i++] = c.g; d[i++] = c.b;
                    if (alpha) d[i++] = c.a;
                }
            return d;
        }
    }
}
