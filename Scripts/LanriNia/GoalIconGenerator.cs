/*
 * Builds a circular goal icon for a generated game. It checks the goal, builds a text prompt from
 * the goal and the game prompt, and asks the image generator for images. It then attaches asset
 * metadata to the first image and saves its bytes if they are new, and finally records the asset
 * path on the game. The whole step is timed under "Goal Icon", and a missing goal or image throws
 * InvalidOperationException.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

using AILib;
using PelnoRo;

namespace LanriNia
{
    internal static class GoalIconGenerator
    {
        public static async Task Generate(AIGameDefinition game)
        {
            AIGoal? goal = game.Goal;
            if (goal == null)
            {
                throw new InvalidOperationException("[GoalIconGenerator] game.Goal is null — StoryGenerator.GenerateGoal() likely failed.");
            }

            string goalTitle = goal.Title;
            // An empty title falls back to the game title, or to "Goal" when the prompt or its
            // title is null. An empty game title still passes through.
            if (string.IsNullOrEmpty(goalTitle))
            {
                goalTitle = game.Prompt?.GameTitle ?? "Goal";
                PelnoRo.CoreServices.Logger?.LogWarning($"[GoalIconGenerator] Goal.Title was empty, using fallback: '{goalTitle}'");
            }

            using (GenerationTimingTracker.Track("Goal Icon", "Assets"))
            {
                GamePrompt? prompt = game.Prompt;

                // A set GameVisualStyle wins. Otherwise the genre's display name is used, or
                // "fantasy" when there is no prompt at all.
                string styleName = (prompt == null || !TextUtils.IsSet(prompt.GameVisualStyle))
                                    ? prompt?.GameFictionGenre.DisplayName() ?? "fantasy"
                                    : prompt.GameVisualStyle;

                string iconPrompt = $"A circular icon representing the goal of the game '{prompt?.GameTitle}': {goalTitle} -- {goal.Description}. "
                                  + $"Game premise: {prompt?.GameSummary} "
                                  + $"Render it in a '{styleName}' visual style. Make it circular with bold, clear details readable at low resolution. "
                                  + $"Do not include any text or lettering in the image.";

                // The image is requested at 512, then stored as a JPEG shrunk to 256 at quality
                // 85.
                const int displaySize = 512;

                OutputData outputData = new()
                {
                    JpegQuality = 85,
                    DownloadAsJpeg = true,
                    ShrinkToSize = 256
                };

                string fileName = FileUtils.FileFriendlyName(goalTitle);
                string assetPath = Backend.GamePersistenceUtils.BuildAssetPath("Images/Goals", $"{fileName}.jpg");

                List<GeneratedImage> images = await AISwitchboard.Obj.MeshInputImageGenerator.GenerateImages(
                    null, "Images", "Images/Goals", displaySize, false, outputData, false,
                    iconPrompt, fileName, assetPath);

                if (images == null || images.Count == 0)
                {
                    throw new InvalidOperationException($"[GoalIconGenerator] GenerateImages returned {(images == null ? "null" : "empty")} for goal '{goalTitle}'");
                }

                // Only the first image is used; any others are ignored.
                GeneratedImage img = images[0];

                var assetData = AILib.AssetMetadataBuilder.BuildBase(
                    assetPath, fileName,
                    "Goal",
                    PelnoRo.Models.MediaCategory.Goal,
                    "Goal Icon",
                    goalTitle,
                    iconPrompt);
                assetData.imagePath = assetPath;
                // With ShrinkToSize at 256 this records "256"; displaySize is used only when
                // shrinking is zero or negative.
                assetData.quality = outputData.ShrinkToSize > 0 ? outputData.ShrinkToSize.ToString() : displaySize.ToString();
                if (img.Keywords?.Any() == true)
                {
                    assetData.keywords = AssetLibraryProvider.BuildKeywords(img.Keywords, iconPrompt, "Goal Icon", fileName);
                }

                // Bytes are written only when present and not reused from the asset DB, but
                // GoalIconPath is set either way.
                if (img.ImageBytes != null && img.ImageBytes.Length > 0 && !img.FromAssetDB)
                {
                    Backend.DreamFile.Save(img.ImageBytes, assetData, false);
                }

                game.GoalIconPath = assetPath;
            }
        }
    }
}
