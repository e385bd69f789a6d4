using System;
using System.IO;
using UnityEngine;
using SFB; // Native File Browser (AOT-friendly)
using ExifLib;

/// <summary>
/// Simplified picker that combines native file dialogs with in-memory image loading.
/// </summary>
public static class CrossPlatformImagePicker
{
    /// <summary>
    /// Always false; TakePhoto also falls back to the file picker.
    /// </summary>
    public static bool HasCamera => false;

    /// <param name="maxSize">Mobile only — ignored on desktop.</param>
    public static void PickImage(
        Action<string, Texture2D> onImagePicked,
        string title = "Select an image",
        int maxSize = 0)
    {
        PickImageDesktop(onImagePicked);
    }

    /// <param name="maxSize">Mobile only — ignored on desktop.</param>
    public static void TakePhoto(
        Action<string, Texture2D> onImagePicked,
        int maxSize = 0)
    {
        PickImageDesktop(onImagePicked); // Just open file picker on desktop
    }

    private static void PickImageDesktop(Action<string, Texture2D> onImagePicked)
    {
        // Show native file dialog with filters
        StandaloneFileBrowser.OpenFilePanelAsync(
            "Select an image you want to submit",
            "",
            new[] { new ExtensionFilter("Images", "png", "jpg", "jpeg") },
            false,
            paths =>
            {
                // 1. Handle Cancel
                if (paths == null || paths.Length == 0)
                {
                    onImagePicked?.Invoke(null, null);
                    return;
                }

                // 2. Get Path
                string path = paths[0];

                // 3. Load Texture
                Texture2D finalTexture = ImageProcessingUtils.LoadTextureFromPath(path);

                if (finalTexture == null)
                {
                    onImagePicked?.Invoke(null, null);
                    return;
                }

                // 4. Return Success
                onImagePicked?.Invoke(path, finalTexture);
            }
        );
    }

    private static Texture2D ApplyExifCorrectionIfNeeded(string path, Texture2D texture)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();

        // only for jpg/jpeg
        if (ext != ".jpg" && ext != ".jpeg")
            return texture;
        
        try
        {
            byte[] bytes = File.ReadAllBytes(path);
            ExifOrientation ori = ExifReader.ReadOrientationOnly(bytes);

            if (ori != ExifOrientation.Normal)
            {
                return ImageProcessingUtils.ApplyExifOrientation(texture, ori);
            }
        }
        catch
        {
            // ignore errors, return original texture
        }

        return texture;
    }
}
