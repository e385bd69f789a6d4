using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using PelnoRo;

/// <summary>
/// The stored image at an asset path, returned by image generators instead of generating again.
/// </summary>
public static class GeneratedImageCache
{
    /// <summary>The stored image as a one-item result, or null when forced, unset or not stored.</summary>
    public static async Task<List<GeneratedImage>> TryLoad(string assetPath, bool forceGenerate)
    {
        if (forceGenerate || string.IsNullOrEmpty(assetPath)) return null;
        var (bytes, _) = await Backend.DreamFile.Load(assetPath);
        if (bytes == null || bytes.Length == 0) return null;
        var image = new ImageData(2, 2);
        if (!image.LoadImage(bytes)) return null;
        return new List<GeneratedImage>
        {
            new GeneratedImage { Texture = image, ImageBytes = null, Path = Path.Combine(PathLocations.GenerationCacheRoot, assetPath) }
        };
    }
}
