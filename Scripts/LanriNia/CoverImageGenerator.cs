/*
 * Produces a story's cover image and, when possible, an animated cover video, reusing saved assets
 * unless config flags ask for regeneration. CreateAnimatedCoverImage is the entry point: it gets
 * game.CoverImage from CreateCoverImage or a cached file, starts the optional UI-atlas restyle
 * without awaiting it, then decides whether to animate that image into a six-second video.
 * CreateCoverImage asks the LLM for an image prompt and picks reference visuals within the
 * generator's input-image limit. It waits up to a minute for character renders, generates the
 * image, and burns the title in locally when the provider cannot render text, using a style that
 * GenerateTitleStyle fetches concurrently. Results are written onto the shared AIGameDefinition,
 * and OnGameDefGeneratedOrUpdated is invoked after a new image or video is produced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AILib;
using Backend;
using PelnoRo;
using static PelnoRo.CoreServices;
using PelnoRo.Models;
using Utils;
using File = System.IO.File;

namespace LanriNia
{
    public static class CoverImageGenerator
    {
        /// <summary>
        /// Receives the finished cover image; RestyleUIAtlas calls it only when UIStyle providers
        /// exist at the active quality level, and does nothing when it is null.
        /// </summary>
        public static Func<ImageData, Task>? OnRestyleUIAtlas;

        /// <summary>
        /// With RegenerateCoverVideo off, the image always goes through CreateCoverImage, which may
        /// still reuse a saved image. With it on, the game's recorded CoverImagePath is loaded from
        /// the cache root if that file exists, so the video is regenerated from the same picture
        /// instead of a new one.
        /// </summary>
        public static async Task CreateAnimatedCoverImage(AIGameDefinition game,
            List<AIVisualCharacter> characters)
        {
            // The tracker is disposed at method exit, so this timing covers the video stage as
            // well as the image stage.
            using var assets = GenerationTimingTracker.Track("Cover Image", "Assets");
            // In None mode nothing is created, loaded or restyled, and CoverImage and
            // CoverVideoPath keep whatever values they already had.
            if (GameConfig.Obj.TitleMode == TitleMediaMode.None)
            {
                return;
            }

            bool regenerateCoverVideo = GameConfig.Obj.RegenerateCoverVideo;
            // The same file-friendly title names both the .jpg and the .mp4, which keeps a cover
            // image and its video paired by story title.
            string coverName = FileUtils.FileFriendlyName(game.StoryBrief.StoryTitle);
            if (!regenerateCoverVideo)
            {
                await CreateCoverImage(game, characters, coverName).Track("CreateCoverImage");
            }
            else if (game.CoverImagePath.IsSet())
            {
                // CoverImagePath is treated as relative to the generation cache root; Path.Combine
                // returns it unchanged if it is already rooted.
                string cachedCoverPath = Path.Combine(PathLocations.GenerationCacheRoot, game.CoverImagePath);
                if (File.Exists(cachedCoverPath))
                {
                    game.CoverImage = ImageProcessor.LoadFromPath(cachedCoverPath);
                }
                else
                {
                    await CreateCoverImage(game, characters, coverName).Track("CreateCoverImage");
                }
            }
            else
            {
                await CreateCoverImage(game, characters, coverName).Track("CreateCoverImage");
            }

            // Restyling needs a loaded image and at least one UIStyle provider; otherwise it is
            // skipped without any message.
            var activeProviders = AISwitchboard.Obj.Config.GetProviders(MediaCategory.UIStyle, SwitchboardConfigExtensions.ActiveQualityLevel);
            if (game.CoverImage != null && activeProviders.Count > 0)
            {
                // Not awaited, so restyling runs alongside the video checks and generation below.
                RestyleUIAtlas(game.CoverImage).Forget();
            }

            // Both paths are rebuilt here; the image path must match the one CreateCoverImage
            // saves to, because the video metadata links back to it.
            string coverVideoPath = GamePersistenceUtils.BuildAssetPath("Cover Video", $"{coverName}.mp4");
            string coverImagePath = GamePersistenceUtils.BuildAssetPath("Cover Image", $"{coverName}.jpg");

            // Skip video generation if video already exists and we're not regenerating
            bool skipVideoGeneration = false;
            // A saved video is reused unless RegenerateCoverVideo or RegenerateCoverImage is set.
            // Its game path is recorded even though it is not loaded here.
            if (!regenerateCoverVideo && !GameConfig.Obj.RegenerateCoverImage)
            {
                // Only a non-empty byte array counts as an existing video; the second tuple value
                // is ignored.
                var (existingVideo, _) = await DreamFile.Load(coverVideoPath).Track("Load CoverVideo");
                if (existingVideo != null && existingVideo.Length > 0)
                {
                    game.CoverVideoPath = coverVideoPath;
                    skipVideoGeneration = true;
                }
            }

            // This runs after the saved-video check, so in StaticImage mode a previously saved
            // video still gets its path recorded on the game.
            if (!skipVideoGeneration && GameConfig.Obj.TitleMode == TitleMediaMode.StaticImage)
            {
                skipVideoGeneration = true;
            }

            // Check if video generation is possible before attempting
            if (!skipVideoGeneration)
            {
                var videoProviders = AISwitchboard.Obj.Config.GetProviders(MediaCategory.CoverVideo, SwitchboardConfigExtensions.ActiveQualityLevel);
                // No provider at the active quality level means the video is silently skipped
                // rather than failing.
                if (videoProviders.Count == 0)
                {
                    skipVideoGeneration = true;
                }
            }

            if (!skipVideoGeneration)
            {
                using var video = GenerationTimingTracker.TrackSubTask("Cover Image", "Video");

                string videoPrompt = "Animate the image so that all of the characters are moving or doing an action, the objects in the scene are animated, and the effects and lighting are dynamic. The title text in the image should remain fully visible, legible, and in its original position throughout every frame of the video. Do not generate any audio or sound.";

                var videoMetadata = AssetMetadataBuilder.BuildBase(
                    coverVideoPath, coverName, "Cover Video", MediaCategory.CoverVideo, "Cover Video",
                    game.StoryBrief.StoryTitle, videoPrompt);
                videoMetadata.imagePath = coverImagePath;
                // These metadata values describe the same clip as VideoDuration.SixSeconds and
                // VideoResolution.HD720 below, so change them together.
                videoMetadata.duration = 6.0;
                videoMetadata.quality = "720";

                var videoOptions = new VideoGenerationOptions
                {
                    Prompt = videoPrompt,
                    AssetPath = videoMetadata.assetPath,
                    Duration = VideoDuration.SixSeconds,
                    Resolution = VideoResolution.HD720,
                    AspectRatio = VideoAspectRatio.Landscape16x9,
                    GenerateAudio = false
                };

                // The cover image is passed for both image parameters; the null-forgiving
                // operators assume an image was produced or loaded above.
                byte[] coverVideo = await AISwitchboard.Obj.VideoGenerator.GenerateVideoAdvanced(
                    game.CoverImage!, game.CoverImage!, videoOptions)
                    .Track("GenerateCoverVideo");
                // A null or empty result leaves CoverVideoPath as it was, saves nothing and raises
                // no event or exception.
                if (coverVideo != null && coverVideo.Length > 0)
                {
                    DreamFile.Save(coverVideo, videoMetadata, localOnly: false);
                    game.CoverVideoPath = coverVideoPath;
                    AIGameDefinition.OnGameDefGeneratedOrUpdated.Invoke(game);
                }
            }
        }

        /// <summary>
        /// Reuses a saved cover image unless RegenerateCoverImage is set; otherwise builds a
        /// prompt, chooses reference visuals, generates the image, optionally burns in the title,
        /// saves it and records its path on the game.
        /// </summary>
        private static async Task CreateCoverImage(AIGameDefinition game, List<AIVisualCharacter> characters,
            string coverName)
        {
            string coverImagePath = GamePersistenceUtils.BuildAssetPath("Cover Image", $"{coverName}.jpg");
            // An early return here skips every LLM and image-generation call, and also leaves
            // TitleStyle and IsCoverPriority untouched.
            if (!GameConfig.Obj.RegenerateCoverImage)
            {
                var (existingData, _) = await DreamFile.Load(coverImagePath).Track("Load CoverImage");
                if (existingData != null && existingData.Length > 0)
                {
                    game.CoverImage = ImageProcessor.LoadFromBytes(existingData);
                    game.CoverImagePath = coverImagePath;
                    return;
                }
            }

            // Decides where the title comes from: rendered by the image provider inside the
            // picture, or drawn onto the finished image later by BurnTitleText.
            bool canGenerateText = AISwitchboard.Obj.CanCategoryGenerateText(MediaCategory.CoverImage);

            Task? titleStyleTask = null;
            if (!canGenerateText)
            {
                // Started before prompt building so the style LLM call overlaps the prompt and
                // image work; it is awaited only just before the title is drawn.
                titleStyleTask = GenerateTitleStyle(game);
            }

            string coverPrompt;
            List<AIVisualBase> allVisuals, objectsToInclude;
            using (var prompt = GenerationTimingTracker.TrackSubTask("Cover Image", "Prompt"))
            {
                string coverPromptRequest = "Now create a prompt for an exciting, dynamic cover image for this story, featuring the characters and objects in the story, and the specific objects you chose too:\n" +
                                            TextUtils.ToStringPretty(game.StoryBrief) + "\n";
                coverPromptRequest +=
                    "Pose them in a dynamic and exciting way in the image, an action shot (dont put them in their T poses).\n";
                coverPromptRequest +=
                    "Do NOT describe specific clothing or outfits for any character — reference images will define their appearance. Describe characters by name, role, and action only.\n";
                coverPromptRequest +=
                    "Use a low camera angle so characters and action fill the lower portion of the frame, leaving the upper edge of the image as continuous sky or atmosphere that flows naturally from the scene (no hard dividing line or separate strip).\n";
                coverPromptRequest +=
                    "The image should contain no text, titles, or lettering of any kind — not even stylized or decorative text.\n";
                coverPromptRequest += "Return just the prompt, no other text.";

                // The LLM's reply becomes the base prompt, and the instructions below are appended
                // to it.
                coverPrompt = await LLMDefault.Instance.Get<string>(coverPromptRequest, "Cover Image Prompt Generation");

                if (canGenerateText)
                {
                    coverPrompt +=
                        "\nCRITICAL: The image MUST include the following title text EXACTLY as written, character for character, with no changes, no paraphrasing, no rewording, and no creative reinterpretation: '" +
                        game.StoryBrief.StoryTitle +
                        "'. Render this exact title towards the top of the image in large, stylized text. Do NOT substitute synonyms, shorten the title, or generate a different title. The title must read exactly: '" +
                        game.StoryBrief.StoryTitle + "'.";
                }
                else
                {
                    // Rewrites each occurrence of the exact phrase the LLM may have echoed; for
                    // example "no text" becomes "absolutely no text". If the phrase is absent,
                    // nothing changes.
                    coverPrompt = coverPrompt.Replace("no text", "absolutely no text");
                }

                coverPrompt +=
                    "\nUse the attached images as the authoritative reference for each character's and object's appearance. " +
                    "The reference images define exactly what each character looks like — their clothing, style, colors, and accessories as shown in the image take priority over any text description above. Make sure to use each character exactly once. You don't need to keep the exact reference images intact, rerender them into the scene at a pose or angle that makes sense.";
                coverPrompt += "\n\nGenerate this image in a landscape orientation (wider than tall, roughly 16:9 to 2:1) suitable for a book or game cover.";

                if (!canGenerateText)
                {
                    coverPrompt +=
                        "\nThe image should contain absolutely no text, titles, words, letters, numbers, symbols, lettering, writing, watermark, or signature marks of any kind. No text at all.";
                }

                int maxImages = AISwitchboard.Obj.CoverImageGenerator.MaxInputImages;
                int characterCount = game.Characters.Count();
                // Characters get the reference slots first. For example, MaxInputImages 6 with 4
                // characters leaves 2 for objects; 7 characters gives Max(0, -1) = 0, so no object
                // query is made.
                int objectBudget = Math.Max(0, maxImages - characterCount);

                objectsToInclude = new List<AIVisualBase>();
                if (objectBudget > 0)
                {
                    string objectListPrompt = $"Return a list of up to {objectBudget} of any of the following objects that were referenced in the prompt or are important enough they should be shown in the cover image to set the scene:\n";
                    objectListPrompt += TextUtils.NewlineList(
                        game.StoryElements.Where(x => x.Visual is AIVisualObject)
                            .Select(o => o.Visual.Name + " (" + o.Visual.Description + ")"));
                    var objectsToIncludeResult =
                        await LLMDefault.Instance.Get<Utils.StringList>(objectListPrompt, "Object Selection for Cover Image");
                    // Elements are kept when their visual name exactly matches an item the LLM
                    // returned, in StoryElements order rather than the LLM's order, capped at the
                    // object budget.
                    objectsToInclude.AddRange(game.StoryElements.Where(o => objectsToIncludeResult.Items.Contains(o.Visual.Name)).Select(o => o.Visual).Take(objectBudget));
                }

                // Characters come first, so Take(maxImages) drops objects before characters; with
                // 8 characters and a limit of 6, only the first 6 characters are kept.
                allVisuals = game.Characters.Cast<AIVisualBase>().Concat(objectsToInclude).Take(maxImages).ToList();

                foreach (AIVisualBase visual in allVisuals)
                {
                    // This flag is set on the shared visual objects themselves, before the render
                    // wait, so it applies even to visuals later dropped for lacking an image.
                    visual.IsCoverPriority = true;
                }
            }

            using (var _ = GenerationTimingTracker.TrackSubTask("Cover Image", "Ref Wait"))
            {
                // The variable is reused to hold only the characters; objects are not waited on,
                // and any without a rendered image are simply dropped below.
                objectsToInclude = allVisuals.Where(o => o is AIVisualCharacter).ToList();

                // Wait for characters' renders to complete, with a generous timeout
                DateTime timeout = DateTime.UtcNow.AddSeconds(60);

                // Polls every 500 ms for up to 60 seconds, about 120 checks, and exits as soon as
                // every character has a rendered image path.
                while (!objectsToInclude.All(o => o.RenderedImagePath.IsSet()) && DateTime.UtcNow < timeout)
                {
                    await Task.Delay(500);
                }

                // A timeout only logs the pending names; generation continues with whichever
                // references are ready.
                if (!objectsToInclude.All(o => o.RenderedImagePath.IsSet()))
                {
                    Logger.LogWarning("[CoverImage] Timeout waiting for character images. Pending: " +
                        String.Join(", ", objectsToInclude.Where(o => !o.RenderedImagePath.IsSet()).Select(o => o.VisualName)));
                }

                // Only send visuals that actually have rendered images
                allVisuals = allVisuals.Where(o => o.RenderedImagePath.IsSet()).ToList();
            }

            using var gen = GenerationTimingTracker.TrackSubTask("Cover Image", "Generation");

            var visualsWithPrompts = allVisuals.Select(o =>
            {
                return new ImageWithPrompt()
                {
                    Image = o.RenderedImage,
                    Prompt = "This is '" + o.VisualName + "'. Use this image as the sole reference for their appearance."
                };
            }).ToList();

            // A visual can have a rendered path but no loaded image; such entries are dropped
            // here, so toSend.Count can be lower than allVisuals.Count.
            var toSend = visualsWithPrompts.Where(x => x.Image != null).ToList();

                var coverImageMetadata = AssetMetadataBuilder.BuildBase(
                    coverImagePath, coverName, "Cover Image", MediaCategory.CoverImage, assetDescription: game.StoryBrief.StoryTitle,
                    prompt: coverPrompt);
                coverImageMetadata.imagePath = coverImagePath;
                coverImageMetadata.quality = "1024";

                var generatedImages = await AISwitchboard.Obj.CoverImageGenerator
                .GenerateImagesWithPrompts(toSend, "Images", "Cover Image", 512, true, OutputData.Widescreen, prompt: coverImageMetadata?.prompt,
                    assetName: coverImageMetadata?.assetName, assetPath: coverImageMetadata?.assetPath)
                .Track("GenerateCoverImage");

            // Throwing here means no image is saved and CoverImagePath is not changed. The message
            // lists providers, references sent against selected (for example "3/4") and the prompt
            // cut to 300 characters plus an ellipsis.
            if (generatedImages == null || !generatedImages.Any())
                {
                    string providersTried = string.Join(", ", AISwitchboard.Obj.Config.GetProviders(MediaCategory.CoverImage, SwitchboardConfigExtensions.ActiveQualityLevel));
                    string truncatedPrompt = coverPrompt.Length > 300 ? coverPrompt.Substring(0, 300) + "…" : coverPrompt;
                    string errorMsg =
                        "Cover image generation returned no results. " +
                        $"Providers tried: [{providersTried}] | ref images sent: {toSend.Count}/{allVisuals.Count} | " +
                        $"canGenerateText: {canGenerateText} | prompt: {truncatedPrompt}";
                    AIDebugLogger.LogError("[CoverImage] " + errorMsg);

                    throw new Exception(errorMsg);
                }

                // Only the first generated image is used; any others are discarded.
                var firstResult = generatedImages.First();

                // Keywords are attached to the metadata only when the provider returned some.
                if (firstResult.Keywords != null && firstResult.Keywords.Any())
                {
                    coverImageMetadata.keywords = AssetLibraryProvider.BuildKeywords(
                firstResult.Keywords, coverPrompt,
                category: "Cover Image", assetName: coverImageMetadata.assetName);
                }
            game.CoverImage = firstResult.Texture;

            // The title is drawn locally only when the provider was told to leave text out and an
            // image actually came back.
            if (!canGenerateText && game.CoverImage != null)
            {
                // Awaiting here guarantees GenerateTitleStyle has finished writing TitleStyle; a
                // null style falls back to the default with white fill, black outline and
                // thickness 0.2.
                await titleStyleTask!;
                var titleStyle = game.TitleStyle ?? new TitleTextStyle
                {
                    Font = TitleFont.GameFont,
                    PrimaryColor = "#FFFFFF",
                    OutlineColor = "#000000",
                    OutlineThickness = 0.2f
                };

                // AllCaps uppercases with the invariant culture, so the result does not depend on
                // the machine's locale.
                string titleText = titleStyle.AllCaps
                    ? game.StoryBrief.StoryTitle.ToUpperInvariant()
                    : game.StoryBrief.StoryTitle;

                game.CoverImage = ImageProcessor.BurnTitleText(
                    game.CoverImage,
                    titleText,
                    titleStyle.FontResourcePath,
                    titleStyle.PrimaryColor ?? "#FFFFFF",
                    titleStyle.OutlineColor ?? "#000000",
                    titleStyle.OutlineThickness,
                    titleStyle.CharacterSpacing);

                // Re-encoded at JPEG quality 95 so the saved file contains the burned-in title;
                // otherwise the provider's original bytes are saved.
                firstResult.ImageBytes = ImageProcessor.EncodeToJPG(game.CoverImage, 95);
            }

            // CoverImagePath is assigned below whether or not bytes were saved here.
            if (firstResult.ImageBytes != null && firstResult.ImageBytes.Length > 0)
            {
                DreamFile.Save(firstResult.ImageBytes, coverImageMetadata, localOnly: false);
            }

            game.CoverImagePath = coverImagePath;

            AIGameDefinition.OnGameDefGeneratedOrUpdated.Invoke(game);
        }

        /// <summary>
        /// Runs the restyle callback inside its own timing scope so it is tracked separately from
        /// the cover work that started it.
        /// </summary>
        private static async Task RestyleUIAtlas(ImageData coverImage)
        {
            using var ui = GenerationTimingTracker.Track("UI Style", "UI");
            if (OnRestyleUIAtlas != null)
            {
                await OnRestyleUIAtlas.Invoke(coverImage);
            }
        }

        /// <summary>
        /// Asks the LLM for a TitleTextStyle from the title, tone, atmosphere and theme; Overview
        /// may be null, in which case those lines are blank.
        /// </summary>
        private static async Task GenerateTitleStyle(AIGameDefinition game)
        {
            string prompt =
                $"Choose the best title text styling for this game's cover screen.\n" +
                $"Title: \"{game.StoryBrief.StoryTitle}\"\n" +
                $"Tone: {game.StoryBrief.Tone}\n" +
                $"Atmosphere: {game.StoryBrief.Overview?.Atmosphere}\n" +
                $"Theme: {game.StoryBrief.Overview?.Theme}\n" +
                $"Pick a font and style that captures the mood. Readability is the top priority — the text is overlaid on a busy cover image, so keep colors bright and high-contrast, spacing conservative, and outlines thin.";
            // The result is written to the shared game object, where CreateCoverImage reads it
            // after awaiting this task.
            game.TitleStyle = await LLMDefault.Instance.Get<TitleTextStyle>(prompt, "Title Text Style Generation");
        }
    }
}
