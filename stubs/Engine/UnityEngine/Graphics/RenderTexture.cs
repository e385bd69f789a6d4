// Stand-in for UnityEngine.RenderTexture, Graphics and GL: render targets are CPU pixel buffers; Blit and
// DrawTexture resample textures into them, GL.Clear fills them; other GL drawing is accepted and not rasterized.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7,
        ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15,
        R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19, BGRA32 = 20, RGB111110Float = 22, RG32 = 23, RGBAUShort = 24, RG16 = 25
    }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum RenderTextureMemoryless { None = 0 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public partial class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> s_Pool = new List<RenderTexture>();
        private bool m_Created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        /// <summary>
        /// The readWrite argument is ignored and sRGB always reads true, while Unity uses it to
        /// choose linear or sRGB storage.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }
        public RenderTexture(RenderTexture other) : this(other.width, other.height, other.depth, other.format) { }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool enableRandomWrite { get; set; }
        public bool sRGB => true;

        public static RenderTexture active { get; set; }

        public bool Create() { m_Created = true; EnsurePixels(); return true; }
        public void Release() { m_Created = false; m_Pixels = null; }
        public bool IsCreated() => m_Created;
        public void DiscardContents() { }
        public void MarkRestoreExpected() { }

        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => GetTemporary(width, height, depthBuffer, format, readWrite, 1);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            lock (s_Pool)
            {
                // Matches a pooled texture by size and format only, so a reused texture's depth
                // and antiAliasing may differ from the request, while Unity matches those too. A
                // reused texture's pixels are reset.
                var rt = s_Pool.Find(r => r.width == width && r.height == height && r.format == format);
                if (rt != null) { s_Pool.Remove(rt); rt.m_Pixels = null; rt.EnsurePixels(); return rt; }
            }
            var created = new RenderTexture(width, height, depthBuffer, format, readWrite) { antiAliasing = antiAliasing };
            created.Create();
            return created;
        }
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            // Pooled textures are never freed here, while Unity releases temporaries left unused
            // for a few frames.
            lock (s_Pool) if (!s_Pool.Contains(temp)) s_Pool.Add(temp);
        }
    }

    public static partial class Graphics
    {
        internal static RenderTexture Target => RenderTexture.active;

        public static void Blit(Texture source, RenderTexture dest) => BlitInto(source, dest);
        /// <summary>
        /// The material and pass are ignored, so this is a plain copy, while Unity runs the
        /// material's shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => BlitInto(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) => BlitInto(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (dest == null) return;
            dest.EnsurePixels();
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.m_Pixels[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width * scale.x + offset.x, (y + 0.5f) / dest.height * scale.y + offset.y);
        }
        public static void Blit(Texture source, Material mat) => BlitInto(source, RenderTexture.active);

        private static void BlitInto(Texture source, RenderTexture dest)
        {
            if (dest == null) return;
            if (!dest.IsCreated()) dest.Create();
            dest.DrawFrom(source, new Rect(0, 0, dest.width, dest.height));
        }

        /// <summary>Draws the texture into RenderTexture.active at a rectangle given in GL's current pixel matrix.</summary>
        public static void DrawTexture(Rect screenRect, Texture texture) => DrawTexture(screenRect, texture, null);
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat)
        {
            var rt = RenderTexture.active;
            if (rt == null || texture == null) return;
            rt.DrawFrom(texture, GL.ToPixels(screenRect, rt));
        }

        public static void SetRenderTarget(RenderTexture rt) => RenderTexture.active = rt;

        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src == null || dst == null) return;
            src.EnsurePixels();
            dst.EnsurePixels();
            if (src.width == dst.width && src.height == dst.height) Array.Copy(src.m_Pixels, dst.m_Pixels, src.m_Pixels.Length);
            else dst.DrawFrom(src, new Rect(0, 0, dst.width, dst.height));
        }
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip) => CopyTexture(src, dst);
    }

    public static partial class GL
    {
        public const int TRIANGLES = 4, TRIANGLE_STRIP = 5, QUADS = 7, LINES = 1, LINE_STRIP = 2;

        private static Rect s_View = new Rect(0, 0, 0, 0);
        private static bool s_PixelMatrix;
        private static readonly Stack<(Rect, bool)> s_Stack = new Stack<(Rect, bool)>();

        public static bool sRGBWrite { get; set; }
        public static bool invertCulling { get; set; }
        public static bool wireframe { get; set; }

        public static void PushMatrix() => s_Stack.Push((s_View, s_PixelMatrix));
        public static void PopMatrix() { if (s_Stack.Count > 0) (s_View, s_PixelMatrix) = s_Stack.Pop(); }
        public static void LoadPixelMatrix() { s_PixelMatrix = false; }
        /// <summary>Maps x from left..right and y from bottom..top onto the target.</summary>
        public static void LoadPixelMatrix(float left, float right, float bottom, float top)
        {
            s_View = Rect.MinMaxRect(left, bottom, right, top);
            s_PixelMatrix = true;
        }
        public static void LoadOrtho() => LoadPixelMatrix(0, 1, 0, 1);
        public static void LoadIdentity() { }
        public static void LoadProjectionMatrix(Matrix4x4 mat) { }
        public static void MultMatrix(Matrix4x4 m) { }

        /// <summary>A rectangle in the loaded pixel matrix as target pixels (bottom-left origin).</summary>
        internal static Rect ToPixels(Rect r, RenderTexture rt)
        {
            if (!s_PixelMatrix || s_View.width == 0 || s_View.height == 0) return new Rect(r.x, rt.height - r.yMax, r.width, r.height);
            float sx = rt.width / (s_View.xMax - s_View.xMin);
            float sy = rt.height / (s_View.yMax - s_View.yMin);
            float x0 = (r.xMin - s_View.xMin) * sx, x1 = (r.xMax - s_View.xMin) * sx;
            float y0 = (r.yMin - s_View.yMin) * sy, y1 = (r.yMax - s_View.yMin) * sy;
            return Rect.MinMaxRect(Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1));
        }

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) => Clear(clearDepth, clearColor, backgroundColor, 1f);
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth)
        {
            var rt = RenderTexture.active;
            // Only color is cleared; clearDepth and the depth value have no effect.
            if (!clearColor || rt == null) return;
            rt.EnsurePixels();
            for (int i = 0; i < rt.m_Pixels.Length; i++) rt.m_Pixels[i] = backgroundColor;
        }

        public static void Begin(int mode) { }
        public static void End() { }
        public static void Vertex3(float x, float y, float z) { }
        public static void Vertex(Vector3 v) { }
        public static void Color(Color c) { }
        public static void TexCoord2(float x, float y) { }
        public static void TexCoord3(float x, float y, float z) { }
        public static void TexCoord(Vector3 v) { }
        public static void Flush() { }
        public static void Viewport(Rect pixelRect) { }
    }
}
