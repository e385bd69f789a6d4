// Stand-in for UnityEngine.Sprite: a rectangle of a texture with a pivot (images under Resources/ load as sprites).
using System;
using System.IO;

namespace UnityEngine
{
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public enum SpritePackingMode { Tight = 0, Rectangle = 1 }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        /// <summary>
        /// Always false: this stub never packs sprites into an atlas, while Unity reports true for
        /// a sprite that is in one.
        /// </summary>
        public bool packed => false;
        public Bounds bounds => new Bounds((Vector3)((rect.size * 0.5f - pivot) / pixelsPerUnit), (Vector3)(rect.size / pixelsPerUnit));
        public Vector2[] uv
        {
            get
            {
                if (texture == null) return new Vector2[4];
                float u0 = rect.xMin / texture.width, u1 = rect.xMax / texture.width, v0 = rect.yMin / texture.height, v1 = rect.yMax / texture.height;
                return new[] { new Vector2(u0, v1), new Vector2(u1, v1), new Vector2(u0, v0), new Vector2(u1, v0) };
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            // The extrude and meshType arguments are ignored here, while Unity uses them to build
            // the sprite mesh.
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                border = border,
                name = texture.name
            };
        }

        private sealed class Loader : IResourceLoader
        {
            public bool CanLoad(string ext, Type t) => t == typeof(Sprite) && (ext == ".png" || ext == ".jpg" || ext == ".jpeg");
            public Object Load(string file, Type t)
            {
                var tex = Resources.Load<Texture2D>(Path.ChangeExtension(Path.GetRelativePath(Resources.RootPath, file), null));
                return tex == null ? null : Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
        }
    }
}
