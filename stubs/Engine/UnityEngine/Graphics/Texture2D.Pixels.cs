// Stand-in for the pixel side of UnityEngine.Texture2D, ImageConversion, RenderTexture, Graphics and GL:
// textures hold RGBA pixels on the CPU (origin bottom-left, as in Unity); PNG/JPG through StbImageSharp and
// StbImageWriteSharp; blits and DrawTexture resample bilinearly into render textures; ReadPixels reads them back.
// Shaders are not run: a blit with a material copies the source.
using System;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        YUY2 = 21, RGB9e5Float = 22, BC4 = 26, BC5 = 27, BC6H = 24, BC7 = 25, DXT1Crunched = 28, DXT5Crunched = 29,
        PVRTC_RGB2 = 30, PVRTC_RGBA2 = 31, PVRTC_RGB4 = 32, PVRTC_RGBA4 = 33, ETC_RGB4 = 34, EAC_R = 41, EAC_R_SIGNED = 42,
        EAC_RG = 43, EAC_RG_SIGNED = 44, ETC2_RGB = 45, ETC2_RGBA1 = 46, ETC2_RGBA8 = 47, ASTC_4x4 = 48, ASTC_5x5 = 49,
        ASTC_6x6 = 50, ASTC_8x8 = 51, ASTC_10x10 = 52, ASTC_12x12 = 53, RG16 = 62, R8 = 63, ETC_RGB4Crunched = 64,
        ETC2_RGBA8Crunched = 65, ASTC_HDR_4x4 = 66, ASTC_HDR_6x6 = 68, ASTC_HDR_8x8 = 69, RG32 = 72, RGB48 = 73, RGBA64 = 74
    }


    public partial class Texture
    {
        /// <summary>Pixels bottom row first; null for a texture with no CPU copy.</summary>
        internal Color[] m_Pixels;
        /// <summary>
        /// Fixed at R8G8B8A8_SRGB whatever the format or linear flag; Unity reports the texture's
        /// real graphics format.
        /// </summary>
        public virtual UnityEngine.Experimental.Rendering.GraphicsFormat graphicsFormat => UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB;

        internal void EnsurePixels()
        {
            int n = Math.Max(0, width * height);
            if (m_Pixels == null || m_Pixels.Length != n) m_Pixels = new Color[n];
        }

        internal Color Sample(float u, float v)
        {
            EnsurePixels();
            if (width <= 0 || height <= 0) return Color.clear;
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color P(int px, int py)
            {
                px = Math.Clamp(px, 0, width - 1);
                py = Math.Clamp(py, 0, height - 1);
                return m_Pixels[py * width + px];
            }
            var top = Color.LerpUnclamped(P(x0, y0 + 1), P(x0 + 1, y0 + 1), fx);
            var bottom = Color.LerpUnclamped(P(x0, y0), P(x0 + 1, y0), fx);
            return Color.LerpUnclamped(bottom, top, fy);
        }

        /// <summary>Resamples the source over the whole of this texture.</summary>
        internal void DrawFrom(Texture source, Rect target)
        {
            EnsurePixels();
            if (source == null) return;
            int xMin = Math.Max(0, (int)Math.Floor(target.xMin)), xMax = Math.Min(width, (int)Math.Ceiling(target.xMax));
            int yMin = Math.Max(0, (int)Math.Floor(target.yMin)), yMax = Math.Min(height, (int)Math.Ceiling(target.yMax));
            for (int y = yMin; y < yMax; y++)
            {
                float v = (y + 0.5f - target.yMin) / target.height;
                for (int x = xMin; x < xMax; x++)
                {
                    float u = (x + 0.5f - target.xMin) / target.width;
                    m_Pixels[y * width + x] = source.Sample(u, v);
                }
            }
        }
    }

    public partial class Texture2D
    {
        private TextureFormat m_Format = TextureFormat.RGBA32;
        private bool m_Readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The mipChain and linear arguments are ignored, so there is only ever one level, unlike
        /// Unity, which builds a mip chain when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = Math.Max(1, width);
            this.height = Math.Max(1, height);
            m_Format = textureFormat;
            EnsurePixels();
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, textureFormat, mipCount > 1, linear) { }

        public TextureFormat format => m_Format;
        public bool isReadable => m_Readable;
        public int updateCount { get; private set; }

        private static Texture2D s_White, s_Black, s_Gray, s_Normal;
        public static Texture2D whiteTexture => s_White ??= Solid(Color.white, "white");
        public static Texture2D blackTexture => s_Black ??= Solid(Color.black, "black");
        public static Texture2D grayTexture => s_Gray ??= Solid(new Color(0.5f, 0.5f, 0.5f, 0.5f), "gray");
        public static Texture2D normalTexture => s_Normal ??= Solid(new Color(0.5f, 0.5f, 1f, 0.5f), "normal");
        private static Texture2D Solid(Color c, string name)
        {
            var t = new Texture2D(4, 4) { name = name };
            for (int i = 0; i < t.m_Pixels.Length; i++) t.m_Pixels[i] = c;
            return t;
        }

        public Color GetPixel(int x, int y)
        {
            EnsurePixels();
            // Out-of-range coordinates are always clamped, and an unreadable texture is still
            // read; Unity clamps or repeats by wrap mode and throws for a texture that is not
            // readable.
            x = Math.Clamp(x, 0, width - 1);
            y = Math.Clamp(y, 0, height - 1);
            return m_Pixels[y * width + x];
        }
        public Color GetPixel(int x, int y, int mipLevel) => GetPixel(x, y);
        public Color GetPixelBilinear(float u, float v) => Sample(u, v);
        public void SetPixel(int x, int y, Color color)
        {
            EnsurePixels();
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            m_Pixels[y * width + x] = color;
        }
        public void SetPixel(int x, int y, Color color, int mipLevel) => SetPixel(x, y, color);

        public Color[] GetPixels() { EnsurePixels(); return (Color[])m_Pixels.Clone(); }
        public Color[] GetPixels(int miplevel) => GetPixels();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            EnsurePixels();
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    result[j * blockWidth + i] = GetPixel(x + i, y + j);
            return result;
        }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight, int miplevel) => GetPixels(x, y, blockWidth, blockHeight);
        public void SetPixels(Color[] colors) => SetPixels(0, 0, width, height, colors);
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            EnsurePixels();
            if (colors == null || colors.Length < blockWidth * blockHeight)
                throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel) => SetPixels(x, y, blockWidth, blockHeight, colors);
        public Color32[] GetPixels32()
        {
            EnsurePixels();
            var r = new Color32[m_Pixels.Length];
            for (int i = 0; i < r.Length; i++) r[i] = m_Pixels[i];
            return r;
        }
        public Color32[] GetPixels32(int miplevel) => GetPixels32();
        public void SetPixels32(Color32[] colors)
        {
            EnsurePixels();
            if (colors == null || colors.Length < m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = colors[i];
        }
        public void SetPixels32(Color32[] colors, int miplevel) => SetPixels32(colors);
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // Only counts the call and can mark the texture unreadable; Unity also uploads the
            // pixels to the GPU and rebuilds mipmaps.
            updateCount++;
            if (makeNoLongerReadable) m_Readable = false;
        }
        /// <summary>
        /// Does nothing here; Unity compresses the texture and changes its format.
        /// </summary>
        public void Compress(bool highQuality) { }

        public bool Reinitialize(int width, int height) => Reinitialize(width, height, m_Format, false);
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            this.width = Math.Max(1, width);
            this.height = Math.Max(1, height);
            m_Format = format;
            m_Pixels = null;
            EnsurePixels();
            return true;
        }
        public bool Resize(int width, int height) => Reinitialize(width, height);
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) => Reinitialize(width, height, format, hasMipMap);

        /// <summary>Raw RGBA32 bytes, bottom row first.</summary>
        public byte[] GetRawTextureData()
        {
            EnsurePixels();
            var bytes = new byte[m_Pixels.Length * 4];
            for (int i = 0; i < m_Pixels.Length; i++)
            {
                Color32 c = m_Pixels[i];
                bytes[i * 4] = c.r; bytes[i * 4 + 1] = c.g; bytes[i * 4 + 2] = c.b; bytes[i * 4 + 3] = c.a;
            }
            return bytes;
        }
        public void LoadRawTextureData(byte[] data)
        {
            EnsurePixels();
            // Only 1-, 3- and 4-byte layouts are handled, and every other format is read as four
            // bytes per pixel, while Unity uses the real size of each format.
            int channels = m_Format == TextureFormat.RGB24 ? 3 : m_Format == TextureFormat.Alpha8 || m_Format == TextureFormat.R8 ? 1 : 4;
            if (data == null || data.Length < m_Pixels.Length * channels) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < m_Pixels.Length; i++)
            {
                int o = i * channels;
                m_Pixels[i] = channels switch
                {
                    1 => new Color32(255, 255, 255, data[o]),
                    3 => new Color32(data[o], data[o + 1], data[o + 2], 255),
                    _ => m_Format == TextureFormat.ARGB32
                        ? new Color32(data[o + 1], data[o + 2], data[o + 3], data[o])
                        : m_Format == TextureFormat.BGRA32
                            ? new Color32(data[o + 2], data[o + 1], data[o], data[o + 3])
                            : new Color32(data[o], data[o + 1], data[o + 2], data[o + 3])
                };
            }
        }

        /// <summary>Copies a region of RenderTexture.active (bottom-left origin) into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var rt = RenderTexture.active;
            if (rt == null) { Debug.LogError("ReadPixels was called to read pixels from system frame buffer, while not inside drawing frame."); return; }
            rt.EnsurePixels();
            EnsurePixels();
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
            {
                int ry = sy + j, ty = destY + j;
                if (ry < 0 || ry >= rt.height || ty < 0 || ty >= height) continue;
                for (int i = 0; i < w; i++)
                {
                    int rx = sx + i, tx = destX + i;
                    if (rx < 0 || rx >= rt.width || tx < 0 || tx >= width) continue;
                    m_Pixels[ty * width + tx] = rt.m_Pixels[ry * rt.width + rx];
                }
            }
        }

        internal bool Decode(byte[] data)
        {
            if (data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            // The texture keeps its old format after a load, while Unity changes it to suit the
            // decoded image.
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            width = img.Width;
            height = img.Height;
            m_Pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
            {
                int srcRow = (height - 1 - y) * width * 4;
                for (int x = 0; x < width; x++)
                {
                    int o = srcRow + x * 4;
                    m_Pixels[y * width + x] = new Color32(img.Data[o], img.Data[o + 1], img.Data[o + 2], img.Data[o + 3]);
                }
            }
            updateCount++;
            return true;
        }

        internal byte[] TopDownRgba(bool alpha)
        {
            EnsurePixels();
            int ch = alpha ? 4 : 3;
            var bytes = new byte[width * height * ch];
            for (int y = 0; y < height; y++)
            {
                int dstRow = (height - 1 - y) * width * ch;
                for (int x = 0; x < width; x++)
                {
                    Color32 c = m_Pixels[y * width + x];
                    int o = dstRow + x * ch;
                    bytes[o] = c.r; bytes[o + 1] = c.g; bytes[o + 2] = c.b;
                    if (alpha) bytes[o + 3] = c.a;
                }
            }
            return bytes;
        }
    }

    /// <summary>PNG/JPG encoding and decoding of textures.</summary>
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// The markNonReadable argument is ignored, so the texture stays readable; Unity makes it
        /// unreadable.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            return tex.Decode(data);
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var bytes = tex.TopDownRgba(true);
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(bytes, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }

        public static byte[] EncodeToJPG(this Texture2D tex) => EncodeToJPG(tex, 75);
        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            var bytes = tex.TopDownRgba(false);
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(bytes, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlue, ms, Math.Clamp(quality, 1, 100));
            return ms.ToArray();
        }

        public static byte[] EncodeToTGA(this Texture2D tex)
        {
            var bytes = tex.TopDownRgba(true);
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteTga(bytes, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
    }
}
