/*
 * Generates, stores and restores extra meshes for visual objects that have alternate state
 * descriptions. GenerateAlternateStateMeshes goes through the descriptions and calls
 * GenerateSingleAlternateState for each state that has no mesh yet. That method builds a prompt
 * and an AltStateContext, runs the pipeline with the context's TextToImage and ImageToMesh
 * callbacks, and SaveAltMeshResult records the result at the state's index. Those per-index lists
 * on the visual are the shared state. SaveAlternateStateObjects writes them to a cache file and
 * blob keyed by visual name, and LoadAlternateStateObjects copies them back onto visuals that have
 * none set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Backend;
using PelnoRo;
using PelnoRo.Models;
using AILib;
using Newtonsoft.Json;

namespace LanriNia;

public static class AlternateStateMeshGenerator
{
    /// <summary>
    /// Appended to the game id to form the relative path that both save and load use, so the two
    /// sides find the same file.
    /// </summary>
    private const string AlternateStateObjectsFileName = "AlternateStateObjects.json";

    /// <summary>
    /// JSON shape of one visual's entry. The two lists run in parallel, indexed by state index, and
    /// can hold nulls for states that were padded or produced no mesh.
    /// </summary>
    private class AlternateStateObject
    {
        public List<string> MeshSpecifiers;
        public List<string> ImagePaths;
    }

    public static async Task GenerateAlternateStateMeshes(GenerationPipeline pipeline, GamePrompt fullPrompt,
        AIVisualObject visual, bool fromAssetLibrary)
    {
        // Asset-library objects and visuals without state descriptions are left alone.
        if (fromAssetLibrary || visual.AlternateStateDescriptions.Count == 0)
            return;

        for (int i = 0; i < visual.AlternateStateDescriptions.Count; ++i)
        {
            // A state needs generation when the specifier list is too short to reach it or its
            // entry is not set. For example, with three descriptions and one set specifier, states
            // 1 and 2 are generated.
            bool needsGeneration = i >= visual.AlternateStateMeshSpecifiers.Count
                || !visual.AlternateStateMeshSpecifiers[i].IsSet();

            if (!needsGeneration)
                continue;

            // States are awaited one at a time, so each call's padding and writes to the visual's
            // lists finish before the next state starts.
            await GenerateSingleAlternateState(pipeline, fullPrompt, visual, i);
        }
    }

    /// <summary>
    /// Generates one state's image and mesh through the pipeline and records the paths on the
    /// visual; returns the pipeline result, which may be null.
    /// </summary>
    public static async Task<CleanedMeshGenerationResult> GenerateSingleAlternateState(GenerationPipeline pipeline,
        GamePrompt fullPrompt, AIVisualObject visual, int stateIndex)
    {
        string stateDescription = visual.AlternateStateDescriptions[stateIndex];
        string trackName = $"Alt State [{stateIndex}]: {visual.VisualName}";
        // The timing scope is disposed when the method returns, so it covers both generation and
        // saving; trackName also becomes the request's parent track.
        using var _ = GenerationTimingTracker.Track(trackName, "AltState");

        string altPrompt = BuildAlternateStatePrompt(visual, stateDescription, fullPrompt);
        // The context derives the image and mesh asset paths from the visual's category, name and
        // stateIndex, and takes the visual's rendered image as its reference image.
        var ctx = new AltStateContext(visual, altPrompt, stateDescription, visual.RenderedImage, stateIndex);

        // The overrides point the pipeline at the alternate image path and the state description
        // instead of the base object's own.
        var request = new GenerationRequest
        {
            Title = visual.VisualName + " (alt state)",
            Prompt = altPrompt,
            IsCharacter = false,
            Metadata = ctx.MeshMetadata,
            Visual = visual,
            TooltipText = "Alternate State Prompt:\n" + altPrompt,
            RenderedImagePathOverride = ctx.ImageAssetPath,
            CleanerDescriptionOverride = stateDescription,
            ParentTrackName = trackName,
        };

        // TextToImage stores keywords that ImageToMesh later reads, so the pipeline's image step
        // must run before the mesh step for keywords to reach the mesh metadata.
        var result = await pipeline.Generate(request,
            ctx.TextToImage,
            ctx.ImageToMesh);

        // A null result leaves the lists unchanged, so the state stays unset and a later
        // GenerateAlternateStateMeshes call tries it again.
        if (result != null)
            SaveAltMeshResult(result, ctx, visual, stateIndex);

        return result;
    }

    /// <summary>
    /// Writes the alternate-state lists of every visual object that has at least one set specifier
    /// to the local generation cache and to blob storage.
    /// </summary>
    public static async Task SaveAlternateStateObjects(AIGameDefinition game)
    {
        var data = new Dictionary<string, AlternateStateObject>();
        foreach (AIElement element in game.AllElements)
        {
            if (element.Visual is not AIVisualObject visual)
                continue;

            if (visual.AlternateStateDescriptions.Count == 0)
                continue;

            if (!visual.AlternateStateMeshSpecifiers.Any(s => s.IsSet()))
                continue;

            // Keyed by visual name; a later element with the same name overwrites an earlier one.
            // The lists are copied, so later edits to the visual do not change the data being
            // saved.
            data[visual.Name] = new AlternateStateObject
            {
                MeshSpecifiers = new List<string>(visual.AlternateStateMeshSpecifiers),
                ImagePaths = new List<string>(visual.AlternateStateRenderedImagePaths),
            };
        }

        // Nothing is written when no visual qualifies, so any file saved earlier at that path
        // stays in place.
        if (data.Count == 0)
            return;

        string json = JsonConvert.SerializeObject(data);
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        string cachePath = game.GameId + "/" + AlternateStateObjectsFileName;
        string fullCachePath = Path.Combine(PathLocations.GenerationCacheRoot, cachePath);
        // The bytes go to the local cache first and then to blob storage, under the same relative
        // path that LoadAlternateStateObjects reads.
        FileUtils.WriteAllBytesWithDirectory(fullCachePath, bytes);
        await DreamFile.SaveDirectlyToBlob(bytes, cachePath);
    }

    /// <summary>
    /// Restores saved alternate-state lists onto the game's visual objects, matched by visual name.
    /// </summary>
    public static async Task LoadAlternateStateObjects(AIGameDefinition game)
    {
        (byte[] bytes, AssetMetadata filePath) = await DreamFile.Load(game.GameId + "/" + AlternateStateObjectsFileName);
        // A missing or empty file leaves every visual unchanged.
        if (bytes == null || bytes.Length == 0)
            return;

        string json = Encoding.UTF8.GetString(bytes);
        var data = JsonConvert.DeserializeObject<Dictionary<string, AlternateStateObject>>(json);
        if (data == null)
            return;

        foreach (AIElement element in game.AllElements)
        {
            if (element.Visual is not AIVisualObject visual)
                continue;

            if (!data.TryGetValue(visual.Name, out var entry))
                continue;

            // A visual that already has a set specifier keeps its own lists; saved data only fills
            // visuals that have none.
            if (visual.AlternateStateMeshSpecifiers.Any(s => s.IsSet()))
                continue;

            // Null lists in the JSON become empty lists, so later code can take Count and pad
            // them.
            visual.AlternateStateMeshSpecifiers = entry.MeshSpecifiers ?? new List<string>();
            visual.AlternateStateRenderedImagePaths = entry.ImagePaths ?? new List<string>();
        }
    }

    /// <summary>
    /// Builds the image prompt. It calls the reference image "the attached image", which relies on
    /// AltStateContext passing the visual's rendered image. Genre and visual style lines are added
    /// only when those prompt fields are set.
    /// </summary>
    public static string BuildAlternateStatePrompt(AIVisualObject visual, string stateDescription, GamePrompt fullPrompt)
    {
        string prompt =
            $"The attached image shows '{visual.VisualName}'. Render the SAME object but visually transformed to its new state: {stateDescription}. " +
            $"The base object ('{visual.VisualName}') must remain the primary, recognizable subject — the state change modifies its appearance, it does not replace it with something else. " +
            $"Keep the same art style, colors, materials, and proportions — only change what the new state requires. " +
            $"Alone on a blank white background, in the same isometric side angle view as the original.\n";
        if (fullPrompt.GameFictionGenre != FictionGenre.None)
            prompt += $"Use a genre style of '{fullPrompt.GameFictionGenre.DisplayName()}'.\n";
        if (fullPrompt.GameVisualStyle.IsSet())
            prompt += $"Render it in a '{fullPrompt.GameVisualStyle}' visual style.\n";
        prompt += $"The dimensions of the object (in meters) should be around {visual.Size.ToStringPretty()} (just for reference, do not draw lines showing the dimension, only the object itself).\n";
        prompt += $"Original appearance: {visual.VisualDescription}\n";
        prompt += $"New state: {stateDescription}\n";
        prompt += $"Do not render the room, or any other objects besides '{visual.VisualName}'! ";
        prompt += $"Do not render anything coming out of it or floating around it, no speech bubbles or effects.\n";

        return prompt;
    }

    /// <summary>
    /// Saves the cleaned mesh only when it did not come from the asset library and has bytes.
    /// Otherwise null is stored at the index, so the state counts as unset again. The image path is
    /// always recorded.
    /// </summary>
    public static void SaveAltMeshResult(CleanedMeshGenerationResult altResult, AltStateContext ctx, AIVisualObject visual, int stateIndex)
    {
        string altModelPath = null;
        if (!altResult.FromAssetLibrary && altResult.MeshBytes is { Length: > 0 })
        {
            var meta = ctx.MeshMetadata;
            var cleaning = altResult.CleaningResult;
            // Cleaning results are written into the context's MeshMetadata instance itself, which
            // is then saved with the mesh bytes.
            meta.indexOfFront = cleaning.frontViewIndex;
            meta.indexOfWallMountingSide = cleaning.wallViewIndex;
            meta.minimumSize = cleaning.minimumSize;
            meta.maximumSize = cleaning.maximumSize;
            meta.generationIsCorrect = cleaning.generationIsCorrect;
            meta.generationProblems = cleaning.generationProblems;
            DreamFile.Save(altResult.MeshBytes, meta);
            altModelPath = meta.assetPath;
        }
        // Padding makes the index valid before assignment; for example, stateIndex 2 on an empty
        // list adds three nulls.
        PadList(visual.AlternateStateMeshSpecifiers, stateIndex);
        visual.AlternateStateMeshSpecifiers[stateIndex] = altModelPath;
        PadList(visual.AlternateStateRenderedImagePaths, stateIndex);
        visual.AlternateStateRenderedImagePaths[stateIndex] = ctx.ImageAssetPath;
    }

    /// <summary>
    /// Appends nulls until Count exceeds index; does nothing if the list is already long enough.
    /// </summary>
    private static void PadList(List<string> list, int index)
    {
        while (list.Count <= index)
            list.Add(null);
    }

    /// <summary>
    /// Per-state holder of the asset paths, mesh metadata and reference image, plus the two
    /// pipeline callbacks that share keyword state.
    /// </summary>
    public class AltStateContext
    {
        private readonly ImageData referenceImage;
        /// <summary>
        /// Set by TextToImage and read by ImageToMesh.
        /// </summary>
        private List<string> imageKeywords;

        public readonly AIVisualObject Visual;
        public readonly string ImageAssetPath;
        public readonly AssetMetadata MeshMetadata;

        public AltStateContext(AIVisualObject visual, string prompt, string description, ImageData referenceImage,
            int stateIndex = 0)
        {
            this.Visual = visual;
            this.referenceImage = referenceImage;

            // Index 0 gets "_alt" and index 2 gets "_alt_2", so each state has its own image and
            // mesh paths.
            string suffix = stateIndex == 0 ? "_alt" : $"_alt_{stateIndex}";
            ImageAssetPath = GamePersistenceUtils.BuildAssetPath(
                "Objects",
                FileUtils.FileFriendlyName(visual.Category) + "/" + FileUtils.FileFriendlyName(visual.Name) + suffix + ".jpg");

            string meshAssetPath = GamePersistenceUtils.BuildAssetPath(
                "Objects",
                FileUtils.FileFriendlyName(visual.Category) + "/" + FileUtils.FileFriendlyName(visual.Name) + suffix + ".glb");
            MeshMetadata = AssetMetadataBuilder.BuildBase(meshAssetPath, visual.Name, visual.Category,
                null, visual.ObjectType.ToString(), description, prompt);
            MeshMetadata.imagePath = ImageAssetPath;
            MeshMetadata.quality = "1";
        }

        /// <summary>
        /// Generates the state image from the reference image and prompt text, saves it under
        /// ImageAssetPath with its own metadata, and returns the texture.
        /// </summary>
        public async Task<ImageData> TextToImage(string text, Action<float, string> setProgress, bool forceGen)
        {
            var imageMetadata = AssetMetadataBuilder.BuildBase(
                ImageAssetPath,
                Visual.Name,
                Visual.Category,
                mediaCategory: null,
                Visual.ObjectType.ToString(),
                Visual.VisualDescription,
                text);
            imageMetadata.imagePath = ImageAssetPath;
            imageMetadata.quality = "512";

            // With no rendered image on the visual, generation runs without reference images.
            var refImages = referenceImage == null ? null : new List<ImageData> { referenceImage };
            var images = await AISwitchboard.Obj.MeshInputImageGenerator.GenerateImages(refImages,
                "Objects",
                FileUtils.FileFriendlyName(Visual.Category), 
                512,
                forceGenerate: true,
                outputData: null,
                ignoreSimilarCache: false,
                text, 
                Visual.Name, 
                ImageAssetPath, null);
            var generated = images?.FirstOrDefault();
            // The metadata keywords are set only when non-empty, but imageKeywords takes whatever
            // the first image carried, including null.
            if (generated.HasValue && generated.Value.Keywords != null && generated.Value.Keywords.Any())
                imageMetadata.keywords = generated.Value.Keywords;
            imageKeywords = generated?.Keywords;
            // Bytes are saved only when present, while the texture is still returned from the
            // generated image.
            if (generated.HasValue && generated.Value.ImageBytes != null && generated.Value.ImageBytes.Length > 0)
                DreamFile.Save(generated.Value.ImageBytes, imageMetadata);
            // Null when no image was generated, so the pipeline retries the image.
            return generated?.Texture;
        }

        public async Task<ModelGenerationResult> ImageToMesh(ImageData image, Action<float, string> setProgress, bool forceGen)
        {
            // Uses keywords from the last TextToImage call; they stay null if that call found none
            // or never ran.
            MeshMetadata.keywords = imageKeywords;
            return await AISwitchboard.Obj.ObjectMeshGenerator.ImageToGameObject(image, setProgress,
                GenerationFlags.None, MeshMetadata.category, MeshMetadata.assetName, MeshMetadata.assetPath);
        }
    }
}
