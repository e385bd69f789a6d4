/*
 * Generates a 3D mesh asset for each game element whose visual is an AIVisualObject, running one
 * task per object concurrently and collecting the non-null results. Each object's prompt is built
 * from its visual fields plus the game prompt's genre and visual style, then handed with a
 * per-object context to the pipeline, whose callbacks first render an input image and then turn it
 * into a mesh. When a freshly generated mesh comes back, the cleaning output is copied into the
 * mesh metadata and the mesh is saved with it. Each visual's GenerationStatus moves from
 * InProgress to Completed or Failed as its task ends.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AILib;
using Backend;
using PelnoRo;
using static PelnoRo.CoreServices;
using PelnoRo.Models;
using Utils;
using static PelnoRo.FileUtils;
using static TextUtils;

namespace LanriNia
{
    public class ObjectGenerator
    {
        //Singleton
        public static ObjectGenerator Obj { get; set; } = new ObjectGenerator();

        public GenerationPipeline Pipeline { get; } = new GenerationPipeline();
        /// <summary>
        /// Holds only non-null results, appended as each task finishes, so the order follows
        /// completion rather than element order.
        /// </summary>
        public List<CleanedMeshGenerationResult> GeneratedResults { get; } = new List<CleanedMeshGenerationResult>();
        
        /// <summary>
        /// Tasks from the latest StartObjectGenerationTasks call; the list is cleared at the start
        /// of each call and awaited together at its end.
        /// </summary>
        List<Task<CleanedMeshGenerationResult>> activeTasks = new List<Task<CleanedMeshGenerationResult>>();

        //Actual generation

        public async Task StartObjectGenerationTasks(GamePrompt fullPrompt, AIGameDefinition game)
        {
            using var _ = GenerationTimingTracker.Track("Object Generation", "Assets");
            // Clearing both lists first keeps results from an earlier run out of this one; a
            // direct GenerateSingleObject call outside a run still appends to GeneratedResults.
            GeneratedResults.Clear();
            activeTasks.Clear();

            // Only inspiration images flagged as showing locations and actually holding an image
            // are kept; the list is built once here and shared by every object task.
            var roomImages = fullPrompt.Inspiration.InspirationImages
                .Where(x => x.ContainsLocations && x.Image != null)
                .Select(x => x.Image)
                .ToList();

            // ToList snapshots the matching elements before any task starts, and each task is
            // started without being awaited, so all objects generate concurrently.
            foreach (var element in game.AllElements.Where(x => x.Visual is AIVisualObject).ToList())
            {
                var visual = element.Visual as AIVisualObject;
                var task = GenerateSingleObject(fullPrompt, visual, element.Story, roomImages);
                activeTasks.Add(task);
            }

            // If any object task throws, WhenAll rethrows only after every task has finished, and
            // results from the successful tasks are already in GeneratedResults.
            await Task.WhenAll(activeTasks).Track("All Objects");
        }

        public async Task<CleanedMeshGenerationResult> GenerateSingleObject(GamePrompt fullPrompt, AIVisualObject visual, AIStoryElementBase story, List<ImageData> roomImages = null)
        {
            using var _ = GenerationTimingTracker.Track("Object: " + visual.VisualName, "Visuals");

            // Only a null argument triggers the same filter as the batch path; an empty list
            // passed in is kept, so no room images are used.
            roomImages ??= fullPrompt.Inspiration.InspirationImages
                .Where(x => x.ContainsLocations && x.Image != null)
                .Select(x => x.Image)
                .ToList();

            visual.GenerationStatus = VisualGenerationStatus.InProgress;

            try
            {
                var result = await DoGenerateObject(fullPrompt, visual, story, roomImages);

                // A null result counts as a failure without an exception; the catch below also
                // marks Failed, logs the error and rethrows it to the caller.
                visual.GenerationStatus = result != null ? VisualGenerationStatus.Completed : VisualGenerationStatus.Failed;

                if (result != null) GeneratedResults.Add(result);

                return result;
            }
            catch (System.Exception ex)
            {
                visual.GenerationStatus = VisualGenerationStatus.Failed;
                Logger.LogError($"[ObjectGenerator] GenerateSingleObject FAILED: '{visual.Name}' - {ex.ToStringPretty()}");
                throw;
            }
        }

        async Task<CleanedMeshGenerationResult> DoGenerateObject(GamePrompt fullPrompt, AIVisualObject visual, AIStoryElementBase story, List<ImageData> roomImages)
        {
            // BuildPrompt may raise visual.SizeY for small statues, so it has to run before the
            // context copies the visual's fields and before the prompt is stored on the visual.
            var prompt = BuildPrompt(visual, fullPrompt);
            visual.ImageGenPrompt = prompt;

            // The context computes the image and mesh asset paths and the base mesh metadata; its
            // TextToImage and ImageToMesh methods are passed to the pipeline as the two generation
            // steps.
            var ctx = new ObjectGenerationContext(visual, prompt, roomImages);

            // The skip flags follow the configured object mesh generator: image generation is
            // skipped when it needs no input image, and cleaning is skipped when it needs none.
            var director = new GenerationRequest
            {
                Title = visual.VisualName,
                Prompt = prompt,
                IsCharacter = false,
                SkipImageGeneration = !AISwitchboard.Obj.ObjectMeshGenerator.RequiresInputImage,
                SkipCleaning = !AISwitchboard.Obj.ObjectMeshGenerator.RequiresCleaning,
                Metadata = ctx.MeshMetadata,
                Visual = visual,
                TooltipText = $"Prompt:\n{prompt}\n\nVisual:\n{visual.ToStringPretty()}"
            };

            var result = await Pipeline.Generate(
                director,
                textToImage: ctx.TextToImage,
                imageToMesh: ctx.ImageToMesh
                ).Track("Pipeline: " + visual.VisualName);

            if (result is not null)
            {
                // MeshPath is set for any non-null result, including asset library hits, to the
                // path computed by the context.
                visual.MeshPath = ctx.MeshMetadata.assetPath;

                // Metadata is updated and the mesh saved only for a freshly generated mesh with
                // bytes; a result taken from the asset library is not saved again.
                if (!result.FromAssetLibrary && result.MeshBytes is { Length: > 0 })
                {
                    var cleanResult = result.CleaningResult;
                    ctx.MeshMetadata.indexOfFront = cleanResult.frontViewIndex;
                    ctx.MeshMetadata.indexOfWallMountingSide = cleanResult.wallViewIndex;
                    ctx.MeshMetadata.minimumSize = cleanResult.minimumSize;
                    ctx.MeshMetadata.maximumSize = cleanResult.maximumSize;
                    ctx.MeshMetadata.generationIsCorrect = cleanResult.generationIsCorrect;
                    ctx.MeshMetadata.generationProblems = cleanResult.generationProblems;
                    DreamFile.Save(result.MeshBytes, ctx.MeshMetadata, false);
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the image prompt in one of two forms: with DescriptionInPicture set, it asks to
        /// isolate and restyle that object from the supplied picture; otherwise it asks for an
        /// imagined object by its visual name. It also changes the visual: a Statue or Sculpture
        /// with SizeY 0.8 gets SizeY 1.5 and an extra pedestal line, while one with SizeY 1.3 is
        /// left as it is.
        /// </summary>
        internal static string BuildPrompt(AIVisualObject visual, GamePrompt fullPrompt)
        {
            string prompt;
            if (visual.DescriptionInPicture.IsSet())
            {
                prompt = $"Render an isolated view of the object '{visual.DescriptionInPicture}' in this picture, alone with NO background (blank white, no other objects, do not include the original picture!), in an isometric side angle view.\n";
                if (fullPrompt.GameFictionGenre != FictionGenre.None)
                    prompt += $"Reimagine it to fit in the genre style '{fullPrompt.GameFictionGenre.DisplayName()}', while keeping its existing unique characteristics and layout, so it stays somewhat recognizable to the original.\n";
                if (fullPrompt.GameVisualStyle.IsSet())
                    prompt += $"Render it in a '{fullPrompt.GameVisualStyle}' visual style.\n";
            }
            else
            {
                prompt = $"Render an isolated view of an imagined '{visual.VisualName}', alone on a blank white background, in an isometric side angle view.\n";
                if (fullPrompt.GameFictionGenre != FictionGenre.None)
                    prompt += $"Use a genre style of '{fullPrompt.GameFictionGenre.DisplayName()}'.\n";
                if (fullPrompt.GameVisualStyle.IsSet())
                    prompt += $"Render it in a '{fullPrompt.GameVisualStyle}' visual style.\n";
            }

            const float smallStatueHeight = 1.5f;
            // The 1.25 threshold is below the 1.5 target, so an object already raised to 1.5 by an
            // earlier call is not treated as small again.
            var isSmallStatue = (visual.ObjectType == ObjectType.Statue || visual.ObjectType == ObjectType.Sculpture) && visual.SizeY < 1.25f;
            if (isSmallStatue)
                visual.SizeY = smallStatueHeight;

            prompt += $"The dimensions of the object (in meters) should be around {visual.Size.ToStringPretty()} (just for reference, do not draw lines showing the dimension, only the object itself).\n";

            var normalDescription = visual.ObjectType.GetNormalDescription(visual.ObjectMounting, ObjectTypeExtensions.GenOrCheck.Generate);
            // The guidance line is added only when the object type supplies a non-empty
            // description for its mounting.
            if (normalDescription != null && normalDescription.IsSet())
                prompt += $"When rendering this {visual.ObjectType.ToStringNoCamel()}, make sure:\n{normalDescription}";

            if (isSmallStatue)
                prompt += string.Format(" - This is a small statue, so it must include a tall pedestal or stand as part of the object, bringing the total height to roughly {0} meters so it displays at a natural viewing height.\n", smallStatueHeight);

            // The column height uses SizeY with at most one decimal, so 3.0 prints as "3" and 2.4
            // as "2.4".
            if (visual.ObjectType == ObjectType.Column)
                prompt += string.Format(" - This is a tall freestanding architectural column that spans floor-to-ceiling. Render it as a single slender vertical column roughly {0:0.#} meters tall - far taller than typical furniture - with a small footprint relative to its height. It must read as a full-height structural pillar, not a short pedestal or post.\n", visual.SizeY);

            prompt += " Description: " + visual.VisualDescription + "\n";

            // The note about multiple copies is added only in the picture-based case, since only
            // then does the input image show the room with all of its copies.
            if (visual.DescriptionInPicture.IsSet() && visual.CountInRoom > 1)
                prompt += "Note: There are multiple copies of this object in the room but you should only render one.\n";

            prompt += $"Do not render the room, or any other objects besides '{visual.VisualName}'! ";
            prompt += "Do not render anything coming out of it or floating around it, no speech bubbles or effects.\n";
            prompt += "The object should be in a static pose with no motion represented (no motion blur, action lines, or dynamic posing).\n";
            return prompt;
        }

        //We have to save the meshmetadata and image since GenerationPipeline only saves the final glb.
        class ObjectGenerationContext
        {
            /// <summary>
            /// Per-object state shared by the two pipeline callbacks; ImageKeywords is the only
            /// field they change, so ImageToMesh sees whatever TextToImage left in it.
            /// </summary>
            public readonly AIVisualObject Visual;
            public readonly string Prompt;
            public readonly string ImageAssetPath;
            public readonly string MeshAssetPath;
            public readonly AssetMetadata MeshMetadata;
            public readonly List<ImageData> RoomImages;
            public List<string> ImageKeywords;

            public ObjectGenerationContext(AIVisualObject visual, string prompt, List<ImageData> roomImages)
            {
                Visual = visual;
                Prompt = prompt;
                RoomImages = roomImages;
                ImageKeywords = visual.KeywordList;

                // Both paths are built from the same category and name and differ only in
                // extension, so two visuals with the same category and name map to the same files.
                ImageAssetPath = GamePersistenceUtils.BuildAssetPath(AssetType.Objects.ToString(), visual.Category.FileFriendlyName() + "/" + visual.Name.FileFriendlyName() + ".jpg");
                MeshAssetPath = GamePersistenceUtils.BuildAssetPath(AssetType.Objects.ToString(), visual.Category.FileFriendlyName() + "/" + visual.Name.FileFriendlyName() + ".glb");

                MeshMetadata = AILib.AssetMetadataBuilder.BuildBase(
                    assetPath: MeshAssetPath,
                    assetName: visual.Name,
                    category: visual.Category,
                    mediaCategory: MediaCategory.GlbModel,
                    mediaType: visual.ObjectType.ToString(),
                    assetDescription: visual.VisualDescription,
                    prompt: prompt,
                    keywords: visual.KeywordList);

                MeshMetadata.imagePath = ImageAssetPath;
                MeshMetadata.quality = "1";
            }

            /// <summary>
            /// Generates the mesh input image, saves it with its own metadata when bytes came back,
            /// and returns the first image's texture, or default when no image came back.
            /// </summary>
            public async Task<ImageData> TextToImage(string text, System.Action<float, string> setProgress, bool forceGen)
            {
                var imageMetadata = AILib.AssetMetadataBuilder.BuildBase(
                    assetPath: ImageAssetPath,
                    assetName: Visual.Name,
                    category: Visual.Category,
                    mediaCategory: MediaCategory.JpegImage,
                    mediaType: Visual.ObjectType.ToString(),
                    assetDescription: Visual.VisualDescription,
                    prompt: text,
                    keywords: ImageKeywords);

                imageMetadata.imagePath = ImageAssetPath;
                imageMetadata.quality = "512";

                // Room images are passed as input only for objects described within a picture;
                // otherwise the image comes from the text alone.
                var images = await AISwitchboard.Obj.MeshInputImageGenerator.GenerateImages(
                    inputImages: Visual.DescriptionInPicture.IsSet() ? RoomImages : null,

                    rootFolder: PelnoRo.AssetType.Objects.ToString(),
                    foldername: Visual.Category.FileFriendlyName(),
                    maxInputResolution: 512,
                    forceGenerate: forceGen,
                    outputData: null,
                    ignoreSimilarCache: false,
                    prompt: text,
                    assetName: Visual.Name,
                    assetPath: ImageAssetPath);

                var renderedImage = images?.FirstOrDefault();

                // Keywords from the rendered image replace the visual's own list only when there
                // are any, and ImageToMesh then builds the mesh metadata keywords from them.
                var keywords = renderedImage?.Keywords;
                if (keywords != null && keywords.Any())
                    ImageKeywords = keywords;

                imageMetadata.keywords = AssetLibraryProvider.BuildKeywords(ImageKeywords, text, Visual.Category, Visual.Name);

                if (renderedImage != null)
                {
                    if (renderedImage.Value.ImageBytes != null && renderedImage.Value.ImageBytes.Length > 0)
                        Backend.DreamFile.Save(renderedImage.Value.ImageBytes, imageMetadata);
                }

                // RenderedImagePath is set even when no image came back and nothing was saved.
                Visual.RenderedImagePath = imageMetadata.assetPath;

                // If no image came back, renderedImage is null and no texture is returned.
                if (renderedImage == null)
                    return default;
                return renderedImage.Value.Texture;
            }

            public async Task<ModelGenerationResult> ImageToMesh(ImageData image, System.Action<float, string> setProgress, bool forceGen)
            {
                // The metadata keywords are rebuilt here from the current ImageKeywords, so this
                // has to run after TextToImage has had a chance to replace them.
                MeshMetadata.keywords = AssetLibraryProvider.BuildKeywords(ImageKeywords, Prompt, Visual.Category, Visual.Name);

                var mergedDescription = Visual.VisualDescription + " " + Visual.Description;
                // A forced generation drops ConsultLibrary, so the generator is not asked to look
                // in the library; the visual's alpha mode flags are always added.
                var flags =
                    (forceGen ? GenerationFlags.None : GenerationFlags.ConsultLibrary) |
                    Visual.AlphaMode.ToFlags();

                // The keywords passed here are the visual's own list, while the rebuilt keywords
                // above stay in MeshMetadata, which DoGenerateObject saves with the mesh.
                var result = await AISwitchboard.Obj.ObjectMeshGenerator.ImageToGameObject(
                    image: image,
                    progress: setProgress,
                    flags: flags,
                    category: MeshMetadata.category,
                    assetName: MeshMetadata.assetName,
                    assetPath: MeshMetadata.assetPath,
                    description: mergedDescription,
                    assetType: MeshMetadata.assetType,
                    keywords: Visual.KeywordList,
                    keywordWeights: Visual.KeywordWeightMap,
                    identityKeywords: Visual.IdentityList);

                return result;
            }
        }
    }
}
