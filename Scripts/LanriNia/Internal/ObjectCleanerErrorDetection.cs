/*
 * Checks a generated 3D mesh for major generation failures by asking a vision-capable LLM to judge
 * two images: a single isometric render of the mesh, and a side-by-side of the concept image next
 * to that render. The first DetectErrors overload renders the view, reports each stage image to
 * the caller, and optionally caches and uploads debug copies. It then passes both images to the
 * second overload. That overload builds the prompt, attaches the images in a fixed order with
 * captions, and awaits a typed ErrorDetectionResult while reporting estimated progress. The
 * specifier serves as both the cache-relative path and the upload key, so without it nothing is
 * written or uploaded.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using PelnoRo;

namespace LanriNia.Internal
{
    public static class ObjectCleanerErrorDetection
    {
        /// <summary>
        /// Detect errors in a 3D mesh by comparing it to the original concept.
        /// 1) Render isometric angle from mesh bytes
        /// 2) Create side-by-side image
        /// 3) Check for errors with AI vision
        /// 4) Save debug images (if specifier provided)
        /// </summary>
        public static async Task<ErrorDetectionResult> DetectErrors(
            ImageData originalConceptImage,
            byte[] meshBytes,
            string objectName,
            string objectDescription,
            Action<float, string> progress = null,
            string specifier = null,
            Action<string, ImageData> onStageImage = null)
        {
            // Render just the isometric angle (1024x1024)
            var settings = new MeshRenderSettings
            {
                AngleCount = 1,
                Width = 1024,
                Height = 1024,
                ElevationAngle = 45.0f
            };

            // With AngleCount 1, only the first returned entry is used; each entry is encoded
            // image bytes that LoadFromBytes turns back into an ImageData.
            var angleImages = await CoreServices.Mesh.RenderAnglesAsync(meshBytes, settings);
            // A null or empty render result leaves isometricImage null, and that null still flows
            // into the callback and into CreateSideBySide; only the debug upload guards against
            // it.
            ImageData isometricImage = (angleImages != null && angleImages.Length > 0)
                ? CoreServices.ImageProcessor.LoadFromBytes(angleImages[0])
                : null;

            // The stage callback fires before any upload check, so callers see the render even
            // when debug saving is disabled.
            onStageImage?.Invoke("isometric", isometricImage);

            // Upload isometric debug image
            if (TextUtils.IsSet(specifier) && GameConfig.Obj.SaveCleanerDebugImages && isometricImage != null)
            {
                // JPEG quality 85 matches the side-by-side file written by SaveSideBySide.
                byte[] isoBytes = CoreServices.ImageProcessor.EncodeToJPG(isometricImage, 85);
                ObjectCleaner.UploadDebugImage(isoBytes, specifier, "isometric");
            }

            // Create side-by-side comparison
            ImageData sideBySide = CoreServices.ImageProcessor.CreateSideBySide(originalConceptImage, isometricImage);
            // When no comparison image can be built, the LLM is never queried.
            if (sideBySide == null)
            {
                CoreServices.Logger.LogWarning("Failed to create side-by-side comparison image");
                // The early return passes the mesh (isCorrect true) with zero confidence instead
                // of flagging it, so callers can tell this outcome apart from a confident pass.
                return new ErrorDetectionResult { isCorrect = true, confidence = 0 };
            }

            // Stage keys are "isometric" and "sidebyside", in that order.
            onStageImage?.Invoke("sidebyside", sideBySide);

            // Save side-by-side to cache
            if (TextUtils.IsSet(specifier))
            {
                // The local cache copy needs only a specifier; the upload inside SaveSideBySide
                // additionally needs the config flag.
                SaveSideBySide(sideBySide, specifier);
            }

            // Run error detection
            return await DetectErrors(isometricImage, sideBySide, objectName, objectDescription, progress);
        }

        static void SaveSideBySide(ImageData image, string specifier)
        {
            // Example: specifier "objects/chair.glb" yields directory GenerationCacheRoot/objects
            // and base name "chair", giving "chair_sidebyside.jpg" in that directory.
            string localPath = Path.Combine(PathLocations.GenerationCacheRoot, specifier);
            string directory = Path.GetDirectoryName(localPath);
            string baseName = Path.GetFileNameWithoutExtension(localPath);
            // The specifier's own extension is dropped and replaced by the suffix and ".jpg".
            string sideBySideLocalPath = Path.Combine(directory, baseName + "_sidebyside.jpg");

            byte[] jpgBytes = CoreServices.ImageProcessor.EncodeToJPG(image, 85);
            // The file is written before the optional upload, so the cached copy exists even when
            // uploading is off.
            FileUtils.WriteAllBytesWithDirectory(sideBySideLocalPath, jpgBytes);

            if (GameConfig.Obj.SaveCleanerDebugImages)
                ObjectCleaner.UploadDebugImage(jpgBytes, specifier, "sidebyside");
        }

        /// <summary>
        /// Detect errors in a 3D mesh.
        /// Compares a side-by-side image (original concept vs 3D render) to check for generation errors.
        /// </summary>
        /// <param name="isometric">The full-resolution isometric render of the mesh (1024x1024) for detailed analysis</param>
        /// <param name="sideBySide">Side-by-side image with original concept on left, 3D mesh on right</param>
        /// <param name="objectName">Name of the object being cleaned</param>
        /// <param name="objectDescription">Description of the object</param>
        /// <param name="llm">LLM to use for the query (defaults to LLMDefault.Instance)</param>
        /// <returns>ErrorDetectionResult indicating if error was found</returns>
        public static async Task<ErrorDetectionResult> DetectErrors(
            ImageData isometric,
            ImageData sideBySide,
            string objectName,
            string objectDescription,
            Action<float, string> progress = null,
            ILLM llm = null)
        {
            // The checklist text is shared with any caller of the public BuildPrompt; the images
            // get their own captions below.
            string prompt = BuildPrompt(objectName, objectDescription);

            // The order is fixed because the prompt text says the first image is the isometric
            // render and the second is the side-by-side; swapping the slots would mislead the
            // model.
            ImageWithPrompt[] imageReferences = new ImageWithPrompt[2];

            imageReferences[0] = new ImageWithPrompt
            {
                Image = isometric,
                Prompt = "Full-resolution isometric render of the 3D mesh (45° above, 45° rotated). Examine this carefully for structural geometry failures like criss-cross duplication."
            };

            imageReferences[1] = new ImageWithPrompt
            {
                Image = sideBySide,
                Prompt = "Side-by-side: LEFT is the original concept image, RIGHT is the same 3D mesh. Use this to check if the object is fundamentally the wrong type."
            };

            // Falls back to LLMDefault.Instance when no LLM is given; the title and
            // AILogType.ObjectCleaner label the call. The request task is started here and awaited
            // below.
            var llmAsync = (llm ?? LLMDefault.Instance).Get<ErrorDetectionResult>(prompt, "Error Detection: " + objectName, AILogType.ObjectCleaner, imageReferences);

            // Awaits the LLM task while feeding the progress callback an estimate built from the
            // fixed message and the 5.0f argument.
            return await ProgressWaiter.WaitWithProgressEstimate(
                llmAsync, progress,
                "Checking for generation errors...",
                5.0f);
        }

        /// <summary>
        /// The prompt names the isCorrect field directly, so it must stay in step with
        /// ErrorDetectionResult, whose isCorrect is also set in the early return above.
        /// </summary>
        public static string BuildPrompt(string objectName, string objectDescription)
        {
            StringBuilder prompt = new StringBuilder();

            prompt.AppendLine("Check for MAJOR 3D mesh generation failures only.");
            prompt.AppendLine($"Object: '{objectName}'");
            prompt.AppendLine();

            prompt.AppendLine("Two images are provided: the first is the full-resolution isometric render for structural analysis; the second is a side-by-side (concept LEFT, 3D mesh RIGHT) for concept comparison.");
            prompt.AppendLine();

            prompt.AppendLine("Look carefully for these mesh generation failures:");
            prompt.AppendLine();
            // Criss-cross duplication is listed first and given a concrete silhouette test, since
            // flat objects gaining depth is the visible symptom.
            prompt.AppendLine("1. CRISS-CROSS DUPLICATION (most common failure - LOOK HARD FOR THIS):");
            prompt.AppendLine("   - The mesh has been duplicated and rotated 90° on top of itself");
            prompt.AppendLine("   - TWO copies of the same object intersecting at perpendicular angles");
            prompt.AppendLine("   - The 3D mesh looks THICKER or DEEPER than the concept - objects that should be flat");
            prompt.AppendLine("     (doors, windows, paintings, mirrors, panels) appear to have significant depth");
            prompt.AppendLine("   - You can see geometry poking out at odd angles that doesn't exist in the concept");
            prompt.AppendLine("   - The object has extra structure, frames, or edges visible that create a cross/X shape");
            prompt.AppendLine("   - Parts of the mesh clip through each other unnaturally");
            prompt.AppendLine("   - KEY TEST: Compare the SILHOUETTE of the 3D mesh to the concept. If the 3D mesh");
            prompt.AppendLine("     has a noticeably wider/thicker silhouette with extra geometry sticking out to the");
            prompt.AppendLine("     sides, it is likely criss-crossed.");
            prompt.AppendLine();
            prompt.AppendLine("2. STACKED DUPLICATION:");
            prompt.AppendLine("   - Same mesh rendered multiple times stacked vertically on top of itself");
            prompt.AppendLine("   - Object appears to have double/triple layers");
            prompt.AppendLine();
            prompt.AppendLine("3. SEVERELY CORRUPTED MESH:");
            prompt.AppendLine("   - Mesh is completely broken, shattered, or nonsensical geometry");
            prompt.AppendLine();
            // Only a fundamentally different object type counts as wrong; stylistic mismatch is
            // excluded further down.
            prompt.AppendLine("4. COMPLETELY WRONG OBJECT:");
            prompt.AppendLine("   - Asked for a chair but got a car (fundamentally different object type)");
            prompt.AppendLine();
            prompt.AppendLine("5. MULTIPLE FURNITURE IN ONE MESH:");
            prompt.AppendLine("   - Each mesh should be a single object. If you see two or more chairs, tables, or sofas combined into one mesh, flag it.");
            prompt.AppendLine();
            // The acceptable list is meant to keep style, texture and detail differences from
            // flagging a mesh, leaving only the five failure classes above.
            prompt.AppendLine("The following are ACCEPTABLE and should ALWAYS pass (isCorrect = true):");
            prompt.AppendLine(" - Different style, proportions, or details from concept");
            prompt.AppendLine(" - Missing or extra features");
            prompt.AppendLine(" - Texture or color differences");
            prompt.AppendLine(" - Minor mesh imperfections or artifacts");
            prompt.AppendLine(" - Object looks different but is still the correct type of object");
            prompt.AppendLine(" - Colors or materials don't match");
            prompt.AppendLine();
            // The closing line ties any listed failure to isCorrect = false and repeats the
            // emphasis on criss-cross duplication.
            prompt.AppendLine("If you see ANY of the failures above, set isCorrect = false. Be especially vigilant about criss-cross duplication.");

            return prompt.ToString();
        }
    }
}
