/*
 * Turns a text prompt into a cleaned mesh. Generate runs a loop that gets an image from the
 * caller's textToImage delegate unless one is supplied or skipped, turns it into a mesh with
 * imageToMesh, and then runs RunCleaningWorkflow. Failed images, failed meshes and cleaner
 * rejections all draw on one shared retry budget. Progress goes out on OnProgress in fixed bands:
 * voice 0–0.1, image 0–0.3, mesh 0.3–0.8, cleaning 0.8–0.95 and voice finalizing at 0.95.
 * RunCleaningWorkflow decides whether to reuse stored metadata, fall back to the visual's saved
 * sizes, or call ObjectCleaner on the mesh.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using AILib;
using LanriNia.Internal;
using PelnoRo;
using PelnoRo.Models;
using FileUtils = PelnoRo.FileUtils;

namespace LanriNia
{
    /// <summary>
    /// Text-to-3D pipeline: image, mesh, cleaning and optional parallel voice generation.
    /// </summary>
    public class GenerationPipeline
    {
        /// <summary>
        /// One budget is shared by image failures, mesh failures and cleaner rejections in a
        /// request, and each retry takes one from it. The first failure logs retryAttempt 1 with
        /// willRetry true, and the fourth logs retryAttempt 4 with willRetry false and gives up.
        /// </summary>
        private const int RETRIES_BEFORE_GIVING_UP = 3;

        /// <summary>Fired at start of generation.</summary>
        public event Action<GenerationStartedEvent> OnGenerationStarted;

        /// <summary>Overall progress (0-1).</summary>
        public event Action<GenerationProgressEvent> OnProgress;

        /// <summary>Image is ready (can display preview).</summary>
        public event Action<GenerationImageReadyEvent> OnImageReady;

        /// <summary>Mesh is ready (can be previewed).</summary>
        public event Action<GenerationMeshReadyEvent> OnMeshReady;

        /// <summary>Generation fully completed.</summary>
        public event Action<GenerationCompletedEvent> OnCompleted;

        /// <summary>Generation failed.</summary>
        public event Action<GenerationFailedEvent> OnFailed;

        /// <summary>
        /// Main entry point. Generates a 3D object (or character) from a text prompt.
        /// </summary>
        public async Task<CleanedMeshGenerationResult> Generate(
            GenerationRequest request,
            Func<string, Action<float, string>, bool, Task<ImageData>> textToImage,
            Func<ImageData, Action<float, string>, bool, Task<ModelGenerationResult>> imageToMesh,
            Func<Action<float, string>, Task> voiceGeneration = null)
        {
            // This event fires before the voice task starts and before any progress event.
            OnGenerationStarted?.Invoke(new GenerationStartedEvent { Request = request });

            // Start voice generation in parallel; it is awaited before completion.
            Task voiceTask = voiceGeneration?.Invoke((p, s) => FireProgress(request, p * 0.1f, s));

            // retriesLeft counts down from the shared budget as retries are used.
            var retriesLeft = RETRIES_BEFORE_GIVING_UP;
            // This flag is passed to textToImage as its bool argument. It is false only until the
            // first retry of any kind.
            bool generateNewImage = false;
            // This flag is passed to imageToMesh. It becomes true after a mesh failure or a
            // cleaner rejection.
            bool regenerateMesh = false;
            // A caller-supplied image skips image generation entirely on the first pass.
            var image = request.Image;
            var prompt = request.Prompt;
            // Timing sub-tasks go under the caller-provided parent track, or a
            // per-object / per-character name when none is set.
            var voiceTrackName = request.ParentTrackName
                ?? (request.IsCharacter ? $"Character: {request.Title}" : $"Object: {request.Title}");

            // These are declared outside the loop because the completion code after the loop reads
            // them.
            ModelGenerationResult generatedModel;
            object generatedObj;
            ObjectCleanResult cleaningResult;

            // The loop is left only by the break after cleaning, by a null return once retries run
            // out, or by an exception.
            while (true)
            {
                if (image == null && !request.SkipImageGeneration)
                {
                    FireProgress(request, 0, "Starting image generation...");
                }

                // This inner loop repeats until an image arrives or the budget is spent. It does
                // not run when an image already exists or image generation is skipped.
                while (image == null && !request.SkipImageGeneration)
                {
                    // Each attempt opens its own "Image" timing sub-task, and the finally disposes
                    // it even on continue or return.
                    var handle = GenerationTimingTracker.TrackSubTask(voiceTrackName, "Image");
                    try
                    {
                        // Progress from the delegate and from the waiter's estimate are both
                        // scaled by 0.3. The estimate reports carry a null status.
                        image = await global::ProgressWaiter.WaitWithProgressEstimate(
                            textToImage(prompt, (p, s) => FireProgress(request, p * 0.3f, s), generateNewImage),
                            p => FireProgress(request, p * 0.3f, null),
                            modeKey: "ImageGeneration");

                        // A null image counts as a failed attempt.
                        if (image == null)
                        {
                            GenerationErrorLog.Log(
                                "Assets",
                                $"Image: {request.Title}",
                                "ImageGenerationFailed",
                                "Failed to generate image",
                                retryAttempt: RETRIES_BEFORE_GIVING_UP - retriesLeft + 1,
                                willRetry: retriesLeft > 0);
                            if (retriesLeft > 0)
                            {
                                retriesLeft--;
                                // Later attempts ask the delegate for a fresh image instead of a
                                // repeat.
                                generateNewImage = true;
                                continue;
                            }
                            OnFailed?.Invoke(new GenerationFailedEvent { Request = request, Reason = "Failed to generate image after retries" });
                            return null;
                        }
                    }
                    finally { handle.Dispose(); }
                }

                // The image can still be null only when SkipImageGeneration is set and no image
                // was supplied. In that case imageToMesh receives null, and progress drops back to
                // 0.
                if (image != null)
                {
                    OnImageReady?.Invoke(new GenerationImageReadyEvent { Request = request, Image = image });
                    FireProgress(request, 0.3f, "Image ready, generating mesh...");
                }
                else
                {
                    FireProgress(request, 0, "Searching asset library...");
                }

                // The character path records no "Mesh" timing sub-task.
                if (request.IsCharacter)
                {
                    Action<float, string> setMeshProgress = (p, s) => FireProgress(request, 0.3f + p * 0.5f, s);
                    generatedModel = await imageToMesh(image, setMeshProgress, regenerateMesh);
                }
                else
                {
                    var meshTrackHandle = GenerationTimingTracker.TrackSubTask(voiceTrackName, "Mesh");
                    try
                    {
                        generatedModel = await imageToMesh(image, (p, s) => FireProgress(request, 0.3f + p * 0.5f, s), regenerateMesh);
                        // The handle is disposed here so the Mesh sub-task is closed before
                        // PushFallbackFromUsageLog runs. The finally covers the path where
                        // imageToMesh throws.
                        meshTrackHandle.Dispose();
                        GenerationTimingTracker.PushFallbackFromUsageLog(voiceTrackName, "Mesh", "ObjectMesh");
                    }
                    finally { meshTrackHandle.Dispose(); }
                }

                // A null result and an unsuccessful result are treated alike.
                if (generatedModel == null || !generatedModel.Success)
                {
                    // With similar cached assets enabled, a missing mesh is an error
                    // rather than something to retry.
                    if (AILib.SimilarCacheLoader.IsEnabled)
                    {
                        throw new Exception(
                            $"[GenerationPipeline] UseSimilarCachedAssets enabled but no " +
                            $"cached asset found for '{request.Title}'.");
                    }

                    GenerationErrorLog.Log(
                        "Assets",
                        $"Mesh: {request.Title}",
                        "MeshGenerationFailed",
                        "Failed to generate mesh",
                        retryAttempt: RETRIES_BEFORE_GIVING_UP - retriesLeft + 1,
                        willRetry: retriesLeft > 0);
                    if (retriesLeft > 0)
                    {
                        retriesLeft--;
                        generateNewImage = true;
                        regenerateMesh = true;
                        // Clearing the image makes the next pass regenerate it before meshing
                        // again, unless image generation is skipped.
                        image = null;
                        continue;
                    }
                    OnFailed?.Invoke(new GenerationFailedEvent { Request = request, Reason = "Failed to generate mesh after retries" });
                    return null;
                }

                // The task id goes into request.Metadata so the caller can see it after the call.
                if (!string.IsNullOrEmpty(generatedModel.GenerationTaskId))
                {
                    request.Metadata.generationTaskId = generatedModel.GenerationTaskId;
                }

                generatedObj = generatedModel.GeneratedObj;

                // If the mesh came without an image, render a preview image from the mesh
                if (image == null && generatedModel.MeshBytes != null)
                {
                    var renderSettings = new MeshRenderSettings
                    {
                        AngleCount = 2,
                        Width = 512,
                        Height = 512
                    };

                    var renderedFrames = await PelnoRo.CoreServices.Mesh.RenderAnglesAsync(generatedModel.MeshBytes, renderSettings);
                    if (renderedFrames != null && renderedFrames.Length > 0)
                    {
                        image = PelnoRo.CoreServices.ImageProcessor.LoadFromBytes(renderedFrames[0]);
                    }

                    if (image != null)
                    {
                        OnImageReady?.Invoke(new GenerationImageReadyEvent { Request = request, Image = image });
                    }
                }

                // Mesh is ready (image might be null, that's ok)
                OnMeshReady?.Invoke(new GenerationMeshReadyEvent
                {
                    Request = request,
                    MeshBytes = generatedModel.MeshBytes,
                    Image = image,
                    GeneratedObj = generatedObj,
                });

                // --- Clean the mesh (vertices, normals, orient front-to-Z) ---
                FireProgress(request, 0.8f, "Cleaning and orienting mesh...");

                // RenderedImagePathOverride wins over the visual's own rendered image path.
                var renderedImageLocalPath = request.RenderedImagePathOverride ?? request.Visual?.RenderedImagePath;
                // Stored metadata is trusted only on a first clean pass. Any earlier retry, even
                // an image-only one, sets generateNewImage, so the new mesh is analysed fresh.
                bool allowCachedMetadata = !regenerateMesh && !generateNewImage;
                // For a visual that is not an AIVisualObject, this is null, and
                // RunCleaningWorkflow returns a plain completed result straight away.
                var aiVisual = request.Visual as AIVisualObject;

                var cleanHandle = GenerationTimingTracker.TrackSubTask(voiceTrackName, "Clean");
                try
                {
                    cleaningResult = await RunCleaningWorkflow(
                        generatedModel.MeshBytes,
                        request.Metadata.assetPath,
                        request.Title,
                        aiVisual,
                        renderedImageLocalPath,
                        allowCachedMetadata,
                        request.SkipCleaning,
                        generatedModel.SourceMetadata,
                        (p, s) => FireProgress(request, 0.8f + p * 0.15f, s),
                        descriptionOverride: request.CleanerDescriptionOverride,
                        cleanerRetryAttempts: request.CleanerRetryAttempts);
                }
                finally { cleanHandle.Dispose(); }

                // Cleaner-requested regenerate: swap in the cleaner's prompt (if any)
                // and regenerate image + mesh, or continue with the current mesh
                // when out of retries.
                if (cleaningResult.RequiresRegeneration)
                {
                    // The counter rises even when no retries are left. On a retry pass the new
                    // value goes to the cleaner as cleanerRetryAttempts.
                    request.CleanerRetryAttempts++;
                    GenerationErrorLog.Log(
                        "Assets",
                        $"Cleaner: {request.Title}",
                        "CleanerRejected",
                        cleaningResult.Reason ?? "Cleaner requested regeneration",
                        retryAttempt: RETRIES_BEFORE_GIVING_UP - retriesLeft + 1,
                        willRetry: retriesLeft > 0);
                    if (retriesLeft > 0)
                    {
                        retriesLeft--;
                        // The previous prompt is kept when the cleaner does not supply a new one.
                        var updatedPrompt = TextUtils.IsSet(cleaningResult.UpdatedPrompt)
                            ? cleaningResult.UpdatedPrompt
                            : prompt;
                        prompt = updatedPrompt;
                        // Stash the failure context so strategies that generate a fresh
                        // image can fold it into their prompt.
                        request.CleanerFailureReason = cleaningResult.Reason;
                        request.CleanerFailedImagePath = cleaningResult.FailedImagePath;
                        // The rejected mesh object is destroyed before the next pass. Once retries
                        // run out it is kept and returned instead.
                        PelnoRo.CoreServices.MeshLoader.DestroyLoadedMesh(generatedObj);
                        image = null;
                        regenerateMesh = true;
                        generateNewImage = true;
                        continue;
                    }

                    PelnoRo.CoreServices.Logger.LogWarning(
                        $"[GenerationPipeline] Cleaner wanted regeneration for '{request.Title}' " +
                        $"but out of retries. Continuing with current mesh.");
                }

                // This point is reached only after the cleaner accepts the mesh or retries run
                // out.
                break;
            }

            // The voice task is awaited only after the mesh work is finished. Its exceptions are
            // logged and not rethrown, so a voice failure still returns a result.
            if (voiceTask != null)
            {
                FireProgress(request, 0.95f, "Finalizing voice...");
                try
                {
                    await voiceTask;
                }
                catch (Exception ex)
                {
                    PelnoRo.CoreServices.Logger.LogError(
                        $"[GenerationPipeline] Voice generation error: {ex.ToStringPretty()}");
                }
            }

            FireProgress(request, 1f, "Done!");

            // FromAssetLibrary is passed through from the mesh result, so callers can tell library
            // meshes from generated ones.
            var result = new CleanedMeshGenerationResult
            {
                GeneratedObj = generatedObj,
                MeshBytes = generatedModel.MeshBytes,
                CleaningResult = cleaningResult,
                FromAssetLibrary = generatedModel.FromAssetLibrary,
            };

            OnCompleted?.Invoke(new GenerationCompletedEvent
            {
                Request = request,
                Result = result
            });

            return result;
        }

        /// <summary>
        /// The status is null for purely numeric updates, such as the image waiter's estimates.
        /// </summary>
        private void FireProgress(GenerationRequest request, float progress, string status = null)
        {
            OnProgress?.Invoke(new GenerationProgressEvent
            {
                Request = request,
                Progress = progress,
                Status = status
            });
        }

        /// <summary>
        /// The stored metadata fields are copied onto a completed result. No validity check is made
        /// here: the skip-cleaning path calls this without IsValid, while the cached path checks
        /// IsValid first.
        /// </summary>
        private static ObjectCleanResult CleanResultFromMetadata(AssetMetadata metadata)
        {
            var result = ObjectCleanResult.Completed();
            result.frontViewIndex = metadata.indexOfFront;
            result.wallViewIndex = metadata.indexOfWallMountingSide;
            result.minimumSize = metadata.minimumSize;
            result.maximumSize = metadata.maximumSize;
            result.generationIsCorrect = metadata.generationIsCorrect;
            result.generationProblems = metadata.generationProblems;
            return result;
        }

        /// <summary>
        /// Checks run in this order: a missing AIVisualObject gives an empty completion; with
        /// skipCleaning, source metadata, then the asset file's metadata, then the visual's sizes;
        /// otherwise valid cached metadata; then saved sizes when there are no mesh bytes; and
        /// finally a real ObjectCleaner run.
        /// </summary>
        private async Task<ObjectCleanResult> RunCleaningWorkflow(
            byte[] meshBytes,
            string assetPath,
            string meshName,
            AIVisualObject visual,
            string renderedImagePath,
            bool allowCachedMetadata,
            bool skipCleaning,
            AssetMetadata sourceMetadata,
            Action<float, string> progress,
            string descriptionOverride = null,
            int cleanerRetryAttempts = 0)
        {
            if (visual == null)
            {
                return ObjectCleanResult.Completed();
            }

            if (skipCleaning)
            {
                if (sourceMetadata == null)
                {
                    // When the mesh result carried no metadata, the asset file at assetPath is
                    // loaded and its metadata used instead.
                    var dreamFile = await Backend.DreamFile.Load(assetPath);
                    sourceMetadata = dreamFile.Metadata;
                }

                if (sourceMetadata != null)
                {
                    return CleanResultFromMetadata(sourceMetadata);
                }

                // A positive size on any one axis is enough. All three sizes become both the
                // minimum and the maximum, so SizeX 2, SizeY 0, SizeZ 0 gives min = max = (2, 0,
                // 0).
                if (visual.SizeX > 0 || visual.SizeY > 0 || visual.SizeZ > 0)
                {
                    var sizedResult = ObjectCleanResult.Completed();
                    sizedResult.minimumSize = new Vector3Data(visual.SizeX, visual.SizeY, visual.SizeZ);
                    sizedResult.maximumSize = new Vector3Data(visual.SizeX, visual.SizeY, visual.SizeZ);
                    return sizedResult;
                }

                return ObjectCleanResult.Completed();
            }

            AssetMetadata cachedMetadata = null;
            // When caching is disallowed, cachedMetadata stays null. That also removes its
            // imagePath as a fallback for the rendered image below.
            if (allowCachedMetadata)
            {
                var dreamFile = await Backend.DreamFile.Load(assetPath);
                cachedMetadata = dreamFile.Metadata;
            }

            // Even valid cached metadata is ignored when GameConfig requests that mesh metadata be
            // regenerated.
            if (cachedMetadata != null && cachedMetadata.IsValid() && !GameConfig.Obj.RegenerateMeshMetaData)
            {
                return CleanResultFromMetadata(cachedMetadata);
            }

            // With no mesh bytes there is nothing to clean, so only the saved visual sizes can be
            // returned.
            if (meshBytes == null)
            {
                PelnoRo.CoreServices.Logger?.LogWarning(
                    $"[GenerationPipeline] meshBytes null for '{meshName}' — using saved visual dimensions.");
                var fallback = ObjectCleanResult.Completed();
                if (visual != null && (visual.SizeX > 0 || visual.SizeY > 0 || visual.SizeZ > 0))
                {
                    fallback.minimumSize = new Vector3Data(visual.SizeX, visual.SizeY, visual.SizeZ);
                    fallback.maximumSize = new Vector3Data(visual.SizeX, visual.SizeY, visual.SizeZ);
                }
                return fallback;
            }

            ImageData renderedImage = null;
            // The rendered image is looked for first at the local file for renderedImagePath, then
            // at the local file for the cached metadata's imagePath. If neither exists on disk,
            // renderedImagePath is downloaded.
            var resolvedImagePath = FileUtils.GetLocalPathFromAssetPath(renderedImagePath);
            if (!TextUtils.IsSet(resolvedImagePath) || !System.IO.File.Exists(resolvedImagePath))
            {
                resolvedImagePath = cachedMetadata != null && TextUtils.IsSet(cachedMetadata.imagePath)
                    ? FileUtils.GetLocalPathFromAssetPath(cachedMetadata.imagePath)
                    : null;
            }
            if (TextUtils.IsSet(resolvedImagePath) && System.IO.File.Exists(resolvedImagePath))
            {
                renderedImage = PelnoRo.CoreServices.ImageProcessor.LoadFromPath(resolvedImagePath);
            }
            else if (TextUtils.IsSet(renderedImagePath))
            {
                // This download uses the original renderedImagePath even when the cached imagePath
                // was tried.
                var (imageBytes, _) = await PelnoRo.CoreServices.File.DownloadAssetAsync(renderedImagePath);
                if (imageBytes != null && imageBytes.Length > 0)
                {
                    renderedImage = PelnoRo.CoreServices.ImageProcessor.LoadFromBytes(imageBytes);
                }
            }

            // The cleaner runs even when no rendered image could be found. In that case
            // renderedImage is null.
            var cleaningResult = await ObjectCleaner.Clean(
                meshBytes,
                assetPath,
                meshName,
                visual,
                progress,
                cleanerRetryAttempts,
                renderedImage,
                descriptionOverride);
            renderedImage = null;
            // A null result from the cleaner is treated as a completed clean with default values.
            return cleaningResult ?? ObjectCleanResult.Completed();
        }
    }
}
