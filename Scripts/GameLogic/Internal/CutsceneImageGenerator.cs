/*
 * Produces a multi-panel cutscene image for a cutscene context, reusing an already cached image
 * where it can, and records where each panel sits in that image. AssignImage decides between reuse
 * and regeneration, gathers reference images and calls GenerateImageWithPanelRects. That method
 * builds the prompt, takes the first generated image and, when there is more than one panel, asks
 * a vision LLM for panel boxes through DetectPanelRects. MapToExpectedCount merges or splits those
 * boxes to match the panel count. ApplyPanelRects then falls back to a uniform grid if there are
 * no boxes, clamps each box and writes its center and size onto the matching panel.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using AILib;
using Backend;
using Cysharp.Threading.Tasks;
using PelnoRo;
using PelnoRo.Models;
using UnityEngine;

namespace GameLogic.Internal;

/// <summary>
/// Generates and caches a cutscene image for a CutsceneDescription.
/// The image is stored in the Cutscenes/ folder.
/// </summary>
internal static class CutsceneImageGenerator
{
    /// <summary>
    /// A box in normalized image coordinates with the origin at the top-left; the Description texts
    /// are written for the model that fills this in through LLM.Get&lt;PanelRectsResponse&gt;, and
    /// ClampPanelRect later modifies instances in place.
    /// </summary>
    private class PanelRect
    {
        [Description("Left edge of panel (0.0 = left edge of image, 1.0 = right edge).")]
        public float X;

        [Description("Top edge of panel (0.0 = top of image, 1.0 = bottom).")]
        public float Y;

        [Description("Panel width as fraction of image (0.5 = half width).")]
        public float Width;

        [Description("Panel height as fraction of image (0.5 = half height).")]
        public float Height;
    }

    /// <summary>
    /// Typed shape of the vision LLM reply; the model is asked to describe the layout before it
    /// lists the boxes.
    /// </summary>
    private class PanelRectsResponse
    {
        [Description("Brief description of the panel layout you see (e.g. 'two panels on top, one wide panel on bottom').")]
        public string LayoutDescription;

        [Description("Axis-aligned bounding boxes for each visible panel in reading order (left-to-right, top-to-bottom). Normalized 0-1 coordinates.")]
        public List<PanelRect> PanelRects;
    }

    /// <summary>
    /// Ensures cutscene.CachedImagePath points at a usable image and the panels carry geometry,
    /// generating and saving a new image when no cached copy is found.
    /// </summary>
    public static async UniTask AssignImage(CutsceneContext ctx, AIGameDefinition game)
    {
        var cutscene = ctx.CutsceneDescription;
        var stepFolder = ctx.Name.FileFriendlyName();
        string imagePath = GamePersistenceUtils.BuildAssetPath($"Cutscenes/{stepFolder}", "image.jpg");

        // With no cached path set, any files already at imagePath are treated as stale; with a
        // path set and a local copy present, nothing more is done.
        bool regenerate = !cutscene.CachedImagePath.IsSet();
        if (!regenerate
            && DreamFile.GetLocalPath(cutscene.CachedImagePath) != null)
        {
            return;
        }

        if (regenerate)
        {
            // Removing the old local image and its metadata keeps a later load from returning the
            // previous picture for this step.
            DeleteLocalCachedAsset(imagePath);
        }
        else
        {
            // The path is set but has no local copy, so the image is loaded from the computed
            // imagePath; if it has bytes it is adopted without generating again.
            var (firstPlay, _) = await DreamFile.Load(imagePath);
            if (firstPlay is { Length: > 0 })
            {
                cutscene.CachedImagePath = imagePath;
                return;
            }
        }

        var cutsceneStyle = game.StoryBrief.Overview.CutsceneStyle.IsSet()
            ? game.StoryBrief.Overview.CutsceneStyle
            : "cinematic with dramatic compositions";

        // HasEmbeddedDialogText must be set before GenerateImageWithPanelRects runs, because that
        // method reads it to choose between the speech-bubble and no-text prompt wording.
        bool canGenerateText = AISwitchboard.Obj.CanCategoryGenerateText(MediaCategory.CutsceneImage);
        cutscene.HasEmbeddedDialogText = canGenerateText;
        var imageDescription = cutscene.GetDescriptionForImageGenerator(canGenerateText);

        // Speakers of dialog lines are added to the listed objects and characters so they also get
        // reference images; when Panels is null, only the listed objects are used.
        var characterNames = cutscene.Panels?
            .SelectMany(x => x.Lines.Select(y => y.CharacterName)) ?? Enumerable.Empty<IValidatedReference>();

        // Only references that already have a rendered image are kept, and each one is labelled
        // with its visual name so the generator can match it to the description.
        var referenceImages = CutsceneRenderState
            .ResolveReferences(
                cutscene.ObjectsAndCharactersInCutscene
                    .Cast<IValidatedReference>()
                    .Concat(characterNames), game)
            .ToList()
            .Where(x => x.RenderedImage != null)
            .Select(x => new ImageWithPrompt
            {
                Image = x.RenderedImage,
                Prompt = $"This is an image of '{x.VisualName}'."
            }).ToList();

        var result = await GenerateImageWithPanelRects(
            cutscene, imageDescription, cutsceneStyle, game.Prompt.GameVisualStyle,
            referenceImages, stepFolder, imagePath, ctx);

        // On failure CachedImagePath stays unset, so the next call takes the regenerate branch
        // again.
        if (result == null)
            return;

        cutscene.CachedImagePath = imagePath;

        // For a single panel, result.PanelRects is null, so ApplyPanelRects builds a one-cell grid
        // covering the whole image.
        ApplyPanelRects(cutscene, result.PanelRects);

        if (result.ImageBytes is { Length: > 0 })
        {
            // This saved metadata records the scene description as its prompt, whereas the
            // metadata passed to the generator carries the full styled prompt.
            var metadata = AssetMetadataBuilder.BuildBase(
                imagePath, ctx.Name, "Cutscene", MediaCategory.CutsceneImage, "Cutscene",
                ctx.Description, imageDescription);
            metadata.imagePath = imagePath;
            metadata.quality = "1024";

            if (result.Keywords?.Any() == true)
            {
                metadata.keywords = AssetLibraryProvider.BuildKeywords(result.Keywords,
                    imageDescription, "Cutscene", ctx.Name);
            }

            DreamFile.Save(result.ImageBytes, metadata, false);
        }
    }

    private class ImageResult
    {
        public byte[] ImageBytes;
        public List<string> Keywords;
        public List<PanelRect> PanelRects;
    }

    /// <summary>
    /// Deletes both the image under the generation cache root and its metadata file, each only if
    /// it exists.
    /// </summary>
    private static void DeleteLocalCachedAsset(string assetPath)
    {
        string localImage = Path.Combine(PathLocations.GenerationCacheRoot, assetPath);
        if (File.Exists(localImage))
        {
            File.Delete(localImage);
        }

        string localMetadata = DreamFile.MetadataPath(localImage);
        if (File.Exists(localMetadata))
        {
            File.Delete(localMetadata);
        }
    }

    private static async UniTask<ImageResult> GenerateImageWithPanelRects(
        CutsceneDescription cutscene,
        string imageDescription,
        string cutsceneStyle,
        string gameVisualStyle,
        List<ImageWithPrompt> referenceImages,
        string stepFolder,
        string assetPath,
        CutsceneContext ctx)
    {
        // A cutscene without panels is treated as a single panel, which also skips panel detection
        // below.
        int panelCount = cutscene.Panels?.Count ?? 1;

        var prompt = imageDescription +
                     $"\nStyle: {gameVisualStyle}, {cutsceneStyle} aesthetic with dynamic panel composition.";
        prompt += "\nGenerate this in a landscape orientation (16:9 ratio).";
        if (cutscene.HasEmbeddedDialogText)
        {
            prompt += " Include speech bubbles with only the spoken words in each panel — never character names, IDs, or the word 'says'.";
        }
        else
        {
            prompt += " Do NOT include any text, speech bubbles, or written words in the image — dialog will be shown as subtitles.";
        }
        // Visible borders and gutters are requested so that DetectPanelRects has clear dividers to
        // find.
        prompt += $"\nArrange the {panelCount} panels in a clear comic book layout with visible panel borders/gutters between them.";

        if (referenceImages.Any())
            prompt += "\nUse the attached images as reference for the characters and objects shown.";

        var metadata = AssetMetadataBuilder.BuildBase(
            assetPath, ctx.Name, "Cutscene", MediaCategory.CutsceneImage, "Cutscene",
            ctx.Description, prompt);
        metadata.imagePath = assetPath;
        metadata.quality = "1024";

        var images = await AISwitchboard.Obj.CutsceneImageGenerator
            .GenerateImagesWithPrompts(referenceImages, "Images",
                $"Cutscenes/{stepFolder}", 512, true, prompt: prompt,
                assetName: metadata.assetName, assetPath: metadata.assetPath);

        if (images == null || images.Count == 0)
        {
            Debug.LogWarning($"[CutsceneImageGenerator] Image generation returned no results for '{ctx.Name}'");
            return null;
        }

        // Only the first returned image is used.
        var imageResult = images[0];

        List<PanelRect> panelRects = null;
        // Detection runs only for multi-panel layouts that came back with a texture; in every
        // other case PanelRects stays null and the fallback grid applies later.
        if (panelCount > 1 && imageResult.Texture != null)
        {
            var texture = imageResult.Texture?.ToTexture2D();
            panelRects = await DetectPanelRects(texture, panelCount);
        }

        return new ImageResult
        {
            ImageBytes = imageResult.ImageBytes,
            Keywords = imageResult.Keywords,
            PanelRects = panelRects,
        };
    }

    /// <summary>
    /// Uses the vision LLM to detect panel border rects from the generated image.
    /// </summary>
    private static async UniTask<List<PanelRect>> DetectPanelRects(Texture2D image, int expectedPanelCount)
    {
        var prompt = $@"Analyze this comic book style image and identify every distinct visual panel separated by borders, gutters, or visual dividers.

First, in LayoutDescription, describe the layout you see (e.g. ""two panels across the top row, one wide panel spanning the bottom"").

Then for each panel, provide the axis-aligned bounding box that best captures its content area as normalized 0.0-1.0 coordinates:
- X = left edge of the panel content (0.0 = left edge of image)
- Y = top edge of the panel content (0.0 = top of image)
- Width = panel width as fraction of total image width
- Height = panel height as fraction of total image height

Panels with diagonal or angled borders should still get an axis-aligned bounding box that covers their visual content. Slight overlap between adjacent panels is fine.

Measure carefully: a panel spanning the full width should have Width near 1.0, a panel spanning half the height should have Height near 0.5.

Return panels in reading order: left-to-right, top-to-bottom.";

        // Any exception, or a reply with no boxes, gives null, which ApplyPanelRects turns into
        // the uniform fallback grid.
        try
        {
            var response = await AIManager.Obj.LLM.Get<PanelRectsResponse>(
                prompt,
                logTitle: "Detect Panel Rects",
                logType: AILogType.Prompt,
                new[] { image.ToImageData() });

            if (response?.PanelRects == null || response.PanelRects.Count == 0)
            {
                Debug.LogWarning("[CutsceneImageGenerator] Panel rect detection returned no panels");
                return null;
            }

            return MapToExpectedCount(response.PanelRects, expectedPanelCount);
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[CutsceneImageGenerator] Failed to detect panel rects: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Adjusts detected panels to match expected count by merging adjacent pairs
    /// or splitting the largest panel.
    /// </summary>
    private static List<PanelRect> MapToExpectedCount(List<PanelRect> detected, int expected)
    {
        // Boxes arrive in reading order, so only neighbours in the list are merged and each split
        // inserts its second half right after the first, keeping that order.
        if (detected.Count == expected)
            return detected;

        var panels = new List<PanelRect>(detected);

        while (panels.Count > expected && panels.Count > 1)
        {
            // The neighbouring pair whose combined bounding box is smallest gets merged. For
            // example, two small side-by-side boxes beat a pair that spans the whole image.
            int bestI = 0;
            float bestArea = float.MaxValue;
            for (int i = 0; i < panels.Count - 1; i++)
            {
                var merged = MergeRects(panels[i], panels[i + 1]);
                float area = merged.Width * merged.Height;
                if (area < bestArea)
                {
                    bestArea = area;
                    bestI = i;
                }
            }

            panels[bestI] = MergeRects(panels[bestI], panels[bestI + 1]);
            panels.RemoveAt(bestI + 1);
        }

        // The largest box is split, and ties keep the earliest one. Example: two boxes of 0.5 by 1
        // with four expected; the first splits into two boxes of 0.5 by 0.5, and the loop repeats
        // until the count is reached.
        while (panels.Count < expected)
        {
            int largest = 0;
            float largestArea = 0;
            for (int i = 0; i < panels.Count; i++)
            {
                float area = panels[i].Width * panels[i].Height;
                if (area > largestArea)
                {
                    largestArea = area;
                    largest = i;
                }
            }

            var (a, b) = SplitRect(panels[largest]);
            panels[largest] = a;
            panels.Insert(largest + 1, b);
        }

        return panels;
    }

    /// <summary>
    /// Returns the bounding box of both rectangles; (0,0,0.5,0.5) with (0.5,0,0.5,0.5) gives
    /// (0,0,1,0.5).
    /// </summary>
    private static PanelRect MergeRects(PanelRect a, PanelRect b)
    {
        float minX = Mathf.Min(a.X, b.X);
        float minY = Mathf.Min(a.Y, b.Y);
        float maxX = Mathf.Max(a.X + a.Width, b.X + b.Width);
        float maxY = Mathf.Max(a.Y + a.Height, b.Y + b.Height);
        return new PanelRect { X = minX, Y = minY, Width = maxX - minX, Height = maxY - minY };
    }

    /// <summary>
    /// Cuts along the longer side, with a square split left and right, so the halves stay as close
    /// to square as possible.
    /// </summary>
    private static (PanelRect, PanelRect) SplitRect(PanelRect r)
    {
        if (r.Width >= r.Height)
        {
            return (
                new PanelRect { X = r.X, Y = r.Y, Width = r.Width / 2f, Height = r.Height },
                new PanelRect { X = r.X + r.Width / 2f, Y = r.Y, Width = r.Width / 2f, Height = r.Height }
            );
        }
        return (
            new PanelRect { X = r.X, Y = r.Y, Width = r.Width, Height = r.Height / 2f },
            new PanelRect { X = r.X, Y = r.Y + r.Height / 2f, Width = r.Width, Height = r.Height / 2f }
        );
    }

    /// <summary>
    /// Uses up to two columns for one or two panels and ceil(n/2) columns beyond that. For example,
    /// 5 panels give 3 columns and 2 rows of 1/3 by 1/2 cells, filled row by row, leaving the last
    /// cell empty. Callers pass a count of at least one.
    /// </summary>
    private static List<PanelRect> BuildFallbackGrid(int panelCount)
    {
        int columns = panelCount <= 2 ? panelCount : Mathf.CeilToInt(panelCount / 2f);
        int rows = Mathf.CeilToInt(panelCount / (float)columns);
        float w = 1f / columns;
        float h = 1f / rows;

        var rects = new List<PanelRect>();
        for (int row = 0; row < rows && rects.Count < panelCount; row++)
        {
            for (int col = 0; col < columns && rects.Count < panelCount; col++)
            {
                rects.Add(new PanelRect { X = col * w, Y = row * h, Width = w, Height = h });
            }
        }
        return rects;
    }

    private static void ApplyPanelRects(CutsceneDescription cutscene, List<PanelRect> panelRects)
    {
        var panels = cutscene.Panels;
        if (panels == null || panels.Count == 0) return;

        if (panelRects == null)
            panelRects = BuildFallbackGrid(panels.Count);

        // A count mismatch leaves every panel with whatever geometry it already had.
        if (panelRects.Count != panels.Count) return;

        for (int i = 0; i < panelRects.Count; i++)
        {
            var rect = ClampPanelRect(panelRects[i], i);

            // Panels store their center point rather than the top-left corner, together with width
            // and height.
            panels[i].PanelCenter = new[]
            {
                rect.X + rect.Width / 2f,
                rect.Y + rect.Height / 2f
            };
            panels[i].PanelWidth = rect.Width;
            panels[i].PanelHeight = rect.Height;
        }
    }

    /// <summary>
    /// Mutates and returns the same instance. Each side is raised to at least 0.25 and capped at 1,
    /// then the position is clamped so the box stays inside the image. For example,
    /// (0.9,0.1,0.2,0.3) becomes (0.75,0.1,0.25,0.3).
    /// </summary>
    private static PanelRect ClampPanelRect(PanelRect rect, int index)
    {
        var original = (rect.X, rect.Y, rect.Width, rect.Height);

        rect.Width = Mathf.Clamp(rect.Width, 0.25f, 1f);
        rect.Height = Mathf.Clamp(rect.Height, 0.25f, 1f);
        rect.X = Mathf.Clamp(rect.X, 0f, 1f - rect.Width);
        rect.Y = Mathf.Clamp(rect.Y, 0f, 1f - rect.Height);

        // The tuple taken before clamping is compared with the result, so a warning is logged only
        // when a value actually changed.
        if (original != (rect.X, rect.Y, rect.Width, rect.Height))
        {
            Debug.LogWarning($"[CutsceneImageGenerator] Panel {index} rect clamped: " +
                $"({original.X:F2},{original.Y:F2},{original.Width:F2},{original.Height:F2}) → " +
                $"({rect.X:F2},{rect.Y:F2},{rect.Width:F2},{rect.Height:F2})");
        }

        return rect;
    }
}
