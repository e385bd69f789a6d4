using System.Runtime.CompilerServices;
using AILib;
using UnityEngine;

namespace DraveVex.Internal
{
    /// <summary>
    /// The sprite shown for an inspiration image, made once from its loaded pixels and kept with the
    /// image, so the same image always gives the same sprite.
    /// </summary>
    static class InspirationImageExtensions
    {
        static readonly ConditionalWeakTable<InspirationImage, Sprite> sprites = new();

        public static Sprite GetSprite(this InspirationImage image)
        {
            if (image?.Image == null) return null;
            if (sprites.TryGetValue(image, out Sprite sprite)) return sprite;
            Texture2D texture = image.Image.ToTexture2D();
            sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            sprites.Add(image, sprite);
            return sprite;
        }
    }
}
