using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using PelnoRo;
using UnityEngine;

/// <summary>
/// Runs the sprite sheet style jobs for the current game: restyling the UI atlas after the game's cover
/// (<see cref="AtlasRestyleJob"/>) and the sheet of ending emblems (<see cref="EndingBadgeJob"/>). A job's
/// result is asked of the given image generator (which returns the game's stored sheet when there is one),
/// checked against the job's reference layout, generated once more when it fails the check, then keyed to
/// transparency and handed to the job.
/// </summary>
public class UISpriteRestyler : Singleton<UISpriteRestyler>
{
    public const string DEFAULT_PROMPT =
        "You are restyling a UI sprite atlas. Follow these rules EXACTLY.\n" +
        "OUTPUT:\n" +
        "- Same dimensions as the first input image, flat 2D sprites, not a 3D render.\n" +
        "- Background must be pure black (#000000) everywhere outside the sprites, completely flat.\n" +
        "LAYOUT (CRITICAL — DO NOT VIOLATE):\n" +
        "- The FIRST input image is the reference atlas. Every sprite (buttons, panels, frames, icons) keeps exactly its position, size and outline.\n" +
        "- Do NOT move, resize, add, merge or remove any sprite. Nothing may extend outside a sprite's reference bounds.\n" +
        "- Keep the inner areas of panels and buttons where text will go plain and readable.\n" +
        "STYLE:\n" +
        "- Use the SECOND input image (the game's cover) only for palette, materials, ornament and line weight — do not copy its content.\n" +
        "- ABSOLUTELY NO text, NO letters, NO numbers anywhere in the image.";

    /// <summary>Brightest channel above which a pixel counts as drawn (out of 255); black is empty.</summary>
    private const int ContentThreshold = 20;
    /// <summary>Share of all pixels (percent) that may be drawn where the reference is empty.</summary>
    private const float MaxOverflowPercent = 5f;
    /// <summary>Channel level at or below which the result's black background is keyed to transparent.</summary>
    private const int BlackKeyThreshold = 10;
    private const int MaxAttempts = 2;
    private const int MaxInputResolution = 1024;

    [Tooltip("Layout template for the atlas: the sprites' shapes on black.")]
    [SerializeField] private Texture2D referenceAtlas;
    [Tooltip("The atlas the UI draws from; a restyle loads the result into it.")]
    [SerializeField] private Texture2D targetAtlas;
    [Tooltip("When set, a restyle uses this image instead of asking the generator.")]
    [SerializeField] private Texture2D overrideResultTexture;

    public Texture2D ReferenceAtlas => referenceAtlas;
    public Texture2D TargetAtlas => targetAtlas;
    public Texture2D OverrideResultTexture => overrideResultTexture;

    private byte[] originalAtlasPng;
    private EndingBadgeJob badgeJob;
    private string badgeGameId;
    private UniTask<bool>? pendingBadges;
    private string pendingBadgesGameId;

    /// <summary>
    /// Keeps the target atlas as it was before the first restyle, so it is put back when this object goes away
    /// (restyles write into the atlas asset itself).
    /// </summary>
    public void CacheOriginal()
    {
        if (originalAtlasPng == null && targetAtlas != null)
            originalAtlasPng = ImageProcessingUtils.DuplicateTexture(targetAtlas).EncodeToPNG();
    }

    private void OnDestroy()
    {
        if (originalAtlasPng != null && targetAtlas != null)
            ImageConversion.LoadImage(targetAtlas, originalAtlasPng);
        badgeJob?.Dispose();
    }

    /// <summary>Restyles the UI atlas after the game's cover image.</summary>
    public async UniTask Restyle(Texture2D coverImage, IImageGenerator generator, string gameId)
    {
        if (referenceAtlas == null || targetAtlas == null)
        {
            Debug.LogWarning("[UISpriteRestyler] No reference or target atlas assigned — the UI keeps its style");
            return;
        }
        if (coverImage == null || generator == null)
        {
            Debug.LogWarning("[UISpriteRestyler] No cover image or no restyle generator — the UI keeps its style");
            return;
        }
        await RunJob(new AtlasRestyleJob(this), coverImage, generator, gameId);
    }

    /// <summary>The emblem of ending <paramref name="index"/> (in <see cref="EndingUtils.GetOrderedEndings"/> order)
    /// for the current game; null until <see cref="EnsureEndingBadgesAsync"/> has produced them.</summary>
    public Sprite GetEndingBadge(int index)
    {
        if (badgeJob == null || badgeGameId != AIGameDefinition.CurrentGameId) return null;
        var sprites = badgeJob.BadgeSprites;
        return sprites != null && index >= 0 && index < sprites.Length ? sprites[index] : null;
    }

    /// <summary>
    /// Makes the current game's ending emblems available: at once when they are already loaded, otherwise
    /// from the stored sheet or a new generation. Callers asking while a sheet is on its way share that run.
    /// </summary>
    public UniTask<bool> EnsureEndingBadgesAsync(IImageGenerator generator)
    {
        var game = AIGameDefinition.CurrentGame;
        if (game == null) return UniTask.FromResult(false);
        if (badgeJob?.BadgeSprites != null && badgeGameId == game.GameId) return UniTask.FromResult(true);
        if (pendingBadges.HasValue && pendingBadgesGameId == game.GameId) return pendingBadges.Value;

        pendingBadgesGameId = game.GameId;
        pendingBadges = GenerateEndingBadges(game, generator).Preserve();
        return pendingBadges.Value;
    }

    private async UniTask<bool> GenerateEndingBadges(AIGameDefinition game, IImageGenerator generator)
    {
        try
        {
            var job = new EndingBadgeJob(EndingUtils.GetOrderedEndings(game));
            if (job.EndingCount == 0)
            {
                Debug.LogWarning($"[UISpriteRestyler] Game {game.GameId} has no endings — no emblems to make");
                return false;
            }
            var cover = game.CoverImage?.ToTexture2D();
            if (cover == null || generator == null)
            {
                Debug.LogWarning($"[UISpriteRestyler] No cover image or no generator for game {game.GameId} — no ending emblems");
                return false;
            }

            bool ok = await RunJob(job, cover, generator, game.GameId);
            UnityEngine.Object.Destroy(cover);
            if (!ok)
            {
                job.Dispose();
                return false;
            }
            badgeJob?.Dispose();
            badgeJob = job;
            badgeGameId = game.GameId;
            return true;
        }
        finally
        {
            if (pendingBadgesGameId == game.GameId)
            {
                pendingBadges = null;
                pendingBadgesGameId = null;
            }
        }
    }

    private async UniTask<bool> RunJob(ISpriteSheetStyleJob job, Texture2D coverImage, IImageGenerator generator, string gameId)
    {
        job.OnStart();
        string assetPath = string.IsNullOrEmpty(gameId) ? null : $"{gameId}/{job.AssetCategory}/{job.CacheFileName}";

        Texture2D result = job.ProvideOverrideResult();
        for (int attempt = 1; result == null && attempt <= MaxAttempts; attempt++)
        {
            var inputs = job.BuildInputs(coverImage).Select(t => t.ToImageData()).ToList();
            List<GeneratedImage> images;
            try
            {
                images = await generator.GenerateImages(
                    inputs, job.AssetCategory, job.SubFolderName, MaxInputResolution,
                    forceGenerate: attempt > 1,
                    outputData: new OutputData { DownloadAsJpeg = false, JpegQuality = 100, AspectRatio = "1:1" },
                    ignoreSimilarCache: true,
                    prompt: job.BuildPrompt(),
                    assetName: job.BuildAssetName(),
                    assetPath: assetPath,
                    mediaType: job.MediaType,
                    logType: AILogType.SpriteGeneration);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[UISpriteRestyler] {job.MediaType}: generation failed (attempt {attempt}/{MaxAttempts}): {e.Message}");
                continue;
            }

            var candidate = images?.FirstOrDefault().Texture?.ToTexture2D();
            if (candidate == null)
            {
                Debug.LogWarning($"[UISpriteRestyler] {job.MediaType}: the generator returned no image (attempt {attempt}/{MaxAttempts})");
                continue;
            }
            string problem = job.Validate(candidate);
            if (problem != null)
            {
                Debug.LogWarning($"[UISpriteRestyler] {job.MediaType}: result rejected (attempt {attempt}/{MaxAttempts}): {problem}");
                UnityEngine.Object.Destroy(candidate);
                continue;
            }
            result = candidate;
        }

        if (result == null)
        {
            Debug.LogWarning($"[UISpriteRestyler] {job.MediaType}: no usable result for game {gameId}");
            return false;
        }

        var size = job.ExpectedSize;
        if (result.width != size.x || result.height != size.y)
            ImageProcessingUtils.Scale(result, size.x, size.y);
        ImageProcessingUtils.ColorKeyBlackToTransparent(result, BlackKeyThreshold);
        job.Apply(result.EncodeToPNG(), result);
        Debug.Log($"[UISpriteRestyler] {job.MediaType} ready for game {gameId}");
        return true;
    }

    /// <summary>
    /// Checks a generated sheet against its reference layout: null when it keeps to the layout, otherwise what is
    /// wrong. A result of another size is compared at the reference's size.
    /// </summary>
    public static string ValidateRestyledAtlas(Texture2D reference, Texture2D result)
    {
        if (reference == null) return "No reference layout to compare against";
        if (result == null) return "No result image";

        var resized = result.width == reference.width && result.height == reference.height ? null : ImageProcessingUtils.DuplicateTexture(result);
        if (resized != null) ImageProcessingUtils.Scale(resized, reference.width, reference.height);
        var refPixels = ReadPixels(reference);
        var outPixels = ReadPixels(resized ?? result);
        if (resized != null) UnityEngine.Object.Destroy(resized);

        int drawn = 0, overflow = 0;
        for (int i = 0; i < refPixels.Length; i++)
        {
            bool inReference = HasContent(refPixels[i]);
            bool inResult = HasContent(outPixels[i]);
            if (inResult) drawn++;
            if (inResult && !inReference) overflow++;
        }

        if (drawn == 0) return "The result is blank";
        float overflowPercent = overflow * 100f / refPixels.Length;
        if (overflowPercent > MaxOverflowPercent)
            return $"Sprites spill outside the reference layout: {overflowPercent:F1}% of the image (limit {MaxOverflowPercent:F0}%)";
        return null;
    }

    private static bool HasContent(Color32 c) => Mathf.Max(c.r, Mathf.Max(c.g, c.b)) > ContentThreshold;

    private static Color32[] ReadPixels(Texture2D texture)
    {
        if (texture.isReadable) return texture.GetPixels32();
        var copy = ImageProcessingUtils.DuplicateTexture(texture);
        var pixels = copy.GetPixels32();
        UnityEngine.Object.Destroy(copy);
        return pixels;
    }
}
