/*
 * Converts between ImageData and engine textures by copying colours channel by channel in the same
 * pixel order; null passes through as null.
 */
using System.Linq;
using PelnoRo;
using UnityEngine;

/// <summary>Conversions between the engine-free <see cref="ImageData"/> and engine textures (pixels copied, bottom row first in both).</summary>
public static class ImageDataExtensions
{
    public static Texture2D ToTexture2D(this ImageData image)
    {
        if (image == null) return null;
        // An RGBA32 texture without mipmaps; Apply uploads the copied pixels so the texture can be
        // drawn.
        var tex = new Texture2D(image.width, image.height, TextureFormat.RGBA32, false) { name = image.name ?? "" };
        tex.SetPixels(image.GetPixels().Select(c => new UnityEngine.Color(c.r, c.g, c.b, c.a)).ToArray());
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Null entries in the array map to null textures.
    /// </summary>
    public static Texture2D[] ToTextures(this ImageData[] images) => images.Select(ToTexture2D).ToArray();

    public static ImageData ToImageData(this Texture2D texture)
    {
        if (texture == null) return null;
        var image = new ImageData(texture.width, texture.height) { name = texture.name };
        // GetPixels needs a CPU-readable texture; an unreadable one fails here.
        image.SetPixels(texture.GetPixels().Select(c => new PelnoRo.Color(c.r, c.g, c.b, c.a)).ToArray());
        return image;
    }
}
