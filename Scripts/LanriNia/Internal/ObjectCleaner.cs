/*
 * Checks a generated mesh by rendering it from several angles into one composite image. A
 * size-and-orientation analysis of that image runs in parallel with an error check against an
 * original rendered image. The analysis result is returned with the error verdict folded into it.
 * A confident error, or a doubled footprint found from the mesh bounds, marks the result as
 * needing regeneration. Debug composites can be uploaded beside the mesh path without waiting for
 * the upload to finish.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using AILib;
using PelnoRo;

namespace LanriNia.Internal
{
    public static class ObjectCleaner
    {
        public const float MinObjectDimension = 0.17f;
        private const float MaxRugHeight = 0.05f;
        private const float MaxObjectHeight = 10f;
        private const float MaxTabletopHeight = 1.8f;
        private const float MaxHighTableHeight = 1.8f;
        private const float MaxTableHeight = 1.7f;

        private const int MinConfidenceToReject = 75; // Only reject if confidence >= 75%

        /// <summary>
        /// Returns the dimension analysis, or an empty completed result when there is no visual or
        /// the render yields no image. Progress is split in halves: the dimension analysis reports
        /// into 0 to 0.5 and error detection into 0.5 to 1, so the caller sees one continuous 0 to
        /// 1 range.
        /// </summary>
        public static async Task<ObjectCleanResult> Clean(byte[] meshBytes, string? meshPath, string meshName, AIVisualObject visual,
            Action<float, string>? progress = null, int retryAttempts = 0,
            ImageData? originalRenderedImage = null, string? descriptionOverride = null,
            Action<string, ImageData>? onStageImage = null)
        {
            if (visual == null)
                return ObjectCleanResult.Completed();

            // Serves as both the debug upload location and the identifier passed to error
            // detection. It falls back to the bare name when no path is given.
            string specifier = meshPath ?? meshName;

            // Render multi-angle views
            var settings = new MeshRenderSettings
            {
                AngleCount = 8,
                Width = 512,
                Height = 512,
                ElevationAngle = visual.ObjectType.GetCleanerRenderAngleElevation()
            };

            // Only the first returned byte array is decoded, as the single composite image. A null
            // or empty render result ends the check early.
            var angleBytes = await CoreServices.Mesh.RenderAnglesAsync(meshBytes, settings);
            var composite = angleBytes != null && angleBytes.Length > 0
                ? CoreServices.ImageProcessor.LoadFromBytes(angleBytes[0])
                : null;

            if (composite == null)
                return ObjectCleanResult.Completed();

            onStageImage?.Invoke("composite", composite);

            // The upload task is discarded rather than awaited, so cleaning never waits on it.
            if (GameConfig.Obj.SaveCleanerDebugImages && specifier.IsSet())
                _ = UploadDebugImage(CoreServices.ImageProcessor.EncodeToJPG(composite, 85), specifier, "composite");

            // An explicit override wins. Otherwise VisualDescription is preferred, and Description
            // is used only when VisualDescription is null or empty.
            var description = descriptionOverride ?? (string.IsNullOrEmpty(visual.VisualDescription) ? visual.Description : visual.VisualDescription);

            // Started without awaiting so that it runs at the same time as error detection. The
            // intended size is passed only when visual.Size has at least three entries.
            var dimensionsTask = ObjectCleanerDimensions.AnalyzeDimensions(
                composite,
                visual.ObjectType,
                visual.Name,
                description,
                visual.Size?.Length >= 3 ? new Vector3(visual.Size[0], visual.Size[1], visual.Size[2]) : null,
                visual.ObjectMounting,
                (p, s) => progress?.Invoke(p * 0.5f, s),
                retryAttempts,
                originalRenderedImage);

            Task<ErrorDetectionResult> errorDetectionTask;
            if (originalRenderedImage != null)
            {
                errorDetectionTask = ObjectCleanerErrorDetection.DetectErrors(
                    originalRenderedImage,
                    meshBytes,
                    visual.Name,
                    visual.Description,
                    (p, s) => progress?.Invoke(0.5f + p * 0.5f, s),
                    specifier,
                    onStageImage: onStageImage);
            }
            else
            {
                // Without a reference image there is nothing to compare against. A passing verdict
                // with confidence 0 is used instead, and it can never reach the rejection
                // threshold.
                errorDetectionTask = Task.FromResult(new ErrorDetectionResult { isCorrect = true, confidence = 0 });
            }

            await Task.WhenAll(dimensionsTask, errorDetectionTask);

            var dimensionResult = await dimensionsTask;
            var errorResult = await errorDetectionTask;

            // Incorporate error detection results
            if (dimensionResult != null && errorResult != null)
            {
                // The verdict is recorded even when it is not acted on, so low-confidence problems
                // stay visible on the result.
                dimensionResult.generationIsCorrect = errorResult.isCorrect;
                dimensionResult.generationProblems = errorResult.problems;

                // Only reject if error detected AND confidence is high enough
                if (!errorResult.isCorrect && errorResult.confidence >= MinConfidenceToReject)
                {
                    // Example: isCorrect false with confidence 80 is rejected. The same verdict at
                    // confidence 60 is only logged, and the mesh is accepted.
                    dimensionResult.RequiresRegeneration = true;
                    dimensionResult.Reason = errorResult.problems ?? "Error detection failed";

                    if (GameConfig.Obj.DebugOpts.GenerationLogs)
                        CoreServices.Logger.Log($"<color=#ADD8E6>[GenerationLogs]</color> [ObjectCleaner] Rejecting '{visual.Name}' - confidence {errorResult.confidence}% >= {MinConfidenceToReject}% threshold. Reason: {errorResult.problems}");
                }
                else if (!errorResult.isCorrect)
                {
                    if (GameConfig.Obj.DebugOpts.GenerationLogs)
                        CoreServices.Logger.Log($"<color=#ADD8E6>[GenerationLogs]</color> [ObjectCleaner] Accepting '{visual.Name}' despite potential issues - confidence {errorResult.confidence}% < {MinConfidenceToReject}% threshold. Issues noted: {errorResult.problems}");
                }

                // Also check for the X-artifact:
                // mesh has one geometry stacked at two orientations, doubling volume.
                if (dimensionResult.generationIsCorrect &&
                    visual.Size is { Length: >= 3 })
                {
                    // Skipped whenever error detection reported a problem at any confidence,
                    // because generationIsCorrect is already false in that case. This check can
                    // only turn a passing result into a rejection.
                    DetectXArtifact(meshBytes, visual, dimensionResult);
                }
            }

            return dimensionResult;
        }

        /// <summary>
        /// Writes the JPG into a CleanerDebug folder beside the specifier, after turning
        /// backslashes in the folder into forward slashes. Example: specifier "Objects/Chair.glb"
        /// with suffix "composite" becomes "Objects/CleanerDebug/Chair_composite.jpg".
        /// </summary>
        internal static async Task UploadDebugImage(byte[] jpg, string specifier, string suffix)
        {
            var dir = Path.GetDirectoryName(specifier)?.Replace('\\', '/');
            var name = Path.GetFileNameWithoutExtension(specifier);
            var blobPath = $"{dir}/CleanerDebug/{name}_{suffix}.jpg";
            await CoreServices.File.UploadBlobOnlyAsync(jpg, blobPath);
            CoreServices.Logger?.Log($"[CleanerDebug] Uploaded: {blobPath}");
        }

        // Detects the mesh-doubling artifact where one geometry appears at two
        // orientations 90° apart in XZ, doubling the apparent XZ footprint.
        // The mesh bounds expose this: an X-shape has near-square XZ bounds,
        // whereas a correct model has an XZ aspect matching visual.Size.
        private static void DetectXArtifact(byte[] meshBytes, AIVisualObject visual, ObjectCleanResult result)
        {
            float expectedW = visual.SizeX;
            float expectedD = visual.SizeZ;
            // Ratio of the longer intended horizontal side to the shorter one, with the shorter
            // side floored at 0.01 so there is no division by zero. Example: SizeX 2 and SizeZ 0.5
            // give an aspect of 4.
            float expectedAspect = Math.Max(expectedW, expectedD) / Math.Max(Math.Min(expectedW, expectedD), 0.01f);

            // Skip nearly-square objects — can't distinguish aspect from doubling
            if (expectedAspect < 1.5f) return;

            var bounds = CoreServices.Mesh.GetBounds(meshBytes);
            if (bounds.size.x == 1f && bounds.size.y == 1f && bounds.size.z == 1f)
                return; // default-constructed sentinel

            // The same ratio taken from the actual mesh bounds, so both values are compared on one
            // scale whichever axis is longer.
            float meshAspect = Math.Max(bounds.size.x, bounds.size.z) / Math.Max(Math.Min(bounds.size.x, bounds.size.z), 0.01f);

            CoreServices.Logger.Log($"[ObjectCleaner] X-artifact check '{visual.Name}': expected XZ aspect {expectedAspect:F1}, actual {meshAspect:F1}");

            // If mesh aspect is much closer to 1.0 than expected, the mesh
            // appears duplicated at 90° (X-shape, not a thin slab).
            if (meshAspect < expectedAspect * 0.55f)
            {
                // Example: an expected aspect of 4 puts the cutoff at 2.2. Bounds of 2 by 2 give
                // 1.0 and are rejected, while 2 by 0.6 give about 3.3 and pass.
                result.generationIsCorrect = false;
                result.generationProblems = $"X-artifact detected: mesh XZ aspect {meshAspect:F1} vs expected {expectedAspect:F1} — mesh appears duplicated at 90°";
                result.RequiresRegeneration = true;
                result.Reason = result.generationProblems;
                CoreServices.Logger.Log($"[ObjectCleaner] X-ARTIFACT DETECTED for '{visual.Name}' — rejecting for regeneration");
            }
        }
    }
}
