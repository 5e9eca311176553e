// Stands in for the engine's textures and materials (UnityEngine): Texture, Texture2D with real pixels,
// RenderTexture, Graphics.Blit, ImageConversion.LoadImage (size from the PNG header) and Material.
// A plain stand-in written for the mod's stand-in; it is not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    // Pixels are kept row by row from the bottom row up.
    public class Texture : Object
    {
        internal int w, h;
        internal Color32[] pixels = new Color32[0];
        protected Texture() { }
        public int width { get { return w; } }
        public int height { get { return h; } }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        internal void Resize(int width, int height) { w = Math.Max(0, width); h = Math.Max(0, height); pixels = new Color32[w * h]; }
        internal Color32 At(int x, int y)
        {
            if (w == 0 || h == 0) return default(Color32);
            return pixels[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];
        }
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
                }
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = color; }
        public Color GetPixel(int x, int y) { return At(x, y); }
        public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("SetPixels32: array size does not match the texture");
            Array.Copy(colors, pixels, pixels.Length);
        }
        // Copies a block of RenderTexture.active into this texture at destX/destY.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture rt = RenderTexture.active;
            if (rt == null) return;
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++)
                {
                    int tx = destX + x, ty = destY + y, fx = sx + x, fy = sy + y;
                    if (tx < 0 || ty < 0 || tx >= w || ty >= h || fx < 0 || fy < 0 || fx >= rt.w || fy >= rt.h) continue;
                    pixels[ty * w + tx] = rt.pixels[fy * rt.w + fx];
                }
        }
        // Pixels are always current in the stand-in, so there is nothing to upload.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { Resize(width, height); }
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return new RenderTexture(width, height, depthBuffer);
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) Destroy(temp); }
    }

    public static class Graphics
    {
        // Copies the source pixels into dest, scaling (nearest pixel) when the sizes differ.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null) return;
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                    dest.pixels[y * dest.w + x] = source == null ? default(Color32) : source.At(x * source.w / dest.w, y * source.h / dest.h);
        }
    }

    public static class ImageConversion
    {
        // Reads width and height from a PNG's IHDR header and resizes the texture (pixels stay blank);
        // false for anything that is not a PNG.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (width <= 0 || height <= 0) return false;
            tex.Resize(width, height);
            return true;
        }
    }

    // No shaders in the stand-in: a material's properties are the textures set on it by name.
    public class Material : Object
    {
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        // Host-side: a material with no properties yet.
        public Material(string name) { this.name = name; }
        public Material(Material source)
        {
            name = source.name;
            foreach (KeyValuePair<string, Texture> p in source.textures) textures[p.Key] = p.Value;
        }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public bool HasProperty(string name) { return textures.ContainsKey(name); }
        public Texture GetTexture(string name) { Texture t; return textures.TryGetValue(name, out t) ? t : null; }
        public void SetTexture(string name, Texture value) { textures[name] = value; }
    }
}
