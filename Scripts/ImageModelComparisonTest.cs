/*
 * Runs one image generation from the Inspector against a chosen Gemini image model, so the two
 * models can be compared with the same prompt and reference images. Generate starts DoGenerate
 * without awaiting it. DoGenerate builds a new client set to the selected model, sends the
 * reference images and prompt, and shows the first returned image in generatedPreview. That image
 * is then saved as a timestamped JPG under the debug images folder and opened in the system's
 * default viewer. The isGenerating flag refuses overlapping runs and is cleared in a finally
 * block, and a run only starts in Play mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;
using AILib;
using Cysharp.Threading.Tasks;
using PelnoRo;
using Utils;

public class ImageModelComparisonTest : MonoBehaviour
{
    /// <summary>
    /// The two Gemini image models that can be compared. The only variable between
    /// runs is the model; the Inspector-editable <see cref="prompt"/> is shared.
    /// </summary>
    public enum GeminiImageModel
    {
        /// <summary>
        /// The label only changes the Inspector dropdown; the member name itself goes into the
        /// provider override and the saved file name, e.g. Flash_3_1 gives
        /// {assetName}_Flash_3_1_{stamp}.jpg.
        /// </summary>
        [InspectorName("Gemini 2.5 Flash Image (NanoBanana)")]
        Flash_2_5 = 0,
        [InspectorName("Gemini 3.1 Flash Image (NanoBanana2)")]
        Flash_3_1 = 1,
    }

    [Header("Model")]
    [SerializeField] GeminiImageModel model = GeminiImageModel.Flash_3_1;

    [Header("Prompt")]
    [SerializeField]
    [TextArea(8, 20)]
    string prompt =
        "Create an isolated image of a character based on the attached picture. CRITICAL: Preserve exact facial identity from the reference image, keeping the same facial structure, proportions, and skin tone. Clothes can be adapted to the theme but keep similar colors. Face should be exactly the same as in the reference image.\n"
        + "Description: Rowan is a man with dark hair and a warm, inviting smile. His eyes hold a thoughtful and creative spark. He is dressed in comfortable, paint-splattered artist's clothes.\n"
        + "\n"
        + "Requirements:\n"
        + " - Reimagine them in a 'Contemporary Romance' style.\n"
        + " - Render in a 'Cozy, warm, artistic' visual style.\n"
        + " - CRITICAL: Draw exactly ONE character - never multiple characters, groups, or crowds.\n"
        + " - Generate a 1024x1024 square image so no part of the body is cut off.\n"
        + " - Create a full-body image with arms straight out to the sides and perpendicular to the ground, palms facing downward, feet flat on the ground, nothing in hands, and no droopy cloth like robes or capes.\n"
        + " - Make sure the character is facing forward toward the camera, not backward.\n"
        + " - Give them a neutral facial expression.\n"
        + " - IMPORTANT: If the character is human or humanoid, they should wear shoes, boots, or other outfit-appropriate footwear. Non-humanoid animals and creatures can have natural bare paws/feet/hooves.\n"
        + " - IMPORTANT: Legs should not touch each other - there must be a visible gap between them.\n"
        + " - Do not draw any accessories or surrounding objects, just the character alone.\n"
        + " - Give it a blank white background.";

    [Header("Reference Images")]
    [Tooltip("Drag Unity assets here, or use the 'Load from Disk' button to pick files from anywhere")]
    [SerializeField] List<Texture2D> referenceImages = new();

    [Header("Output")]
    [SerializeField] string assetName = "rowan";
    /// <summary>
    /// Passed as the outputData argument of GenerateImages.
    /// </summary>
    [SerializeField] OutputData outputData = OutputData.Square;

    /// <summary>
    /// DoGenerate writes these fields so each run's result, path and timing show in the Inspector.
    /// </summary>
    [Header("Result (read-only)")]
    [SerializeField] Texture2D generatedPreview;
    [SerializeField] string lastSavedPath;
    /// <summary>
    /// Covers only the awaited GenerateImages call, because the stopwatch stops before the texture
    /// is converted, encoded and saved.
    /// </summary>
    [SerializeField] float lastDurationSeconds;

    /// <summary>
    /// Not serialized; it only blocks a second DoGenerate while one is still awaiting.
    /// </summary>
    bool isGenerating;

    /// <summary>
    /// Loads an image file directly from disk so it can be added to
    /// <see cref="referenceImages"/> without first importing it into the Assets folder.
    /// </summary>
    public void LoadImageFromDisk(string path)
    {
        // A missing file logs an error and leaves referenceImages unchanged.
        if (!File.Exists(path))
        {
            Debug.LogError($"[ImageModelTest] File not found: {path}");
            return;
        }

        var bytes = File.ReadAllBytes(path);
        // The 2x2 size is a placeholder, because LoadImage resizes the texture to the decoded
        // image.
        var tex = new Texture2D(2, 2);
        tex.name = Path.GetFileNameWithoutExtension(path);
        // If decoding fails, the texture is dropped and nothing is added.
        if (!tex.LoadImage(bytes))
        {
            Debug.LogError($"[ImageModelTest] Failed to decode image: {path}");
            return;
        }

        // Nothing is deduplicated, so loading the same path twice adds two textures.
        referenceImages.Add(tex);
        Debug.Log($"[ImageModelTest] Loaded reference image: {path} ({tex.width}x{tex.height})");
    }

    /// <summary>
    /// Maps the enum to the model id sent to the API; any value outside the enum falls back to the
    /// 2.5 id.
    /// </summary>
    string ModelString => model switch
    {
        GeminiImageModel.Flash_2_5 => "gemini-2.5-flash-image",
        GeminiImageModel.Flash_3_1 => "gemini-3.1-flash-image-preview",
        _ => "gemini-2.5-flash-image",
    };

    string ProviderLabel => model switch
    {
        GeminiImageModel.Flash_2_5 => "Gemini:NanoBanana",
        GeminiImageModel.Flash_3_1 => "Gemini:NanoBanana2",
        _ => "Gemini:NanoBanana",
    };

    public void Generate()
    {
        // Forget is used because DoGenerate catches its own exceptions and resets its own flag.
        DoGenerate().Forget();
    }

    async UniTaskVoid DoGenerate()
    {
        // Both guards return before isGenerating is set, so a refused call never leaves the flag
        // stuck at true.
        if (isGenerating)
        {
            Debug.LogWarning("[ImageModelTest] Generation already in progress.");
            return;
        }

        if (!Application.isPlaying)
        {
            Debug.LogWarning("[ImageModelTest] Must be in Play mode.");
            return;
        }

        isGenerating = true;
        // Cleared first so a failed run does not leave the previous image and path showing.
        generatedPreview = null;
        lastSavedPath = null;

        // A fresh client per run so the chosen model is used for this request.
        var client = new GeminiClient("gemini-2.5-flash-lite")
        {
            ImageModel = ModelString,
            ProviderName = ProviderLabel,
        };

        // A new list is taken so edits to referenceImages during the await do not change this
        // request; an empty list is sent as null.
        var refs = referenceImages.Count > 0 ? new List<Texture2D>(referenceImages) : null;
        var featureName = "ImageModelTest";
        var outputDir = Path.Combine(PathLocations.DebugImagesRoot, featureName);
        var featureOverride = $"{featureName}";
        // The enum member name, e.g. "Flash_3_1", used both as the provider argument and inside
        // assetPath, which becomes "ImageModelTest/Flash_3_1/{assetName}.jpg".
        var providerOverride = $"{model}";

        Debug.Log($"[ImageModelTest] Generating with <b>{ModelString}</b> ...");

        var sw = Stopwatch.StartNew();
        try
        {
            var generatedImages = await client.GenerateImages(
                refs != null ? refs.Select(t => t.ToImageData()).ToList() : null,
                featureName,
                providerOverride,
                512,
                outputData: outputData,
                prompt: prompt,
                assetName: assetName,
                assetPath: $"{featureOverride}/{providerOverride}/{assetName}.jpg",
                logType: AILogType.Image);

            sw.Stop();
            lastDurationSeconds = sw.ElapsedMilliseconds / 1000f;

            // A null or empty result logs and returns; the finally block still resets
            // isGenerating.
            if (generatedImages == null || generatedImages.Count == 0)
            {
                Debug.LogError("[ImageModelTest] Generation returned no results.");
                return;
            }

            // Only the first image is used, even when more come back.
            var result = generatedImages[0];
            if (result.IsFailed)
            {
                Debug.LogError($"[ImageModelTest] Failed: {result.GetFailureDescription()}\n{result.FailureDetail}");
                return;
            }

            generatedPreview = result.Texture?.ToTexture2D();

            // Save so the generations can be compared on disk.
            Directory.CreateDirectory(outputDir);
            // The stamp has one-second resolution, so two runs of the same model and asset name in
            // the same second write to the same path.
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var savedPath = Path.Combine(outputDir, $"{assetName}_{model}_{stamp}.jpg");
            // JPG quality is 85 on Unity's 0–100 scale.
            File.WriteAllBytes(savedPath, generatedPreview.EncodeToJPG(85));
            lastSavedPath = savedPath;

            Debug.Log($"[ImageModelTest] <color=green>Done</color> in {lastDurationSeconds:F1}s — saved to {savedPath}");

            // Open the file in the OS image viewer so the result can be looked at right away.
            Process.Start(new ProcessStartInfo(savedPath) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            // Covers failures from the request, the file writes and Process.Start alike.
            Debug.LogError($"[ImageModelTest] Exception: {e.Message}\n{e.StackTrace}");
        }
        finally
        {
            isGenerating = false;
        }
    }
}
