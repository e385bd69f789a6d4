/*
 * Provides the library's image operations on ImageData, and installs itself as
 * CoreServices.ImageProcessor before the first scene loads. Decoding goes through
 * ImageData.LoadImage. Scaling, side-by-side compositing and content measurement work pixel by
 * pixel with GetPixel and SetPixel. Title burning converts the image to an engine texture and
 * back, because the text renderer works on textures. Null or empty input generally yields null or
 * the input unchanged rather than an exception.
 */
using System;
using System.IO;
using PelnoRo;
using Color = PelnoRo.Color;

/// <summary>Image decoding, encoding and compositing for the library, on its engine-free <see cref="ImageData"/>.</summary>
public class UnityImageProcessor : ICoreImageProcessor
{
    /// <summary>Longest side of an image saved through <see cref="EncodeToJPGCapped"/>.</summary>
    public const int CappedMaxDimension = 1024;
    public const int CappedJpgQuality = 85;

    /// <summary>
    /// Running before scene load means code in the first scene already finds the processor set.
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Install() => CoreServices.ImageProcessor = new UnityImageProcessor();

    public ImageData LoadFromBytes(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) return null;
        var image = new ImageData(2, 2);
        // Returns null when LoadImage reports that the bytes could not be decoded.
        return image.LoadImage(bytes) ? image : null;
    }

    public ImageData LoadFromPath(string path)
    {
        // A missing file returns null instead of throwing; a loaded image is named after its file,
        // so /x/hero.png gives "hero".
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        var image = LoadFromBytes(File.ReadAllBytes(path));
        if (image != null) image.name = Path.GetFileNameWithoutExtension(path);
        return image;
    }

    public byte[] EncodeToJPG(ImageData image, int quality) => image?.EncodeToJPG(quality);

    /// <summary>
    /// Only images with a side over 1024 are scaled down before encoding; smaller ones are encoded
    /// at full size.
    /// </summary>
    public byte[] EncodeToJPGCapped(ImageData image) => image == null ? null : ScaleToMaxDim(image, CappedMaxDimension).EncodeToJPG(CappedJpgQuality);

    /// <summary>
    /// For each of <paramref name="columns"/> equal-width bands, the share of its pixels that differ from the
    /// background (the top-left pixel's colour).
    /// </summary>
    public float[] GetColumnContentRatios(ImageData image, int columns)
    {
        // Each band needs at least one pixel column. With width 10 and 3 columns, each band is 3
        // wide and the last column is never counted.
        if (image == null || columns <= 0 || image.width < columns || image.height == 0) return null;
        // Row 0 is the bottom row, so (0, height - 1) is the top-left pixel.
        var background = image.GetPixel(0, image.height - 1);
        var ratios = new float[columns];
        int bandWidth = image.width / columns;
        for (int c = 0; c < columns; c++)
        {
            int content = 0;
            for (int x = c * bandWidth; x < (c + 1) * bandWidth; x++)
                for (int y = 0; y < image.height; y++)
                    if (Differs(image.GetPixel(x, y), background)) content++;
            // The ratio is differing pixels over the band's area: 30 differing pixels in a 3×20
            // band give 0.5.
            ratios[c] = (float)content / (bandWidth * image.height);
        }
        return ratios;
    }

    public ImageData CreateSideBySide(ImageData left, ImageData right)
    {
        // When one side is missing, the other is returned as it is, not copied.
        if (left == null) return right;
        if (right == null) return left;
        // The shorter image sits against the top edge. With heights 100 and 60, the shorter one
        // fills rows 40 to 99, and rows 0 to 39 under it keep the new image's initial pixels.
        int height = Math.Max(left.height, right.height);
        var result = new ImageData(left.width + right.width, height);
        Blit(left, result, 0, height - left.height);
        Blit(right, result, left.width, height - right.height);
        return result;
    }

    public ImageData ScaleToMaxDim(ImageData image, int maxDimension)
    {
        // Images already within the limit are returned unchanged, not copied.
        if (image == null || maxDimension <= 0 || Math.Max(image.width, image.height) <= maxDimension) return image;
        // A 2048×1024 image capped at 1024 gives a scale of 0.5 and a 1024×512 result.
        float scale = (float)maxDimension / Math.Max(image.width, image.height);
        int w = Math.Max(1, (int)Math.Round(image.width * scale)), h = Math.Max(1, (int)Math.Round(image.height * scale));
        var result = new ImageData(w, h) { name = image.name };
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                result.SetPixel(x, y, Average(image, x / scale, y / scale, (x + 1) / scale, (y + 1) / scale));
        return result;
    }

    /// <summary>Burns the title with the engine's text renderer (<see cref="ImageProcessingUtils.BurnTitleText"/>).</summary>
    public ImageData BurnTitleText(ImageData image, string title, string fontResourcePath, string primaryColor, string outlineColor, float outlineThickness, float characterSpacing)
    {
        if (image == null || string.IsNullOrEmpty(title)) return image;
        // The image takes a round trip through PNG, because the engine text renderer needs a
        // Texture2D; its result comes back through PNG the same way.
        var texture = new UnityEngine.Texture2D(2, 2);
        UnityEngine.ImageConversion.LoadImage(texture, image.EncodeToPNG());
        var burned = ImageProcessingUtils.BurnTitleText(texture, title, fontResourcePath, primaryColor, outlineColor, outlineThickness, characterSpacing);
        var result = new ImageData(2, 2) { name = image.name };
        result.LoadImage(UnityEngine.ImageConversion.EncodeToPNG(burned));
        // The burned texture is released once its pixels have been copied out.
        UnityEngine.Object.Destroy(burned);
        return result;
    }

    static Color Average(ImageData src, float x0, float y0, float x1, float y1)
    {
        // Box bounds are clamped to the image and are always at least one pixel wide, so
        // fractional spans still sample a pixel.
        int ix0 = (int)x0, iy0 = (int)y0, ix1 = Math.Min(src.width, Math.Max(ix0 + 1, (int)Math.Ceiling(x1))), iy1 = Math.Min(src.height, Math.Max(iy0 + 1, (int)Math.Ceiling(y1)));
        float r = 0, g = 0, b = 0, a = 0;
        int n = 0;
        for (int y = iy0; y < iy1; y++)
            for (int x = ix0; x < ix1; x++)
            {
                var p = src.GetPixel(x, y);
                r += p.r; g += p.g; b += p.b; a += p.a; n++;
            }
        // n is zero only when the box lies outside the image, which gives transparent black.
        return n == 0 ? new Color(0, 0, 0, 0) : new Color(r / n, g / n, b / n, a / n);
    }

    static void Blit(ImageData src, ImageData dst, int ox, int oy)
    {
        for (int y = 0; y < src.height; y++)
            for (int x = 0; x < src.width; x++)
                dst.SetPixel(ox + x, oy + y, src.GetPixel(x, y));
    }

    /// <summary>
    /// Two colours differ when their summed channel gaps exceed 0.1, so a change of 0.05 in red
    /// plus 0.06 in green counts as content.
    /// </summary>
    static bool Differs(Color a, Color b) =>
        Math.Abs(a.r - b.r) + Math.Abs(a.g - b.g) + Math.Abs(a.b - b.b) + Math.Abs(a.a - b.a) > 0.1f;
}
