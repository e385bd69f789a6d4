// Stand-in for UnityEngine.Texture and Texture2D: size-only textures (images from Resources give their header's size).
using System;
using System.IO;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        /// <summary>
        /// Filter and wrap modes are only stored: this stub always samples bilinearly and clamps at
        /// the edges, while Unity follows both settings.
        /// </summary>
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        /// <summary>
        /// Always 1, because this stub keeps no mip levels.
        /// </summary>
        public virtual int mipmapCount => 1;
        public Vector2 texelSize => new Vector2(width > 0 ? 1f / width : 0, height > 0 ? 1f / height : 0);
    }

    public partial class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

        internal static Texture2D Placeholder(string file)
        {
            var tex = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(file) };
            if (tex.LoadImage(File.ReadAllBytes(file))) return tex;
            var (w, h) = ReadImageSize(file);
            tex.Reinitialize(w, h);
            return tex;
        }

        private static (int, int) ReadImageSize(string file)
        {
            try
            {
                using var s = File.OpenRead(file);
                var head = new byte[32];
                int n = s.Read(head, 0, head.Length);
                if (n >= 24 && head[0] == 0x89 && head[1] == (byte)'P' && head[2] == (byte)'N' && head[3] == (byte)'G')
                    return ((head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19], (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23]);
                if (n >= 4 && head[0] == 0xFF && head[1] == 0xD8)
                {
                    s.Position = 2;
                    while (s.Position < s.Length)
                    {
                        if (s.ReadByte() != 0xFF) break;
                        int marker = s.ReadByte();
                        int len = (s.ReadByte() << 8) | s.ReadByte();
                        if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                        {
                            s.ReadByte();
                            int hh = (s.ReadByte() << 8) | s.ReadByte();
                            int ww = (s.ReadByte() << 8) | s.ReadByte();
                            return (ww, hh);
                        }
                        s.Position += len - 2;
                    }
                }
            }
            catch (Exception) { }
            return (2, 2);
        }
    }
}
