/*
 * When the image-model debug option is on, writes a request's prompt and reference images to a
 * timestamped folder, then writes the produced image beside them. SaveInputs stores that folder in
 * a static field, and SaveOutput uses it once and then clears it. Calls must therefore come in
 * that order, and a SaveOutput with no pending folder does nothing. The ImageData overload wraps
 * its images and hands them to the ImageWithPrompt overload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelnoRo;
using static PelnoRo.CoreServices;

namespace AILib.Internal
{
    public static class ImageModelDebug
    {
        /// <summary>
        /// Null means no folder is pending. It is cleared on empty input, after a save error and
        /// after every SaveOutput.
        /// </summary>
        private static string lastDebugFolder = null;
        private static bool IsEnabled => GameConfig.Obj.DebugOpts.ImageModelInputs;

        public static void SaveInputs(string provider, string prompt, List<ImageWithPrompt> imagesWithPrompts,
            string filename, int maxInputDimension, int jpegQuality, string category = null)
        {
            if (!IsEnabled) return;
            if (imagesWithPrompts == null || !imagesWithPrompts.Any())
            {
                lastDebugFolder = null;
                return;
            }

            try
            {
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string providerFolder = FileUtils.FileFriendlyName(provider);
                string categoryFolder = SanitizeCategory(category);
                // The path goes root, provider, category, then a timestamp to the second plus the
                // file name. Two saves in the same second with the same names therefore write into
                // one folder.
                string debugFolder = Path.Combine(PathLocations.DebugImagesRoot, providerFolder, categoryFolder,
                    $"{timestamp}_{FileUtils.FileFriendlyName(filename)}");
                lastDebugFolder = debugFolder;

                FileUtils.WriteAllTextWithDirectory(Path.Combine(debugFolder, "00_Prompt.txt"), prompt);

                for (int i = 0; i < imagesWithPrompts.Count; i++)
                {
                    var obj = imagesWithPrompts[i];
                    // This is a 1-based index padded to two digits, so the first image becomes
                    // 01_Reference.jpg and sorts after 00_Prompt.txt.
                    string idx = (i + 1).ToString("D2");
                    byte[] imageBytes = ImageProcessor.ScaleToMaxDim(obj.Image, maxInputDimension)
                        .EncodeToJPG(jpegQuality);
                    FileUtils.WriteAllBytesWithDirectory(Path.Combine(debugFolder, $"{idx}_Reference.jpg"), imageBytes);
                    if (!string.IsNullOrWhiteSpace(obj.Prompt))
                        FileUtils.WriteAllTextWithDirectory(Path.Combine(debugFolder, $"{idx}_Reference.txt"), obj.Prompt);
                }

                Logger.Log($"[ImageModelDebug] Saved {imagesWithPrompts.Count} input images + prompt to {debugFolder}");
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[ImageModelDebug] Failed to save debug inputs: {ex.Message}");
                // Files written before the failure stay on disk. Clearing the folder stops
                // SaveOutput from adding an output to an incomplete set.
                lastDebugFolder = null;
            }
        }

        public static void SaveInputs(string provider, string prompt, List<ImageData> inputImages,
            string filename, int maxInputDimension, int jpegQuality, string category = null)
        {
            if (!IsEnabled || inputImages == null || !inputImages.Any())
            {
                lastDebugFolder = null;
                return;
            }

            // Null images are dropped. If every image is null, the empty list makes the other
            // overload clear the pending folder.
            var withPrompts = inputImages.Where(i => i != null).Select(i => new ImageWithPrompt { Image = i }).ToList();
            SaveInputs(provider, prompt, withPrompts, filename, maxInputDimension, jpegQuality, category);
        }

        public static void SaveOutput(ImageData image)
        {
            if (!IsEnabled || string.IsNullOrEmpty(lastDebugFolder)) return;

            try
            {
                // The output is written at a fixed quality of 85 and without the scaling applied
                // to the inputs.
                FileUtils.WriteAllBytesWithDirectory(Path.Combine(lastDebugFolder, "Output.jpg"), image.EncodeToJPG(85));
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[ImageModelDebug] Failed to save debug output: {ex.Message}");
            }

            lastDebugFolder = null;
        }

        private static string SanitizeCategory(string category)
        {
            if (string.IsNullOrEmpty(category)) return "Images";
            if (category.Contains("Cover Image")) return "CoverImage";
            if (category.Contains("Cutscene")) return "Cutscene";
            return FileUtils.FileFriendlyName(category);
        }
    }
}
