/*
 * Runs one restyle of a reference sprite atlas against a game's cover image and writes every stage
 * to a fresh timestamped folder under the generation cache for inspection. Generate starts
 * GenerateAsync, which blocks overlapping runs and catches failures. DoGenerate then saves the
 * inputs, calls the UI restyler generator, measures overflow against the reference, and scales and
 * color-keys the result. Progress, StatusText and OutputPath are updated along the way as public
 * read-only properties. ValidateOnly repeats the pixel comparison on an existing texture without
 * calling the generator, using the same GetReadablePixels helper and brightness test.
 */
using System;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using Backend;
using UnityEngine;

/// <summary>
/// Loads a reference sprite sheet + a game cover image from GenerationCache. 
/// Passes them to the UI restyler image generator and saves the result for inspection.
/// </summary>
public class SpriteSheetGenerationPreview : MonoBehaviour
{
    [Header("Input")]
    [Tooltip("Reference sprite sheet layout template (same one UISpriteRestyler uses).")]
    [SerializeField] private Texture2D referenceAtlas;

    [Tooltip("Game folder name inside GenerationCache to load the cover image from (eg 'game-15CAB6').")]
    [SerializeField] private string gameFolderName = "game-15CAB6";

    [Tooltip("Style reference image. If null, loads the cover image from the game folder in GenerationCache.")]
    [SerializeField] private Texture2D coverImageOverride;


    [Header("Prompt")]
    [Tooltip("Leave empty to use UISpriteRestyler.DEFAULT_PROMPT. Only fill in to override.")]
    [TextArea(5, 25)]
    [SerializeField] private string restylePromptOverride;

    /// <summary>
    /// The override is used only when TextUtils.IsSet accepts it; otherwise the restyler's default
    /// prompt is used.
    /// </summary>
    private string EffectivePrompt => TextUtils.IsSet(restylePromptOverride)
        ? restylePromptOverride
        : UISpriteRestyler.DEFAULT_PROMPT;

    [Header("Output")]

    [SerializeField] private string outputFolder = "SpriteSheetOutput";

    [Header("Post-Processing")]
    [Range(0, 64)]
    [SerializeField] private int blackThreshold = 10;

    [Header("Validate Existing")]
    [Tooltip("Drag an already-generated raw atlas here and right-click → Validate Only to test the validator without regenerating.")]
    [SerializeField] private Texture2D existingResultToValidate;

    public bool IsGenerating { get; private set; }
    /// <summary>
    /// False when AIManager.Init is null as well as when it reports that it is not initialized.
    /// </summary>
    public bool IsAIManagerReady => AIManager.Init?.Initialized ?? false;
    public float Progress { get; private set; }
    public string StatusText { get; private set; } = "Idle";
    public string OutputPath { get; private set; }

    // ─────────────────────────────────────────────
    //   ACTION
    // ─────────────────────────────────────────────

    public void Generate()
    {
        GenerateAsync().Forget();
    }

    private async UniTaskVoid GenerateAsync()
    {
        // A second call while a run is active logs a warning and returns without changing any
        // state.
        if (IsGenerating)
        {
            Debug.LogWarning("<color=orange>Sprite sheet generation already in progress!</color>");
            return;
        }

        IsGenerating = true;
        Progress = 0f;
        StatusText = "Starting...";

        try
        {
            await DoGenerate();
        }
        catch (Exception e)
        {
            Debug.LogError($"<color=red>✗ Sprite sheet generation failed: {e.Message}\n{e.StackTrace}</color>");
            // The exception message replaces the status, so the last visible state names the
            // failure.
            StatusText = e.Message;
        }
        finally
        {
            // The finally block clears the flag after success, after an early Fail return or after
            // an exception, so a failed run never blocks the next one.
            IsGenerating = false;
        }
    }

    private async UniTask DoGenerate()
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // The second-resolution timestamp gives each run its own folder; two runs in the same
        // second would share one, because CreateDirectory does not fail on an existing directory.
        string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        string runFolder = Path.Combine(PathLocations.GenerationCacheRoot, outputFolder, timestamp);
        Directory.CreateDirectory(runFolder);
        OutputPath = runFolder;

        Debug.Log("<color=cyan>═══ SPRITE SHEET GENERATION TEST ═══</color>");
        Debug.Log($"<color=yellow>Output: {runFolder}</color>");

        // Step 1: Prepare inputs
        SetProgress(0, "Loading cover image...");
        var coverImage = await LoadCoverImage();
        // Fail only logs and sets the status, so this return is what stops the run, and the folder
        // created above stays behind.
        if (coverImage == null) { Fail("No cover image available"); return; }

        var coverPath = Path.Combine(runFolder, "cover_input.png");
        File.WriteAllBytes(coverPath, coverImage.EncodeToPNG());
        Debug.Log($"<color=lime>✓ Cover image saved → {coverPath}</color>");

        SetProgress(0.1f, "Saving reference atlas...");
        // The atlas is checked only after the cover is saved, so a run without an atlas still
        // leaves cover_input.png in the folder.
        if (referenceAtlas == null) { Fail("No reference atlas assigned"); return; }

        // Duplicate + ensure readable for saving
        var refCopy = ImageProcessingUtils.DuplicateTexture(referenceAtlas);
        var refPath = Path.Combine(runFolder, "reference_atlas.png");
        File.WriteAllBytes(refPath, refCopy.EncodeToPNG());
        UnityEngine.Object.Destroy(refCopy);
        Debug.Log($"<color=lime>✓ Reference atlas saved → {refPath}</color>");

        // Step 2: Generate
        SetProgress(0.2f, "Generating sprite sheet...");
        Debug.Log("<color=white>[1/2] Calling image generator...</color>");

        OutputData output = new()
        {
            DownloadAsJpeg = false,
            JpegQuality = 100,
            AspectRatio = "1:1"
        };

        // The reference atlas is first and the cover second in the input list, and the prompt
        // comes from EffectivePrompt at the moment of the call.
        var results = await AISwitchboard.Obj.UIRestylerGenerator.GenerateImages(
            new System.Collections.Generic.List<PelnoRo.ImageData> { referenceAtlas.ToImageData(), coverImage.ToImageData() },
            "UI",
            "SpriteAtlas",
            1024,
            true,
            output,
            true,
            EffectivePrompt,
            "test sprite sheet atlas buttons panels frames",
            $"EditorTest/UI/spritesheet_test_{timestamp}.png",
            "Restyled Atlas",
            AILogType.SpriteGeneration
        );

        // Only the first returned image is used; a null results list gives a null texture, which
        // leads to the Fail below.
        var resultTexture = results?.FirstOrDefault().Texture?.ToTexture2D();

        if (resultTexture == null) { Fail("Image generation returned no result"); return; }

        var resultRawPath = Path.Combine(runFolder, "result_raw.png");
        File.WriteAllBytes(resultRawPath, resultTexture.EncodeToPNG());
        Debug.Log($"<color=lime>✓ Raw result saved → {resultRawPath}</color>");

        // Overflow validation — does the result bleed outside the reference bounds?
        SetProgress(0.7f, "Validating sprite sheet overflow...");
        var refPixels = GetReadablePixels(referenceAtlas);
        var outputPixels = GetReadablePixels(resultTexture);

        // Sizes are compared by pixel count only, and a result of another size skips the check
        // because the 1024 rescale happens later in post-processing.
        if (refPixels.Length == outputPixels.Length)
        {
            int overflowPixels = 0;
            for (int i = 0; i < refPixels.Length; i++)
            {
                // A pixel counts as content when its brightest channel is above 20 on the 0–255
                // Color32 scale; alpha is ignored.
                bool refOpaque = Mathf.Max(refPixels[i].r, Mathf.Max(refPixels[i].g, refPixels[i].b)) > 20;
                bool outputOpaque = Mathf.Max(outputPixels[i].r, Mathf.Max(outputPixels[i].g, outputPixels[i].b)) > 20;
                if (!refOpaque && outputOpaque) overflowPixels++;
            }
            // Overflow is measured against the whole image, not just the reference's dark area:
            // for a 1024×1024 atlas (1,048,576 pixels), 60,000 overflow pixels give about 5.7% and
            // fail the strict greater-than-5% test.
            float overflowPercent = (overflowPixels * 100f) / refPixels.Length;

            if (overflowPercent > 5f)
                Debug.LogWarning($"<color=orange>⚠ OVERFLOW FAIL: {overflowPercent:F1}%</color>");
            else
                Debug.Log($"<color=lime>✓ Overflow OK: {overflowPercent:F1}%</color>");

            File.WriteAllText(Path.Combine(runFolder, "validation_result.txt"),
                $"overflow={overflowPercent:F1}% (threshold=5%)");
        }
        else
        {
            Debug.LogWarning("<color=orange>⚠ Size mismatch — skipping overflow check</color>");
        }

        // Step 3: Post-process
        SetProgress(0.8f, "Post-processing...");
        Debug.Log("<color=white>[2/2] Color keying black → transparent...</color>");

        // Scaling runs after validation, so the overflow check always sees the raw generator
        // output.
        if (resultTexture.width != 1024 || resultTexture.height != 1024)
            ImageProcessingUtils.Scale(resultTexture, 1024, 1024, FilterMode.Trilinear);

        // Keying runs after scaling, so the threshold applies to the final 1024×1024 pixels.
        ImageProcessingUtils.ColorKeyBlackToTransparent(resultTexture, blackThreshold);

        var resultFinalPath = Path.Combine(runFolder, "result_final.png");
        var pngBytes = resultTexture.EncodeToPNG();
        File.WriteAllBytes(resultFinalPath, pngBytes);
        // The texture is destroyed only after encoding, because the PNG bytes are taken from it.
        UnityEngine.Object.Destroy(resultTexture);

        Debug.Log($"<color=lime>✓ Final sprite sheet saved → {resultFinalPath}</color>");

        SetProgress(1.0f, "Done!");
        Debug.Log($"<color=lime>✓ Sprite sheet generation complete in {stopwatch.Elapsed.TotalSeconds:F1}s</color>");
        Debug.Log($"<color=cyan>All files saved to: {runFolder}</color>");
    }

    // ─────────────────────────────────────────────
    //   LOAD COVER IMAGE
    // ─────────────────────────────────────────────

    private async UniTask<Texture2D> LoadCoverImage()
    {
        // The override is duplicated so the caller gets a separate texture rather than the
        // assigned asset.
        if (coverImageOverride != null)
        {
            return ImageProcessingUtils.DuplicateTexture(coverImageOverride);
        }

        var gameFolderPath = Path.Combine(PathLocations.GenerationCacheRoot, gameFolderName);
        var coverFolder = Path.Combine(gameFolderPath, "Cover Image");

        if (!Directory.Exists(coverFolder))
        {
            Debug.LogError($"[SpriteSheetTest] Cover Image folder not found: {coverFolder}");
            return null;
        }

        // JPEG files are preferred; PNG files are searched only when the folder holds no .jpg file
        // at all.
        var files = Directory.GetFiles(coverFolder, "*.jpg");
        if (files.Length == 0)
            files = Directory.GetFiles(coverFolder, "*.png");

        if (files.Length == 0)
        {
            Debug.LogError($"[SpriteSheetTest] No image files found in {coverFolder}");
            return null;
        }

        // When several files match, the first entry from Directory.GetFiles is taken, and .NET
        // does not guarantee that order.
        var filePath = files[0];
        Debug.Log($"<color=white>Loading cover image from: {filePath}</color>");
        var bytes = await File.ReadAllBytesAsync(filePath);
        // LoadImage replaces the 2×2 size with the decoded image's dimensions.
        var tex = new Texture2D(2, 2);
        tex.LoadImage(bytes);
        return tex;
    }

    // ─────────────────────────────────────────────
    //   HELPERS
    // ─────────────────────────────────────────────

    private void SetProgress(float value, string status)
    {
        Progress = value;
        StatusText = status;
    }

    private void Fail(string message)
    {
        // Fail does not throw, so callers must return after calling it, and GenerateAsync's catch
        // never sees these failures.
        Debug.LogError($"<color=red>✗ {message}</color>");
        StatusText = message;
    }

    // ─────────────────────────────────────────────
    //   VALIDATE EXISTING (no inference)
    // ─────────────────────────────────────────────

    [ContextMenu("Validate Only")]
    private void ValidateOnly()
    {
        if (referenceAtlas == null)
        {
            Debug.LogError("[SpriteSheetTest] No reference atlas assigned");
            return;
        }
        if (existingResultToValidate == null)
        {
            Debug.LogError("[SpriteSheetTest] Assign an existing result texture to 'Existing Result To Validate'");
            return;
        }

        Debug.Log("<color=cyan>═══ SPRITE SHEET VALIDATION ═══</color>");
        Debug.Log($"Reference: {referenceAtlas.width}x{referenceAtlas.height}, " +
                  $"Result: {existingResultToValidate.width}x{existingResultToValidate.height}");

        var refPixels = GetReadablePixels(referenceAtlas);
        var outputPixels = GetReadablePixels(existingResultToValidate);

        // Unlike in Generate, a pixel-count mismatch here is an error and ends validation.
        if (refPixels.Length != outputPixels.Length)
        {
            Debug.LogError($"<color=red>✗ Size mismatch: ref={refPixels.Length}px, result={outputPixels.Length}px</color>");
            return;
        }

        // Per-pixel content comparison
        int refContent = 0;
        int outputContent = 0;
        int overflow = 0;     // output has content where ref doesn't
        int shrunk = 0;       // ref has content where output doesn't (appears margin-cropped)

        // Pixel i is the same position in both images only when the widths match, because both
        // arrays are laid out row by row.
        for (int i = 0; i < refPixels.Length; i++)
        {
            bool refOpaque = Mathf.Max(refPixels[i].r, Mathf.Max(refPixels[i].g, refPixels[i].b)) > 20;
            bool outputOpaque = Mathf.Max(outputPixels[i].r, Mathf.Max(outputPixels[i].g, outputPixels[i].b)) > 20;

            if (refOpaque) refContent++;
            if (outputOpaque) outputContent++;
            if (!refOpaque && outputOpaque) overflow++;
            // Shrunk is reported but, unlike overflow, never triggers a warning.
            if (refOpaque && !outputOpaque) shrunk++;
        }

        int total = refPixels.Length;
        float overflowPercent = (overflow * 100f) / total;
        float shrunkPercent = (shrunk * 100f) / total;
        float refContentPercent = (refContent * 100f) / total;
        float outputContentPercent = (outputContent * 100f) / total;

        Debug.Log($"<color=white>Reference content: {refContent:N0} px ({refContentPercent:F1}%)</color>");
        Debug.Log($"<color=white>Result content:    {outputContent:N0} px ({outputContentPercent:F1}%)</color>");
        Debug.Log($"<color=white>Overflow (result has content where ref is black): {overflow:N0} px ({overflowPercent:F1}%)</color>");
        Debug.Log($"<color=white>Shrunk (ref has content where result is black):   {shrunk:N0} px ({shrunkPercent:F1}%)</color>");
        
        // There are three bands: above 5% fails, above 2% up to 5% warns, and 2% or less passes;
        // for example, 3.4% gives the minor-overflow warning.
        if (overflowPercent > 5f)
            Debug.LogWarning($"<color=orange>⚠ OVERFLOW FAIL: {overflowPercent:F1}% — sprites are bleeding outside reference bounds</color>");
        else if (overflowPercent > 2f)
            Debug.LogWarning($"<color=yellow>⚠ OVERFLOW WARNING: {overflowPercent:F1}% — minor overflow detected</color>");
        else
            Debug.Log($"<color=lime>✓ OVERFLOW OK: {overflowPercent:F1}% — within tolerance</color>");

        Debug.Log("<color=cyan>═══════════════════════════════</color>");
    }

    private static Color32[] GetReadablePixels(Texture2D tex)
    {
        // Readable textures are read directly; others go through a temporary duplicate that is
        // destroyed once its pixels are copied out.
        if (tex.isReadable) return tex.GetPixels32();

        var copy = ImageProcessingUtils.DuplicateTexture(tex);
        var pixels = copy.GetPixels32();
        UnityEngine.Object.Destroy(copy);
        return pixels;
    }
}
