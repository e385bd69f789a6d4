/*
 * Asks the default or a supplied language model to estimate an object's size and pick its front
 * view from a multi-angle composite, then corrects that pick with a pixel check. BuildPrompt
 * assembles the instructions from the object type, name, description, intended size and game
 * style. AnalyzeDimensions sends the prompt with the composite and passes the parsed result to
 * ValidateFlatObjectOrientation, which may overwrite frontViewIndex in place.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AILib;
using PelnoRo;

namespace LanriNia.Internal
{
    public static class ObjectCleanerDimensions
    {
        /// <summary>
        /// Returns the model's parsed ObjectCleanResult after the orientation check. The llm
        /// parameter lets a caller substitute a model; otherwise LLMDefault.Instance is used.
        /// </summary>
        public static async Task<ObjectCleanResult> AnalyzeDimensions(ImageData composite, ObjectType objectType, string objectName, string objectDescription, Vector3? originalSize = null, ObjectMounting? mounting = null, Action<float, string>? progress = null, int retryAttempts = 0, ImageData? referenceImage = null, ILLM? llm = null)
        {
            var cleanPrompt = BuildPrompt(objectType, objectName, objectDescription, originalSize, mounting);

            // Shown only on retries and numbered from one: retryAttempts 0 adds nothing, and
            // retryAttempts 1 adds " (Attempt 2)".
            var retryNote = retryAttempts > 0 ? $" (Attempt {retryAttempts + 1})" : "";
            // The single image carries its own caption so that the model is told it is a
            // multi-angle composite.
            var images = new ImageWithPrompt[] {
                new ImageWithPrompt { Image = composite, Prompt = "COMPOSITE: This shows the 3D model rendered from multiple angles." }
            };

            // Wraps the model call so that progress is reported as an estimate while the call
            // runs, with the retry note in the status text.
            var result = await ProgressWaiter.WaitWithProgressEstimate(
                                (llm ?? LLMDefault.Instance).Get<ObjectCleanResult>(
                                    cleanPrompt, $"Size & Orient {objectName}",
                                    AILogType.Progress, images, 2048),
                                progress, $"Calculating size & orientation{retryNote}...", 5f);

            // Runs after the model answers, so a thin-edge front pick is corrected before the
            // result is returned.
            ValidateFlatObjectOrientation(result, composite, objectName);

            return result;
        }

        /// <summary>
        /// LLM sometimes picks an edge/thin view for flat objects (doors, flat monoliths, discs).
        /// Use max useful-surface ratio to detect impossible thin-edge selections and override
        /// to the image with the highest surface ratio.
        /// </summary>
        private static void ValidateFlatObjectOrientation(ObjectCleanResult result, ImageData composite, string objectName)
        {
            // The image processor may not be available yet; validation is skipped then.
            float[]? ratios = CoreServices.ImageProcessor?.GetColumnContentRatios(composite, 4);
            // The check needs exactly one ratio per view column. Any other count means the ratios
            // cannot be matched to views 1-4, so the model's pick is kept.
            if (ratios == null || ratios.Length != 4)
            {
                CoreServices.Logger?.Log($"[ObjectCleaner] Orientation validation skipped for '{objectName}': ratios={ratios?.Length ?? -1}, bytes={composite?.Bytes?.Length ?? 0}");
                return;
            }

            float maxRatio = ratios.Max();
            // If every column is empty there is no surface to compare, so the pick is left
            // unchanged.
            if (maxRatio <= 0f)
            {
                CoreServices.Logger?.Log($"[ObjectCleaner] Orientation validation: no content detected for '{objectName}'");
                return;
            }

            // frontViewIndex is one-based while ratios is zero-based. A pick outside 1-4 is left
            // untouched.
            int chosenIdx = result.frontViewIndex - 1;
            if (chosenIdx < 0 || chosenIdx >= ratios.Length) return;

            float chosenRatio = ratios[chosenIdx];
            // A view counts as an edge when it has less than half the content of the fullest
            // column. Example: with ratios 60%, 10%, 55%, 12% and view 2 picked, 10% is below 30%,
            // so the pick is overridden.
            bool isThinEdge = chosenRatio < maxRatio * 0.5f;

            string ratiosStr = string.Join(", ", ratios.Select(r => $"{r:P0}"));
            CoreServices.Logger?.Log($"[ObjectCleaner] Orientation check for '{objectName}': AI picked col {result.frontViewIndex} ({chosenRatio:P0}), ratios=[{ratiosStr}], isThinEdge={isThinEdge}");

            if (!isThinEdge) return;

            // IndexOf returns the first column holding the maximum, so ties go to the leftmost
            // view. In the example above that is index 0, stored as frontViewIndex 1.
            int betterIdx = Array.IndexOf(ratios, maxRatio);
            CoreServices.Logger?.Log($"[ObjectCleaner] Flat object orientation override for '{objectName}': " +
                $"AI picked col {result.frontViewIndex} (content={chosenRatio:P0}), " +
                $"overriding to col {betterIdx + 1} (content={ratios[betterIdx]:P0}). " +
                "Ratios: [" + string.Join(", ", ratios.Select(r => $"{r:P0}")) + "]");
            result.frontViewIndex = betterIdx + 1;
        }

        /// <summary>
        /// Builds the prompt in a fixed order: the task and description, the optional game style,
        /// the optional intended size, the axis rule and type hints, the view-numbering rules, and
        /// finally the type's own notes. The view numbering and the four-column pixel check both
        /// assume views 1-4 run left to right.
        /// </summary>
        public static string BuildPrompt(ObjectType objectType, string objectName, string objectDescription, Vector3? originalSize, ObjectMounting? mounting)
        {


            var typeLabelFixed = TextUtils.RemoveCamelCase(objectType.ToString());

            var cleanPrompt = $"Estimate the size of this {typeLabelFixed}, '{objectName}', in meters. It should look like its description: '{objectDescription}'";


            // The style is appended only when a current game with a prompt exists. Otherwise the
            // first sentence ends at the description.
            var gamePrompt = AIGameDefinition.CurrentGame?.Prompt;
            if (gamePrompt is not null)
                cleanPrompt += $" with a genre style of '{gamePrompt.GameFictionGenre.DisplayName()}' and visual style of '{gamePrompt.GameVisualStyle}'";
            cleanPrompt += "\n";


            // When the intended size is known, it is given with two decimals per axis and marked
            // as the primary reference.
            if (originalSize.HasValue)
            {
                cleanPrompt += $" - IMPORTANT: The intended real-world size of this object is approximately ({originalSize.Value.x:F2}, {originalSize.Value.y:F2}, {originalSize.Value.z:F2}) meters (X, Y, Z). Use this as your primary reference for the size estimate. Only deviate significantly if the 3D mesh clearly represents something much larger or smaller than these dimensions.\n";
            }

            cleanPrompt += $" - The vertical axis is Y.\n";
            if (objectType == ObjectType.Desk)
                cleanPrompt += $" - Desks: width and depth are horizontal (X and Z); height Y is usually the smallest of the three for a normal sitting desk (~0.72-0.85m). Do not treat the longest visible span in the render as height if that is the desktop width or depth.\n";

            cleanPrompt +=
              "The composite image contains two rows of 4 images each. The top row shows the object from a horizontal perspective (0 degrees elevation), and the bottom row shows it from a 45-degree elevated perspective. Both rows show the same 4 angles, numbered views 1-4 left to right.\n" +
              "ORIENTATION — Examine all 4 views, then set frontViewIndex to the view showing the FRONT FACE. Compare what is visible in each view and pick the one that best shows the primary interactive face — examine every view, not just the first.\n" +
              "Some views may show the object edge-on as a thin vertical strip: those are EDGE views, never the front face. The front face is a view showing the large flat or round surface.\n" +
              "The front face is the side people interact with or look at:\n" +
              " - Statues/busts: where the figure's face looks directly at the viewer.\n" +
              " - Seating: where the person sits, facing the cushions.\n" +
              " - Desks: the side with drawers or where the user works from.\n" +
              " - Cabinets: the side with drawers/doors that open.\n" +
              " - Flat or round objects (doors, windows, art, hatches, portholes): the full decorated face, never the thin edge view.\n" +
              " - The back face is typically plain, flat, or featureless.\n";

            // Wall mount hint: ask for the view showing the wall-facing side
            if (objectType.IsWallMounted())
                cleanPrompt +=
                " - For this wall mounted object, set wallViewIndex to the view showing the WALL FACE — the plain side that sits against the wall (usually the featureless back panel or mounting backer).\n";

            // Flat thin objects (doors, windows): two views show a usable surface,
            // two show only the thin edge.
            if (objectType == ObjectType.Door || objectType == ObjectType.Window)
                cleanPrompt += " - This object is flat and thin: two views show the full face (the door/window surface with panels, handle, or glass) and two views show only the thin edge (a narrow strip with no surface detail). The front face must be a full-face view — never an edge view. The wall face is the OPPOSITE full-face view (the plainer back), not an edge.\n";
            else if (objectType.IsWallMounted() && objectType != ObjectType.Trophy)
                cleanPrompt += " - Mesh yaw uses only the front face for this type: pick the room-facing view (match the reference image if given). The wall face is the plain flat back — on thin slabs the front face and wall face are different views.\n";

            // Type-specific notes come last, after all shared rules.
            cleanPrompt +=
       "Notes:\n" +
             objectType.GetPromptDescription();

            return cleanPrompt;
        }
    }
}
