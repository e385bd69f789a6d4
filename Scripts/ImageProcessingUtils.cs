using System;
using System.Collections.Generic;
using System.IO;
using Cysharp.Threading.Tasks;
using ExifLib;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.UI;
using Utils;
using FileUtils = PelnoRo.FileUtils;

public static class ImageProcessingUtils
{
    private static Dictionary<string, Texture2D> fileCache = new Dictionary<string, Texture2D>();
    private const string FOLDER = "GenerationSource";

    public static void ClearAllCaches()
    {
        DestroyTextureValues(fileCache);
        DestroyTextureValues(featherCache);
        DestroyTextureValues(radialGlowCache);
        if (glBandMaterial != null)
        {
            UnityEngine.Object.Destroy(glBandMaterial);
            glBandMaterial = null;
        }
    }

    private static void DestroyTextureValues<TKey>(Dictionary<TKey, Texture2D> cache)
    {
        foreach (Texture2D texture in cache.Values)
        {
            if (texture != null)
            {
                UnityEngine.Object.Destroy(texture);
            }
        }
        cache.Clear();
    }

    public static Texture2D LoadFromImageFile(string file, string extension = "jpg", bool lowDetail = false)
    {
        Debug.Log($"loading from {file}");
        
        Texture2D texture;
        // The cache is keyed by file name alone, so the extension and lowDetail arguments of a
        // cache hit are ignored.
        if (fileCache.TryGetValue(file, out texture))
        {
            return texture;
        }

        string fn = Path.Combine(FOLDER, file + "." + extension);
        byte[] imageData = File.ReadAllBytes(fn);
        texture = new Texture2D(1, 1);
        texture.LoadImage(imageData);
        // The cache stores the full-size texture before any downscale, and a lowDetail load scales
        // a copy, so later full-detail loads of the same file still get the full version.
        fileCache[file] = texture;
        if (lowDetail)
        {
            texture = ScaleToMaxDim(DuplicateTexture(texture), 512);
        }

        return texture;
    }

    public static async UniTask SaveToImageFile(string file, Texture2D texture, Func<string, string, Action, Action, UniTask<bool>> waitToAccept)
    {
        string fullpath = Path.Combine(FOLDER, file + ".jpg");
        // An existing file is only overwritten when the waitToAccept callback resolves to true; a
        // false answer leaves the file untouched and returns without writing.
        bool skipSave = File.Exists(fullpath);
        if (skipSave)
        {
            skipSave = !await waitToAccept($"overwrite {fullpath}?", null, null, null);
        }

        if (skipSave)
        {
            Debug.Log($"Skipping save - {fullpath} exists");
            return;
        }

        string directory = Path.GetDirectoryName(fullpath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await File.WriteAllBytesAsync(fullpath, texture.EncodeToJPG());
        Debug.Log($"Saved to {fullpath}");
    }

    public static Texture2D ScaleToMaxDim(Texture2D texture, int maxDimension)
    {
        if (texture == null)
        {
            Debug.LogError("Texture is null");
            return null;
        }

        // Check if texture is readable before attempting to scale
        if (!texture.isReadable)
        {
            Debug.LogWarning($"[ImageProcessingUtils] ScaleToMaxDim: Texture '{texture.name}' is not readable, returning as-is");
            return texture;
        }

        // The smaller of the two ratios keeps the aspect ratio and fits both sides within the
        // limit. Example: 2048x1024 with a limit of 512 gives min(0.25, 0.5) = 0.25, so the result
        // is 512x256.
        float scale = math.min((float)maxDimension / texture.width, (float)maxDimension / texture.height);

        // Don't upscale
        if (scale >= 1.0f)
        {
            return texture;
        }

        // Apply the scaling
        Scale(
            texture,
            (int)(texture.width * scale),
            (int)(texture.height * scale),
            FilterMode.Bilinear
        );

        return texture;
    }

    public static void SetTextureWithAspectRatio(RawImage rawImage, Texture2D texture)
    {
        rawImage.texture = texture;
        rawImage.uvRect = new Rect(0, 0, 1, 1);
        
        // Calculate aspect ratios
        float textureAspect = (float)texture.width / texture.height;
        RectTransform rt = rawImage.rectTransform;
        // The target size is taken from the rect itself, so the adjustment fits the texture's
        // aspect ratio inside it.
        Vector2 rectSize = rt.rect.size;
        float rectAspect = rectSize.x / rectSize.y;
        
        if (textureAspect > rectAspect)
        {
            // Texture is wider - fit to width
            float newHeight = rectSize.x / textureAspect;
            float adjustment = rectSize.y - newHeight;
            rt.offsetMin = new Vector2(rt.offsetMin.x, rt.offsetMin.y + adjustment * 0.5f);
            rt.offsetMax = new Vector2(rt.offsetMax.x, rt.offsetMax.y - adjustment * 0.5f);
        }
        else
        {
            // Texture is taller - fit to height
            float newWidth = rectSize.y * textureAspect;
            float adjustment = rectSize.x - newWidth;
            rt.offsetMin = new Vector2(rt.offsetMin.x + adjustment * 0.5f, rt.offsetMin.y);
            rt.offsetMax = new Vector2(rt.offsetMax.x - adjustment * 0.5f, rt.offsetMax.y);
        }
    }
    public static void Scale(Texture2D tex, int width, int height, FilterMode mode = FilterMode.Trilinear)
    {
        RenderTexture savedRT = RenderTexture.active;

        // Configure both the source texture and eventual texture settings.
        tex.filterMode = mode;
        // The source must be uploaded to the GPU before it is drawn, because DrawTexture samples
        // the GPU copy, not pending CPU pixels.
        tex.Apply(true);

        // Make a temporary RenderTexture and draw into it.
        RenderTexture rt = RenderTexture.GetTemporary(
            width, height, 0,
            RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.sRGB);
        RenderTexture.active = rt;

        // Note I'm using Pixel Matrix instead of the quad method.
        GL.LoadPixelMatrix(0, 1, 1, 0);
        GL.Clear(true, true, new Color(0f, 0f, 0f, 0f));
        Graphics.DrawTexture(new Rect(0, 0, 1, 1), tex);

        // Reinitialize, read pixels, apply new graphics.
        tex.Reinitialize(width, height, TextureFormat.ARGB32, false);
        // ReadPixels copies from RenderTexture.active, so this has to run before the previous
        // target is restored.
        tex.ReadPixels(new Rect(0, 0, width, height), 0, 0, true);
        tex.Apply(true);

        // Restore state.
        RenderTexture.active = savedRT;
        // The previous active target is restored before release so other rendering does not keep
        // pointing at a freed temporary texture.
        RenderTexture.ReleaseTemporary(rt); // Cleanup temporary texture.

    }
    private static void _gpu_scale(Texture2D src, int width, int height, FilterMode fmode)
    {
        //We need the source texture in VRAM because we render with it
        src.filterMode = fmode;
        src.Apply(true);

        //Using RTT for best quality and performance. Thanks, Unity 5
        RenderTexture rtt = new RenderTexture(width, height, 32);
        RenderTexture previous = RenderTexture.active;

        //Set the RTT in order to render to it
        Graphics.SetRenderTarget(rtt);

        //Setup 2D matrix in range 0..1, so nobody needs to care about sized
        GL.LoadPixelMatrix(0, 1, 1, 0);

        //Then clear & draw the texture to fill the entire RTT.
        GL.Clear(true, true, new Color(0, 0, 0, 0));
        Graphics.DrawTexture(new Rect(0, 0, 1, 1), src);

        //Restore previously active render target
        Graphics.SetRenderTarget(previous);
        RenderTexture.active = previous;

        if (rtt != null)
        {
            rtt.Release();

            UnityEngine.Object.DestroyImmediate(rtt);
        }
    }

    public static void SaveToFile(this Texture2D texture, string filename, int quality = 95)
    {
        FileUtils.WriteAllBytesWithDirectory(filename, texture.EncodeToJPG(quality));
    }

    public static Texture2D LoadTextureFromPath(this string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            return null;

        // Convert file:// URI to local path if needed
        if (filePath.StartsWith("file://"))
        {
            var uri = new System.Uri(filePath);
            filePath = uri.LocalPath;
        }

        if (!File.Exists(filePath))
            return null;

        byte[] bytes = FileUtils.ReadAllBytesRetry(filePath);
        // As with the file loader, LoadImage replaces the 2x2 placeholder size with the decoded
        // image size.
        Texture2D texture = new Texture2D(2, 2);
        texture.LoadImage(bytes);

        // Read and apply EXIF orientation for JPEG files
        string extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (extension == ".jpg" || extension == ".jpeg")
        {
            // EXIF failures are logged and the unrotated texture is still returned, so a malformed
            // header never fails the load.
            try
            {
                ExifOrientation orientation = ExifReader.ReadOrientationOnly(bytes);
                if (orientation != ExifOrientation.TopLeft)
                {
                    texture = ApplyExifOrientation(texture, orientation);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ImageProcessingUtils] Failed to read EXIF data: {ex.Message}");
            }
        }

        return texture;
    }

    /// <summary>
    /// Applies EXIF orientation transform to a texture.
    /// EXIF orientations indicate how the camera was rotated when the photo was taken.
    /// </summary>
    public static Texture2D ApplyExifOrientation(Texture2D texture, ExifOrientation orientation)
    {
        switch (orientation)
        {
            // Only the three pure rotations are handled; mirrored orientations fall through to the
            // default and come back unchanged.
            case ExifOrientation.RightTop:      // Rotate 90 CW
                return RotateTexture(texture, 1);
            case ExifOrientation.BottomRight:   // Rotate 180
                return RotateTexture(texture, 2);
            case ExifOrientation.LeftBottom:    // Rotate 270 CW (90 CCW)
                return RotateTexture(texture, 3);
            default:
                return texture;
        }
    }

    /// <summary>
    /// Destroys the original and returns a new RGBA32 texture whenever it rotates, so callers must
    /// keep only the returned reference. The original must be CPU-readable for GetPixels32.
    /// </summary>
    private static Texture2D RotateTexture(Texture2D original, int rotations)
    {
        // A count of zero or a multiple of four returns the input itself, so in that case nothing
        // is destroyed.
        rotations = rotations % 4;
        if (rotations == 0) return original;

        int width = original.width;
        int height = original.height;
        Color32[] pixels = original.GetPixels32();
        bool swapDimensions = (rotations == 1 || rotations == 3);
        int newWidth = swapDimensions ? height : width;
        int newHeight = swapDimensions ? width : height;

        Color32[] newPixels = new Color32[pixels.Length];

        if (rotations == 2)
        {
            // A 180-degree turn is the same as reversing the row-major pixel array, so no
            // coordinate math is needed and the dimensions stay the same.
            for (int i = 0, ii = pixels.Length; i < ii; i++)
            {
                newPixels[i] = pixels[ii - 1 - i];
            }
        }
        else
        {
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int srcIndex = y * width + x;
                    int newX, newY;

                    if (rotations == 1) // 90 CW
                    {
                        // For a 90-degree turn the source row becomes the destination column.
                        // Example: in a 4x2 image, the pixel at (x=3, y=0) moves to (0, 0) and (0,
                        // 0) moves to (0, 3) in the 2x4 result.
                        newX = y;
                        newY = (width - 1 - x);
                    }
                    else // 270 CW (90 CCW)
                    {
                        newX = (newWidth - 1 - y);
                        newY = x;
                    }

                    // The index uses newWidth because the destination rows have the rotated width,
                    // not the source width.
                    int dstIndex = newY * newWidth + newX;
                    newPixels[dstIndex] = pixels[srcIndex];
                }
            }
        }

        Texture2D rotated = new Texture2D(newWidth, newHeight, TextureFormat.RGBA32, false);
        rotated.SetPixels32(newPixels);
        rotated.Apply();

        UnityEngine.Object.Destroy(original);
        return rotated;
    }

    /// <summary>
    /// Encodes a texture as a base64 data URI (e.g., "data:image/jpeg;base64,...").
    /// Returns null if texture is null.
    /// </summary>
    /// <param name="texture">The texture to encode.</param>
    /// <param name="jpegQuality">JPEG quality (1-100). Default 85 is good balance of quality/size.</param>
    /// <param name="forcePng">If true, use PNG encoding (lossless, larger). If false, use JPEG.</param>
    public static string ToDataUri(Texture2D texture, int jpegQuality = 85, bool forcePng = false)
    {
        if (texture == null)
            return null;

        // Encoding needs CPU-readable, uncompressed pixels, so non-readable or compressed sources
        // are first copied through a render texture.
        Texture2D encodable = GetEncodableCopy(texture, out bool isTempCopy);

        byte[] imageBytes;
        string mediaType;

        if (forcePng)
        {
            imageBytes = encodable.EncodeToPNG();
            mediaType = "image/png";
        }
        else
        {
            imageBytes = encodable.EncodeToJPG(Mathf.Clamp(jpegQuality, 1, 100));
            mediaType = "image/jpeg";
        }

        // The temporary copy is destroyed right after encoding; the caller's texture is never
        // destroyed here.
        if (isTempCopy)
        {
            UnityEngine.Object.Destroy(encodable);
        }

        string base64 = Convert.ToBase64String(imageBytes);
        return $"data:{mediaType};base64,{base64}";
    }

    /// <summary>
    /// Returns a CPU-readable Texture2D from the source. If the source is already readable
    /// and uncompressed, returns it directly (isTempCopy=false). Otherwise, blits via RenderTexture
    /// to create a readable copy (isTempCopy=true), which the caller must destroy.
    /// </summary>
    private static Texture2D GetEncodableCopy(Texture2D source, out bool isTempCopy)
    {
        // Readable but compressed formats cannot be encoded directly, so they take the blit path
        // as well.
        if (source.isReadable && !GraphicsFormatUtility.IsCompressedFormat(source.graphicsFormat))
        {
            isTempCopy = false;
            return source;
        }

        RenderTexture rt = RenderTexture.GetTemporary(
            source.width, source.height, 0,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        // Blit decompresses and reads the texture on the GPU, which works even when the texture
        // has no CPU copy.
        Graphics.Blit(source, rt);

        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;

        Texture2D copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
        copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
        copy.Apply();
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);

        isTempCopy = true;
        return copy;
    }

    /// <summary>
    /// Reads a file from disk and encodes it as a base64 data URI.
    /// </summary>
    public static string ToDataUri(string filePath, string mediaType)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            return null;

        // The bytes are written out unchanged, so mediaType has to match the file contents; it is
        // not checked.
        byte[] bytes = File.ReadAllBytes(filePath);
        string base64 = Convert.ToBase64String(bytes);
        return $"data:{mediaType};base64,{base64}";
    }

    // Feather mask cache keyed by resolution parameters
    private static Dictionary<(int width, int height, float sideFeather, float topFeather), Texture2D> featherCache
        = new Dictionary<(int, int, float, float), Texture2D>();

    /// <summary>
    /// Returns a cached or newly generated grayscale feather mask texture.
    /// The mask has horizontal gradients on left/right edges and a vertical gradient on the top edge,
    /// fading alpha smoothly to 0.
    /// </summary>
    /// <param name="width">Mask texture width in pixels.</param>
    /// <param name="height">Mask texture height in pixels.</param>
    /// <param name="sideFeatherFraction">Fraction of width used for the horizontal edge feather (0-1).</param>
    /// <param name="topFeatherFraction">Fraction of height used for the vertical top edge feather (0-1).</param>
    /// <returns>A grayscale RGBA32 texture with soft alpha edges.</returns>
    public static Texture2D GetFeatherTexture(int width = 128, int height = 64,
        float sideFeatherFraction = 0.15f, float topFeatherFraction = 0.15f)
    {
        // Float fractions are part of the key, so values that differ only slightly produce
        // separate cached masks.
        var key = (width, height, sideFeatherFraction, topFeatherFraction);
        if (featherCache.TryGetValue(key, out Texture2D cached))
            return cached;

        Texture2D mask = new Texture2D(width, height, TextureFormat.RGBA32, false);

        float sideFadePixels = width * sideFeatherFraction;
        float topFadePixels = height * topFeatherFraction;

        Color[] pixels = new Color[width * height];

        for (int x = 0; x < width; x++)
        {
            // Horizontal alpha factor: 0 at left/right edges, 1 in center
            float xAlpha = 1.0f;
            // At x = 0 the factor is 0, and it reaches 1 at the end of the fade zone. Example:
            // width 128 and fraction 0.15 give a 19.2 px fade, so x = 10 gets an alpha of about
            // 0.52.
            if (x < sideFadePixels)
                xAlpha = x / sideFadePixels;
            else if (x > width - 1 - sideFadePixels)
                xAlpha = (width - 1 - x) / sideFadePixels;

            for (int y = 0; y < height; y++)
            {
                // Vertical alpha factor: 0 at top edge, 1 below the fade zone
                float yAlpha = 1.0f;
                // Y=0 is at the bottom in texture coordinates; top edge is Y=height-1
                int distanceFromTop = height - 1 - y;
                // The topFadePixels > 0 check avoids dividing by zero when the top fraction is 0;
                // a side fraction of 0 needs no check because neither side branch can run.
                if (topFadePixels > 0f && distanceFromTop < topFadePixels)
                    yAlpha = distanceFromTop / topFadePixels;

                float alpha = xAlpha * yAlpha;
                pixels[y * width + x] = new Color(1f, 1f, 1f, alpha);
            }
        }

        mask.SetPixels(pixels);
        mask.Apply();
        mask.wrapMode = TextureWrapMode.Clamp;

        // Cached masks are shared by every caller and should only be freed through ClearAllCaches.
        featherCache[key] = mask;
        return mask;
    }

    /// <summary>
    /// Creates a brightened copy of the source texture using Graphics.Blit with UIBrighten shader.
    /// The original texture is NOT modified. The returned texture must be destroyed by the caller.
    /// </summary>
    /// <param name="source">Source texture to brighten (must be Texture2D for proper format handling).</param>
    /// <param name="brightness">Brightness multiplier (1.0 = no change, higher = brighter).</param>
    /// <returns>A new texture with brightness applied.</returns>
    public static Texture2D CreateBrightenedTexture(Texture2D source, float brightness = 1.5f)
    {
        // Create a material with the brighten shader
        Material brightenMaterial = new Material(ShaderCache.Find("Hidden/UIBrighten"));
        brightenMaterial.SetFloat("_Brightness", brightness);

        // Create a temporary RenderTexture for the blit operation
        RenderTexture tempRT = RenderTexture.GetTemporary(
            source.width, source.height, 0,
            RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.sRGB
        );

        // Store the current active RenderTexture to restore later
        RenderTexture previousRT = RenderTexture.active;

        // Apply the brightness shader to the source texture
        Graphics.Blit(source, tempRT, brightenMaterial);

        // Read the result into a new texture
        RenderTexture.active = tempRT;
        // The result is a new, readable, mip-free copy, so the source's compression and
        // readability do not matter.
        Texture2D result = new Texture2D(source.width, source.height, TextureFormat.ARGB32, false);
        result.filterMode = source.filterMode;
        result.wrapMode = source.wrapMode;
        result.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
        result.Apply();

        // Restore the previous RenderTexture and release the temporary one
        RenderTexture.active = previousRT;
        RenderTexture.ReleaseTemporary(tempRT);

        // Cleanup the material (the texture result is kept)
        UnityEngine.Object.Destroy(brightenMaterial);

        return result;
    }

    /// <summary>
    /// Creates a non-destructive copy of a texture. 
    /// Works correctly even if the source was imported as sRGB.
    /// </summary>
    public static Texture2D DuplicateTexture(Texture source)
    {
        Texture2D original = source as Texture2D;

        // Fallback for non-Texture2D sources
        if (original == null)
        {
            Debug.LogWarning("DuplicateTexture: source is not a Texture2D; attempting blit anyway.");
        }

        int width = source.width;
        int height = source.height;

        // Create a temporary RenderTexture to force a clean blit
        RenderTexture rt = RenderTexture.GetTemporary(
            width, height, 0,
            RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.sRGB
        );

        // Blit original into the temporary texture
        Graphics.Blit(source, rt);

        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = rt;

        // Create a new Texture2D
        int mipCount = (original != null && original.mipmapCount > 1) ? original.mipmapCount : 1;
        Texture2D copy = new Texture2D(
            width,
            height,
            TextureFormat.ARGB32,
            mipCount > 1,
            false
        )
        {
            name = (original != null ? original.name : "Albedo") + "_Copy",
            wrapMode = source.wrapMode,
            filterMode = source.filterMode,
            anisoLevel = source.anisoLevel
        };

        // Read the pixels from RenderTexture
        copy.ReadPixels(new Rect(0, 0, width, height), 0, 0);
        // The second false keeps the copy CPU-readable so it can be edited or encoded later.
        copy.Apply(mipCount > 1, false);

        // Restore state
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(rt);

        return copy;
    }

    /// <summary>
    /// Crops a region from a texture and returns it as a new texture.
    /// </summary>
    /// <param name="source">Source texture to crop from</param>
    /// <param name="normalizedRegion">Region to crop (normalized 0-1 coordinates, bottom-left origin)</param>
    /// <returns>Newly created cropped texture</returns>
    public static Texture2D CropToNormalizedRegion(Texture2D source, Rect normalizedRegion)
    {
        if (source == null) return null;
        
        // Convert normalized coords to pixels
        int pixelX = Mathf.RoundToInt(normalizedRegion.x * source.width);
        int pixelY = Mathf.RoundToInt(normalizedRegion.y * source.height);
        // Width and height are at least one pixel, so a zero-size region still gives a 1x1 crop
        // instead of null.
        int pixelWidth = Mathf.Max(1, Mathf.RoundToInt(normalizedRegion.width * source.width));
        int pixelHeight = Mathf.Max(1, Mathf.RoundToInt(normalizedRegion.height * source.height));
        
        // Clamp to texture bounds
        pixelX = Mathf.Clamp(pixelX, 0, source.width - 1);
        pixelY = Mathf.Clamp(pixelY, 0, source.height - 1);
        pixelWidth = Mathf.Min(pixelWidth, source.width - pixelX);
        pixelHeight = Mathf.Min(pixelHeight, source.height - pixelY);
        
        return CropToPixelRegion(source, pixelX, pixelY, pixelWidth, pixelHeight);
    }
    
    /// <summary>
    /// Crops a pixel region from a texture and returns it as a new texture.
    /// Uses a render texture intermediate to ensure correct results for textures
    /// stored on GPU that might not be CPU-readable.
    /// </summary>
    public static Texture2D CropToPixelRegion(Texture2D source, int x, int y, int width, int height)
    {
        if (source == null || width <= 0 || height <= 0) return null;
        
        // IMPORTANT: Use render texture approach to handle textures that might
        // be stored on GPU and not directly readable via GetPixels()
        RenderTexture sourceRT = RenderTexture.GetTemporary(
            source.width, source.height, 0,
            RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.sRGB
        );
        
        // Store current render texture and blit source to RT
        RenderTexture previousRT = RenderTexture.active;
        Graphics.Blit(source, sourceRT);
        RenderTexture.active = sourceRT;
        
        // Create the cropped texture
        Texture2D cropped = new Texture2D(width, height, TextureFormat.ARGB32, false);
        cropped.name = source.name + "_Cropped";
        cropped.filterMode = source.filterMode;
        
        // Read pixels from the render texture region
        cropped.ReadPixels(new Rect(x, y, width, height), 0, 0);
        cropped.Apply();
        
        // Restore and release
        RenderTexture.active = previousRT;
        RenderTexture.ReleaseTemporary(sourceRT);
        
        return cropped;
    }
    
    /// <summary>
    /// Crops a region from a texture and returns it as a CIRCULAR texture with alpha.
    /// </summary>
    /// <param name="source">The source texture.</param>
    /// <param name="centerX">Center X in normalized coords (0-1).</param>
    /// <param name="centerY">Center Y in normalized coords (0-1, top-left origin, as CircleCropUI passes it).</param>
    /// <param name="radius">Radius in normalized coords (0-1, relative to the smaller texture dimension).</param>
    /// <param name="outputSize">Output size in pixels (square texture).</param>
    public static Texture2D CropToCircle(Texture2D source, float centerX, float centerY, float radius, int outputSize = 256)
    {
        if (source == null) return null;
        
        // Calculate the square bounding box for the circle
        int texSize = Mathf.Min(source.width, source.height);
        int diameter = Mathf.RoundToInt(radius * 2f * texSize);
        
        float pixelCenterX = centerX * source.width;
        // Flipping Y means a centerY of 1 maps to pixel row 0 in the crop's coordinates.
        float pixelCenterY = (1f - centerY) * source.height;  // Flip Y
        
        // Calculate crop bounds
        int cropX = Mathf.RoundToInt(pixelCenterX - diameter / 2f);
        int cropY = Mathf.RoundToInt(pixelCenterY - diameter / 2f);
        
        // Clamp to texture bounds
        cropX = Mathf.Clamp(cropX, 0, source.width - diameter);
        cropY = Mathf.Clamp(cropY, 0, source.height - diameter);
        diameter = Mathf.Min(diameter, Mathf.Min(source.width - cropX, source.height - cropY));
        
        // First crop the square region
        Texture2D cropped = CropToPixelRegion(source, cropX, cropY, diameter, diameter);
        // Null can happen here when the rounded diameter is zero, for example with a radius of 0.
        if (cropped == null) return null;
        
        // Scale to output size if needed
        Scale(cropped, outputSize, outputSize, FilterMode.Bilinear);

        // Apply circular mask with anti-aliasing
        Color32[] pixels = cropped.GetPixels32();
        float cx = outputSize / 2f;
        float cy = outputSize / 2f;
        
        for (int py = 0; py < outputSize; py++)
        {
            for (int px = 0; px < outputSize; px++)
            {
                // Distance from center
                float dx = px - cx + 0.5f;
                // The +0.5 samples pixel centers. cy is the radius in output pixels, and alpha
                // falls off over the last 1.5 px, with a dist 0.5 px inside the edge still fully
                // opaque.
                float dy = py - cy + 0.5f;
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                
                int idx = py * outputSize + px;
                
                if (dist > cy)  // Outside circle
                {
                    pixels[idx] = new Color32(0, 0, 0, 0);  // Transparent, Black
                }
                else if (dist > cy - 1.5f)  // Anti-alias edge (1.5px feather)
                {
                    // Soft edge for smooth circle
                    float alpha = Mathf.Clamp01(cy - dist + 0.5f);
                    // This multiplies the existing alpha, so transparency already present in the
                    // source is kept.
                    pixels[idx].a = (byte)(pixels[idx].a * alpha);
                }
            }
        }

        cropped.SetPixels32(pixels);
        cropped.Apply();
        cropped.name = source.name + "_Circle";
        
        return cropped;
    }
    
    /// <summary>
    /// Burns title text directly into a texture using outlined text over a dark backdrop band.
    /// Draws a single line at the top of the source texture, shrinking the font if needed.
    /// Returns the modified texture (may be a new instance).
    /// </summary>
    public static Texture2D BurnTitleText(Texture2D source, string title, string fontResourcePath,
        string primaryColorHex = "#FFFFFF", string outlineColorHex = "#000000",
        float outlineThickness = 0.3f, float charSpacing = 0f, float marginX = 0.08f, float marginTop = 0.06f)
    {
        // An empty title returns the source untouched and not destroyed; every other path destroys
        // the source and returns a new texture.
        if (source == null || string.IsNullOrEmpty(title)) return source;

        int width = source.width;
        int height = source.height;

        // Load font from Resources (let engine manage the dynamic atlas texture)
        // Fall back to built-in LegacyRuntime if not found.
        Font font = fontResourcePath != null ? Resources.Load<Font>(fontResourcePath) : null;
        if (font == null)
            font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        // Scale font to fit titles without crowding body text. Walk DOWN from a readable default if needed.
        int initialSize = Mathf.Clamp(Mathf.Min(width, height) / 10, 28, 200);
        int fontSize = initialSize;
        float maxLineWidth = width * (1f - 2f * marginX);

        FontStyle fontStyle = FontStyle.Bold;
        font.RequestCharactersInTexture(title, fontSize, fontStyle);
        // Check if first character renders, if not try regular style
        if (!font.GetCharacterInfo(title[0], out _, fontSize, fontStyle))
        {
            fontStyle = FontStyle.Normal;
            font.RequestCharactersInTexture(title, fontSize, fontStyle);
        }

        // The size shrinks by 2 pt until the line fits or reaches 16 pt, so very long titles can
        // still overflow the margins.
        while (fontSize > 16 && MeasureLineWidth(font, title, fontSize, charSpacing, fontStyle) > maxLineWidth)
        {
            fontSize -= 2;
            font.RequestCharactersInTexture(title, fontSize, fontStyle);
        }
        // This extra request makes sure the glyphs for the final size are in the atlas before
        // drawing, since earlier requests can rebuild it.
        font.RequestCharactersInTexture(title, fontSize, fontStyle);

        // Compute line height from font size
        float lineHeight = fontSize * 1.3f;

        // Blit source to RenderTexture for GL drawing
        RenderTexture rt = RenderTexture.GetTemporary(width, height, 0,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        RenderTexture prev = RenderTexture.active;
        Graphics.Blit(source, rt);

        RenderTexture.active = rt;
        GL.PushMatrix();
        // Y=0 at top (same convention as ImageProcessingUtils.Scale)
        GL.LoadPixelMatrix(0, width, height, 0);

        Color primaryColor;
        Color outlineColor;
        // If parsing fails, the out color is left at its default rather than the fallback hex, so
        // an invalid string draws transparent black.
        ColorUtility.TryParseHtmlString(primaryColorHex ?? "#FFFFFF", out primaryColor);
        ColorUtility.TryParseHtmlString(outlineColorHex ?? "#000000", out outlineColor);

        float textY = height * marginTop;
        float centerX = width * 0.5f;
        // The outline offset is capped at 12% of the font size. Example: 76 pt with a thickness of
        // 0.3 gives 11.4, which rounds to 11 px.
        int outlineOffset = Mathf.RoundToInt(Mathf.Clamp(outlineThickness * fontSize * 0.5f, 0f, fontSize * 0.12f));

        // Gradient backdrop strip for readability — 50% black at center, fading to transparent above/below.
        // Sized to fit one line of text plus padding.
        float backdropTopPad = fontSize * 0.8f;
        float backdropBottomPad = fontSize * 0.8f;
        float gradientTop = textY - backdropTopPad;
        float gradientBottom = textY + lineHeight + backdropBottomPad;
        // The band is drawn before the text so that the glyphs are blended over it.
        DrawGLGradientBand(width, gradientTop, gradientBottom, new Color(0f, 0f, 0f, 0.5f));

        // Draw outline layers (8 directions for uniform outline)
        if (outlineOffset > 0)
        {
            // The outline is made by drawing the text eight times, shifted around the center,
            // before the fill pass covers the middle.
            int[][] offsets = {
                new int[]{-1,-1}, new int[]{0,-1}, new int[]{1,-1},
                new int[]{-1, 0},                  new int[]{1, 0},
                new int[]{-1, 1}, new int[]{0, 1}, new int[]{1, 1}
            };
            foreach (int[] off in offsets)
            {
                DrawGLText(font, title, fontSize, charSpacing,
                    centerX + off[0] * outlineOffset, textY + off[1] * outlineOffset,
                    outlineColor, fontStyle);
            }
        }

        // Draw primary text
        DrawGLText(font, title, fontSize, charSpacing, centerX, textY, primaryColor, fontStyle);

        GL.PopMatrix();

        // Read pixels back
        Texture2D result = new Texture2D(width, height, TextureFormat.ARGB32, false);
        result.ReadPixels(new Rect(0, 0, width, height), 0, 0);
        result.Apply();

        // Restore GPU state
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);

        // result is always a new texture here, so the source is always destroyed; callers must
        // switch to the returned texture.
        if (result != source)
            UnityEngine.Object.Destroy(source);

        return result;
    }

    private static float MeasureLineWidth(Font font, string text, int fontSize, float charSpacing, FontStyle style)
    {
        float width = 0f;
        foreach (char c in text)
        {
            // Characters missing from the atlas add no width, which matches DrawGLText skipping
            // them.
            if (font.GetCharacterInfo(c, out CharacterInfo info, fontSize, style))
                width += info.advance + charSpacing;
        }
        return width;
    }

    private static void DrawGLText(Font font, string text, int fontSize, float charSpacing,
        float centerX, float y, Color color, FontStyle style)
    {
        float width = MeasureLineWidth(font, text, fontSize, charSpacing, style);
        float x = centerX - width * 0.5f;

        // SetPass must come before GL.Begin so the quads sample the font atlas texture.
        font.material.SetPass(0);
        GL.Begin(GL.QUADS);
        GL.Color(color);

        foreach (char c in text)
        {
            if (!font.GetCharacterInfo(c, out CharacterInfo info, fontSize, style))
                continue;

            float x0 = x + info.minX;
            float x1 = x + info.maxX;
            // Glyph metrics are Y-up from the baseline, while this space is Y-down, so a line of
            // fontSize is flipped to place the glyph top at y0.
            float y0 = y + fontSize - info.maxY;
            float y1 = y + fontSize - info.minY;

            GL.TexCoord2(info.uvBottomLeft.x, info.uvBottomLeft.y);
            GL.Vertex3(x0, y1, 0);
            GL.TexCoord2(info.uvTopLeft.x, info.uvTopLeft.y);
            GL.Vertex3(x0, y0, 0);
            GL.TexCoord2(info.uvTopRight.x, info.uvTopRight.y);
            GL.Vertex3(x1, y0, 0);
            GL.TexCoord2(info.uvBottomRight.x, info.uvBottomRight.y);
            GL.Vertex3(x1, y1, 0);

            x += info.advance + charSpacing;
        }

        GL.End();
    }

    private static void DrawGLGradientBand(float width, float top, float bottom, Color centerColor)
    {
        Color edgeColor = new Color(centerColor.r, centerColor.g, centerColor.b, 0f);

        // Crop top/bottom 30% so hard edges sit in the transparent zone, leaving a full-alpha core
        float cropFraction = 0.3f;
        float totalHeight = bottom - top;
        float cropAmount = totalHeight * cropFraction;
        float croppedTop = top + cropAmount;
        float croppedBottom = bottom - cropAmount;

        // The material is created once and reused; ClearAllCaches destroys it.
        if (glBandMaterial == null)
            glBandMaterial = new Material(Shader.Find("UI/Default"));
        glBandMaterial.SetPass(0);
        GL.Begin(GL.QUADS);

        // Top transparent strip
        GL.Color(edgeColor);
        GL.Vertex3(0, top, 0);
        GL.Vertex3(width, top, 0);
        GL.Color(centerColor);
        GL.Vertex3(width, croppedTop, 0);
        GL.Vertex3(0, croppedTop, 0);

        // Center solid region
        GL.Color(centerColor);
        GL.Vertex3(0, croppedTop, 0);
        GL.Vertex3(width, croppedTop, 0);
        GL.Vertex3(width, croppedBottom, 0);
        GL.Vertex3(0, croppedBottom, 0);

        // Bottom transparent strip
        GL.Color(centerColor);
        GL.Vertex3(0, croppedBottom, 0);
        GL.Vertex3(width, croppedBottom, 0);
        GL.Color(edgeColor);
        GL.Vertex3(width, bottom, 0);
        GL.Vertex3(0, bottom, 0);

        GL.End();
    }

    /// <summary>
    /// Encodes a readable texture as JPG, scaling a copy down first if either side exceeds maxDim.
    /// Returns null if the texture is null or not readable.
    /// </summary>
    public static byte[] EncodeToJPGCapped(Texture2D texture, int maxDim = 1024, int quality = 85)
    {
        if (texture == null || !texture.isReadable)
            return null;

        if (texture.width > maxDim || texture.height > maxDim)
        {
            Debug.Log($"[EncodeToJPGCapped] {texture.width}x{texture.height} -> scaled to {maxDim}px max");
            // The copy keeps the source format and mip setting, because CopyTexture needs them to
            // match. The texture passed in is never resized.
            Texture2D copy = new Texture2D(texture.width, texture.height, texture.format, texture.mipmapCount > 1);
            Graphics.CopyTexture(texture, copy);
            // ScaleToMaxDim resizes the copy in place, so its return value is not needed.
            ScaleToMaxDim(copy, maxDim);
            byte[] bytes = copy.EncodeToJPG(quality);
            UnityEngine.Object.Destroy(copy);
            return bytes;
        }

        Debug.Log($"[EncodeToJPGCapped] {texture.width}x{texture.height}, no scale needed");
        return texture.EncodeToJPG(quality);
    }

    /// <summary>
    /// Makes every pixel whose RGB channels are all at or below the threshold fully transparent.
    /// Converts the texture to RGBA32 first if it has no alpha-capable 32-bit format.
    /// </summary>
    public static void ColorKeyBlackToTransparent(Texture2D texture, int threshold)
    {
        // Formats without 8-bit alpha are converted to RGBA32 first so that the alpha writes below
        // are kept.
        if (texture.format != TextureFormat.RGBA32 && texture.format != TextureFormat.ARGB32)
        {
            Color32[] original = texture.GetPixels32();
            texture.Reinitialize(texture.width, texture.height, TextureFormat.RGBA32, false);
            texture.SetPixels32(original);
            texture.Apply();
        }

        Color32[] pixels = texture.GetPixels32();
        // The threshold is clamped to 0..255; 0 keys only pure black, and 255 makes every pixel
        // transparent.
        byte limit = (byte)Mathf.Clamp(threshold, 0, 255);
        for (int i = 0; i < pixels.Length; i++)
        {
            Color32 pixel = pixels[i];
            if (pixel.r <= limit && pixel.g <= limit && pixel.b <= limit)
            {
                // Only alpha is cleared; RGB stays as it was.
                pixels[i].a = 0;
            }
        }

        texture.SetPixels32(pixels);
        texture.Apply();
    }

    /// <summary>
    /// Returns the texture itself if it is null or already readable; otherwise a readable copy made via a RenderTexture.
    /// </summary>
    public static Texture2D MakeReadable(this Texture2D source)
    {
        if (source == null || source.isReadable)
            return source;

        RenderTexture rt = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
        RenderTexture previous = RenderTexture.active;
        Graphics.Blit(source, rt);
        RenderTexture.active = rt;

        Texture2D readable = new Texture2D(source.width, source.height, TextureFormat.ARGB32, false);
        readable.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
        readable.Apply();

        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(rt);
        return readable;
    }

    // ========================================
    // RADIAL GLOW TEXTURE GENERATION
    // ========================================

    private static Dictionary<(int width, int height), Texture2D> radialGlowCache
        = new Dictionary<(int, int), Texture2D>();

    private static Material glBandMaterial;

    /// <summary>
    /// Returns a cached or newly generated radial glow texture (warm amber, quadratic alpha falloff).
    /// </summary>
    public static Texture2D GetRadialGlowTexture(int width = 128, int height = 128)
    {
        var key = (width, height);
        if (radialGlowCache.TryGetValue(key, out Texture2D cached))
            return cached;

        Texture2D glow = new Texture2D(width, height, TextureFormat.RGBA32, false);
        Color[] pixels = new Color[width * height];

        // The center is placed between pixels, so even sizes are symmetric. Example: a width of
        // 128 puts the center at 63.5.
        float cx = (width - 1) * 0.5f;
        float cy = (height - 1) * 0.5f;

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // The distance is normalized per axis, so non-square sizes give an elliptical glow
                // that reaches 0 at the edge midpoints.
                float dx = (x - cx) / cx;
                float dy = (y - cy) / cy;
                float dist = Mathf.Sqrt(dx * dx + dy * dy);

                // Only alpha varies — color is a single warm amber (#FFF3CC)
                float alpha = Mathf.Clamp01(1f - dist);
                // Squaring the falloff makes it steeper. Example: at a normalized distance of 0.5
                // the alpha is 0.25.
                alpha *= alpha;
                pixels[y * width + x] = new Color(1f, 0.95f, 0.80f, alpha);
            }
        }

        glow.SetPixels(pixels);
        glow.Apply();
        glow.wrapMode = TextureWrapMode.Clamp;

        radialGlowCache[key] = glow;
        return glow;
    }
}
