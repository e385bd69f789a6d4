using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using PelnoRo;
using PelnoRo.Models;
using UnityEngine;
using LanriNia;
using AIGame;
using AILib;
using Backend;

namespace GameLogic.Internal
{
    /// <summary>
    /// Renders and caches the media a choice cutscene will show: the full-frame scene image
    /// (Choices/&lt;StepName&gt;/choice.png) and narration lines for the choice prompt ("choice_title")
    /// and for each option with a Description ("choice_option_N_&lt;option&gt;"), spoken by the game
    /// narrator (StoryBrief.Intro.NarratorVoice). The pristine game's branches are filled in and
    /// then copied to the runtime step.
    /// </summary>
    internal static class ChoiceMediaRenderer
    {
        // Renders in progress, keyed by step name, so a second request for the same step
        // waits for the first instead of rendering again.
        static readonly Dictionary<string, UniTaskCompletionSource> activeRenders = new Dictionary<string, UniTaskCompletionSource>();

        public static async UniTask Render(AIStep step, AIGameDefinition pristineGame)
        {
            var branches = step.Branches;
            // Steps without branches are not choices, so there is nothing to render.
            if (branches == null) return;

            using var _ = Utils.AiPayloadBuilder.ScopeAsPostGeneration();

            // Resolve the authoritative branch + prompt from the pristine game.
            var pristineBranches = pristineGame?.Steps?.FirstOrDefault(s => s.Name == step.Name)?.Branches ?? branches;

            // Already rendered (or rendered by a pass that was still in progress)? Make sure every
            // asset is cached locally and copy the paths to the runtime branches.
            bool rendered = CutsceneRenderState.IsChoiceRendered(pristineBranches)
                && Backend.DreamFile.GetLocalPath(pristineBranches.CachedImagePath) != null;
            if (!rendered)
                rendered = await AwaitIfRendering(step.Name);
            if (rendered)
            {
                // Every asset is made sure to be cached locally before the paths are copied to the
                // runtime branches.
                await UniTask.WhenAll(pristineBranches.AllAssetPaths.Select(p => Backend.DreamFile.EnsureCached(p).AsUniTask()));
                SyncFromPristine(branches, pristineBranches);
                return;
            }

            // The check and this registration run with no await between them, so a second caller
            // on the same thread finds the entry.
            var completion = new UniTaskCompletionSource();
            activeRenders[step.Name] = completion;
            try
            {

            // The folder name here and the stored file path are both built from
            // FileFriendlyName(step.Name), so they stay consistent.
            var stepFolder = "Choices/" + FileUtils.FileFriendlyName(step.Name);

            // In parallel, then one save once both resolve (persist after the awaits, not in between).
            var imageTask = AssignImage(step, pristineBranches, stepFolder, pristineGame);
            var voicesTask = AssignNarrationVoices(pristineBranches, stepFolder, pristineGame);
            // The image and the narration write different fields of the pristine branches, so they
            // can run at the same time.
            await UniTask.WhenAll(imageTask, voicesTask);

            // Sync back to the runtime game.
            SyncFromPristine(branches, pristineBranches);

            // Persist the pristine game so the cached path references survive.
            Backend.GamePersistenceClient.PersistPristineGame();

            Debug.Log($"<color=lime>[ChoiceMediaRenderer] Rendered choice media for '{step.Name}'</color>");

            completion.TrySetResult();
            }
            catch (Exception ex)
            {
                // Waiting renders get the same exception, and it is rethrown so this caller sees
                // it too.
                completion.TrySetException(ex);
                throw;
            }
            finally
            {
                // The entry is removed even after a failure, so a later request starts a new
                // render.
                activeRenders.Remove(step.Name);
            }
        }

        /// <summary>
        /// If render for this step is already in-progress, await it. Returns false when no render
        /// was active (caller should render fresh); returns true when it finishes. Exceptions from
        /// the awaited render propagate to the caller.
        /// </summary>
        static async UniTask<bool> AwaitIfRendering(string stepName)
        {
            if (!activeRenders.TryGetValue(stepName, out var tcs)) return false;
            await tcs.Task;
            return true;
        }

        static void SyncFromPristine(StepBranches runtime, StepBranches pristine)
        {
            // When the runtime and pristine branches are one instance, copying would change
            // nothing.
            if (runtime == pristine) return; // same instance — nothing to sync
            runtime.CachedImagePath = pristine.CachedImagePath;
            runtime.CachedVideoPath = pristine.CachedVideoPath;
            runtime.CachedTitleVoicePath = pristine.CachedTitleVoicePath;
            // The runtime side gets its own list copy, and a null pristine list becomes an empty
            // one.
            runtime.CachedOptionVoicePaths = pristine.CachedOptionVoicePaths?.ToList() ?? new List<string>();
            runtime.TitleHeightFraction = pristine.TitleHeightFraction;
        }

        /// <summary>
        /// Generates the scene image with the game's rendered characters attached as likeness
        /// references, saves it to Choices/&lt;StepName&gt;/choice.png, measures the title band
        /// height and records the cached image path once the file exists.
        /// </summary>
        static async UniTask AssignImage(AIStep step, StepBranches branches, string stepFolder, AIGameDefinition game)
        {
            // Idempotency guard — a prior run's image still exists.
            if (Backend.DreamFile.GetLocalPath(branches.CachedImagePath) != null) return;

            string description = branches.GetDescriptionForImageGenerator();
            // The style is taken from the current game, not from the pristine game passed in, and
            // "cinematic" is used when none is set.
            string currentGameVisualStyle = AIGameDefinition.CurrentGame?.Prompt?.GameVisualStyle ?? "cinematic";
            var referenceImages = (game?.Characters ?? System.Linq.Enumerable.Empty<AIVisualCharacter>())
                .Where(c => c.RenderedImage != null)
                .Select(c => new ImageWithPrompt { Image = c.RenderedImage, Prompt = $"This is an image of '{c.VisualName}', use it as a reference for their likeness in the scene." })
                .ToList();

            var prompt = description;
            prompt += $"\nStyle: {currentGameVisualStyle}.";
            prompt += "\n\nGenerate this as a single full-frame image in landscape orientation (16:9 ratio).";
            prompt += "\nThe image should fill the entire frame edge to edge.";
            if (referenceImages.Any()) prompt += "\nUse the attached images as reference for the characters and objects shown.";

            string imagePath = GamePersistenceUtils.BuildAssetPath("Choices", $"{FileUtils.FileFriendlyName(step.Name)}/choice.png");
            var images = await AISwitchboard.Obj.CutsceneImageGenerator.GenerateImagesWithPrompts(referenceImages, "Choices", stepFolder, 512, forceGenerate: true, outputData: OutputData.Widescreen, prompt: prompt, assetName: $"Choice_{step.Name}", assetPath: imagePath);

            if (images == null || images.Count == 0)
            {
                Debug.LogError($"[ChoiceMediaRenderer] Image generation returned no results for '{step.Name}'");
                return;
            }

            var result = images[0];
            // Measure the title/header band's height from the generated image.
            if (result.Texture != null)
                branches.TitleHeightFraction = await DetectTitleHeight(result.Texture.ToTexture2D());
            // Save freshly generated bytes at the prescribed path.
            if (result.ImageBytes?.Length > 0 && !result.FromAssetDB)
            {
                var meta = AssetMetadataBuilder.BuildBase(imagePath, $"Choice_{step.Name}", "Choices", MediaCategory.EventImage);
                Backend.DreamFile.Save(result.ImageBytes, meta);
            }

            // Confirm the image exists at the prescribed path before committing. Leaving
            // CachedImagePath unset means the choice is not treated as rendered.
            if (Backend.DreamFile.GetLocalPath(imagePath) != null)
            {
                branches.CachedImagePath = imagePath;
            }
            else
            {
                Debug.LogError($"[ChoiceMediaRenderer] Image does not exist at '{imagePath}' after generation. Choice will show black screen.");
            }
        }

        class TitleHeightResponse
        {
            [System.ComponentModel.Description("Fraction of the image height occupied by the title text area at the top (0.0 to 1.0). For example, 0.12 means the title fills the top 12%.")]
            public float TitleHeightFraction;
        }

        /// <summary>
        /// Asks the LLM, with the image attached, what fraction of the image height the title band
        /// at the top occupies. Values outside (0.01, 0.5) and failures fall back to 0.15.
        /// </summary>
        static async UniTask<float> DetectTitleHeight(Texture2D image)
        {
            const float fallback = 0.15f;
            string text = "This image has a title or header text rendered at the top.\n\n" +
                          "Measure what fraction of the total image height the title/header area occupies, from the top edge down to where the main scene content begins below the text.\n\n" +
                          "For example, if the title occupies roughly the top fifth of the image, return 0.20.";
            try
            {
                var result = await Singleton<AIManager>.Obj.LLM.Get<TitleHeightResponse>(text, "Detect Title Height",
                    AILogType.GameGeneration, new[] { image.ToImageData() }, 1024);
                // The range check is exclusive, so 0.01 and 0.5 themselves fall back to 0.15.
                if (result != null && result.TitleHeightFraction > 0.01f && result.TitleHeightFraction < 0.5f)
                    return result.TitleHeightFraction;
                Debug.LogWarning($"[ChoiceMediaRenderer] Title height detection returned out-of-range value: {result?.TitleHeightFraction}, using default {fallback}");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[ChoiceMediaRenderer] Failed to detect title height: {ex.Message}");
            }
            return fallback;
        }

        /// <summary>
        /// Synthesizes each line with the game narrator and records the baked paths. Games without
        /// a narrator voice get no narration lines.
        /// </summary>
        static async UniTask AssignNarrationVoices(StepBranches branches, string stepFolder, AIGameDefinition game)
        {
            var narratorVoice = game?.StoryBrief?.Intro?.NarratorVoice;
            // With no narrator voice, the paths are left unchanged, including the list padding.
            if (narratorVoice == null) return;

            // A failure on one line returns null, so the other lines still render and that line is
            // retried on a later render because its path is not valid.
            async UniTask<string> speak(string text, string fileName)
            {
                try
                {
                    return await narratorVoice.RecordCutsceneVoice(text, "Narrator", fileName, stepFolder);
                }
                catch (Exception ex)
                {
                    // Log and skip this one line; the choice presents without it.
                    Debug.LogWarning($"[ChoiceMediaRenderer] Narration TTS failed for '{fileName}': {ex.Message}. Choice will present without this narration line.");
                    return null;
                }
            }

            // CachedOptionVoicePaths aligns 1:1 with Options; the title has its own path.
            while (branches.CachedOptionVoicePaths.Count < branches.Options.Count)
                branches.CachedOptionVoicePaths.Add(null);
            if (TextUtils.IsSet(branches.ChoicePrompt) && !CutsceneRenderState.IsValidAssetPath(branches.CachedTitleVoicePath))
                    branches.CachedTitleVoicePath = await speak(branches.ChoicePrompt, "choice_title");
            // Only options with a Description are narrated; every option after
            // the first is introduced with "or,".
            for (int i = 0; i < branches.Options.Count; i++)
            {
                // Lines that already have valid paths are skipped, so a re-render synthesizes only
                // the missing ones.
                if (CutsceneRenderState.IsValidAssetPath(branches.CachedOptionVoicePaths[i])) continue;
                var option = branches.Options[i];
                var spoken = option.Description;
                if (!TextUtils.IsSet(spoken)) continue;
                // The prefix depends on the option's index, not on whether the earlier options
                // were spoken. For example, option 0 is read plainly and option 2 as "or,
                // <description>" even when option 1 has no description.
                if (i > 0)
                    spoken = "or, " + spoken;
                var fileName = FileUtils.FileFriendlyName(option.Name);
                branches.CachedOptionVoicePaths[i] = await speak(spoken, $"choice_option_{i}_{fileName}");
            }
        }
    }
}
