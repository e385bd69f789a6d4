/*
 * Asks a multimodal LLM which of four horizontal directions around a 3D mesh is its front, by
 * comparing renders of the mesh with a reference image shot from a 3/4 angle. Four independent
 * static strategies do this. Describe-then-match makes two sequential calls, and the text from the
 * first is carried into the second prompt. Markers makes one call on a marked side-by-side image.
 * Pairwise makes four parallel yes/no calls and scores them. Composite makes one call with the
 * composite and the reference as separate images. Each strategy renders through CompositeRenders,
 * builds a prompt, awaits Singleton<AIManager>.Obj.LLM.Get<T>, optionally appends one
 * DiagnosticStep per LLM call, and returns an index, a reason and the rendered texture(s).
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace LanriNia.Internal
{
    /// <summary>
    /// Holds no state, so the strategies can be called in any order. Textures returned in each
    /// tuple are not destroyed here, so releasing them falls to the caller. Intermediate renders
    /// are destroyed as soon as they have been combined into a comparison image.
    /// </summary>
    public static class OrientationDetector
    {
        /// <summary>
        /// Describe-then-match detection: ask the LLM to describe the front in detail from the reference image,
        /// then ask it to match that description against the 8-view composite.
        /// </summary>
        public static async UniTask<(int index, string reason, Texture2D image)> DetectWithDescribeThenMatch(
            GameObject meshObject,
            Texture2D referenceImage,
            ObjectType objectType,
            string objectName,
            float elevationAngle = 45f,
            Action<float, string> progress = null,
            List<DiagnosticStep> diagnostics = null)
        {
            // Progress is reported only at fixed milestones (0.1, 0.5, 0.7). Completion is not
            // reported by this method.
            progress?.Invoke(0.1f, "AI describing front from reference...");

            // Step 1: Describe the front of the object from the reference image
            var describePrompt = new StringBuilder();
            describePrompt.AppendLine($"This is a reference image of '{objectName}' rendered from an angled 3/4 perspective.");
            describePrompt.AppendLine("The most prominent face visible is the front/primary face of the object.");
            describePrompt.AppendLine("Describe in detail what the FRONT looks like - focus on distinctive visual features,");
            describePrompt.AppendLine("shapes, openings, decorations, or structural elements that would help identify this face from other angles.");
            // The seating hint fixes which side counts as front for chairs and sofas, where the
            // most visible face could otherwise be read as the backrest.
            if (objectType.IsSeating())
                describePrompt.AppendLine("For seating, the front is the open side where someone sits (opposite the backrest).");

            // The same label is used as the image prompt and as the diagnostic caption, so the log
            // shows exactly the text the model received with the image.
            var refLabel = "Reference concept image (3/4 angle, front face is most prominent).";
            var describeImages = new[] {
                new ImageWithPrompt { Image = referenceImage.ToImageData(), Prompt = refLabel }
            };

            var describeSw = Stopwatch.StartNew();
            // This call must finish before step 3, because the match prompt embeds both fields of
            // this response. That is why the two LLM calls are awaited one after the other.
            var descResult = await Singleton<AIManager>.Obj.LLM.Get<FrontDescriptionResult>(
                describePrompt.ToString(),
                $"Describe Front: {objectName}",
                AILogType.Reasoning,
                describeImages);
            // The stopwatch wraps only the awaited call, so ElapsedMs measures model latency and
            // excludes prompt building and rendering.
            describeSw.Stop();

            diagnostics?.Add(new DiagnosticStep
            {
                Label = "Describe Front",
                Prompt = describePrompt.ToString(),
                Images = new[] { referenceImage },
                ImageCaptions = new[] { refLabel },
                Response = $"Category: {descResult.objectCategory}\nDescription: {descResult.frontDescription}",
                ElapsedMs = describeSw.ElapsedMilliseconds
            });

            // Step 2: Render 8-view composite
            progress?.Invoke(0.5f, "Rendering composite views...");
            // The composite is rendered after the description step, so its render time is excluded
            // from both recorded timings.
            var composite = CompositeRenders.GetPerspectiveComposite(meshObject, elevationAngle);

            // Step 3: Match the description against the composite
            var matchPrompt = new StringBuilder();
            // The category returned by step 1 is injected here to give the second call context it
            // would otherwise lack. A null category interpolates as empty parentheses.
            matchPrompt.AppendLine($"This composite shows a 3D mesh of '{objectName}' ({descResult.objectCategory}) from multiple angles.");
            matchPrompt.AppendLine("Top row: side views (0° elevation). Bottom row: isometric views (45° elevation). Both show 4 columns (1-4).");
            matchPrompt.AppendLine();
            matchPrompt.AppendLine("Based on this description of what the FRONT looks like:");
            // The description is quoted verbatim. If it is null, the interpolation yields empty
            // quotes, and the model then has nothing to match against.
            matchPrompt.AppendLine($"\"{descResult.frontDescription}\"");
            matchPrompt.AppendLine();
            matchPrompt.AppendLine("Which column (1-4) best matches this front description?");

            progress?.Invoke(0.7f, "AI matching description to views...");

            var matchLabel = "Composite showing 4 angles of the 3D mesh.";
            var matchImages = new[] {
                new ImageWithPrompt { Image = composite.ToImageData(), Prompt = matchLabel }
            };

            // Restart resets the elapsed time to zero and starts again, so the second diagnostic's
            // ElapsedMs covers only the match call, not the total.
            describeSw.Restart();
            var result = await Singleton<AIManager>.Obj.LLM.Get<DescriptionMatchResult>(
                matchPrompt.ToString(),
                $"Match Front: {objectName}",
                AILogType.Reasoning,
                matchImages);
            describeSw.Stop();

            diagnostics?.Add(new DiagnosticStep
            {
                Label = "Match to Views",
                Prompt = matchPrompt.ToString(),
                Images = new[] { composite },
                ImageCaptions = new[] { matchLabel },
                Response = $"Column: {result.indexOfFront} ({result.confidence}%)\nReason: {result.reason}",
                ElapsedMs = describeSw.ElapsedMilliseconds
            });

            // The returned reason chains both steps, so a wrong answer can be traced to either a
            // poor description or a poor match.
            var combinedReason = $"Front described as: \"{descResult.frontDescription}\" → Matched to column {result.indexOfFront}: {result.reason}";
            // indexOfFront is passed through exactly as the model returned it, with no range
            // check. A value outside 1-4 therefore reaches the caller unchanged.
            return (result.indexOfFront, combinedReason, composite);
        }

        /// <summary>
        /// Uses a single LLM call on one image: the reference on the left and an isometric render
        /// with four numbered direction markers on the right. The returned index is the marker
        /// number the model chose.
        /// </summary>
        public static async UniTask<(int index, string reason, Texture2D image)> DetectWithMarkers(
            GameObject meshObject,
            Texture2D referenceImage,
            ObjectType objectType,
            string objectName,
            Action<float, string> progress = null,
            List<DiagnosticStep> diagnostics = null)
        {
            progress?.Invoke(0.1f, "Rendering with direction markers...");

            // Only sideBySide is used after composing, so the marked render is destroyed
            // immediately and only the comparison image survives as the returned texture.
            var markedView = CompositeRenders.GetIsometricWithDirectionalMarkers(meshObject);
            var sideBySide = CompositeRenders.CreateSideBySideComparison(referenceImage, markedView);
            UnityUtils.SmartDestroy(markedView);

            var prompt = new StringBuilder();
            prompt.AppendLine($"Look at this side-by-side image. LEFT: the original concept/reference image of '{objectName}' (rendered from an angled 3/4 perspective). RIGHT: the 3D mesh rendered from an isometric view with numbered direction markers.");
            prompt.AppendLine("The 4 colored numbered circles mark cardinal directions around the mesh:");
            // The prompt defines markers relative to marker 1: 2 is 90° clockwise, 3 is opposite,
            // and 4 is 90° counter-clockwise. Any change to the marker layout in the renderer must
            // be reflected here.
            prompt.AppendLine(" - Marker 1 (Red) - one direction");
            prompt.AppendLine(" - Marker 2 (Blue) - 90° clockwise from 1");
            prompt.AppendLine(" - Marker 3 (Green) - opposite of 1");
            prompt.AppendLine(" - Marker 4 (Yellow) - 90° counter-clockwise from 1");
            prompt.AppendLine();
            prompt.AppendLine("Which numbered marker is closest to the FRONT of the object? The front is the most prominent face visible in the reference image.");
            prompt.AppendLine("The reference is a 3/4 view, so identify which face is most prominently featured and match it to a marker direction.");

            // Type-specific hints are appended after the main question and are combined when both
            // apply.
            if (objectType.IsSeating())
                prompt.AppendLine("For seating, the front is the side where someone would sit (opposite the backrest).");

            if (objectType.IsWallMounted())
                prompt.AppendLine("For wall-mounted objects, the front is the side that faces outward (away from the wall).");

            var comparisonLabel = "LEFT: reference concept image (3/4 angle). RIGHT: 3D mesh with numbered direction markers.";
            var images = new[]
            {
                new ImageWithPrompt { Image = sideBySide.ToImageData(), Prompt = comparisonLabel }
            };

            progress?.Invoke(0.3f, "AI analyzing direction markers...");

            // Timing covers only the awaited model call, not the render and compose steps above.
            var markerSw = Stopwatch.StartNew();
            var result = await Singleton<AIManager>.Obj.LLM.Get<MarkerOrientationResult>(
                prompt.ToString(),
                $"Orientation Markers: {objectName}",
                AILogType.Reasoning,
                images);
            markerSw.Stop();

            diagnostics?.Add(new DiagnosticStep
            {
                Label = "Analyze Markers",
                Prompt = prompt.ToString(),
                Images = new[] { sideBySide },
                ImageCaptions = new[] { comparisonLabel },
                Response = $"Front: Marker {result.indexOfFront} ({result.confidence}%)\nReason: {result.reason}",
                ElapsedMs = markerSw.ElapsedMilliseconds
            });

            // The reason is returned as given by the model. Unlike describe-then-match, no extra
            // context is prepended.
            return (result.indexOfFront, result.reason, sideBySide);
        }

        /// <summary>
        /// Makes four parallel yes/no comparisons, one per straight-on side view, each shown next
        /// to the reference. The verdicts are folded into a signed score, and the highest-scoring
        /// view wins. All four comparison images are returned.
        /// </summary>
        public static async UniTask<(int index, string reason, Texture2D[] images)> DetectWithPairwise(
            GameObject meshObject,
            Texture2D referenceImage,
            ObjectType objectType,
            string objectName,
            Action<float, string> progress = null,
            List<DiagnosticStep> diagnostics = null)
        {
            progress?.Invoke(0.1f, "Rendering side views...");

            // The loop below reads indices 0-3, so at least four side views must come back from
            // the renderer.
            var sideViews = CompositeRenders.GetIndividualSideViews(meshObject);
            var sideBySideImages = new Texture2D[4];
            for (int i = 0; i < 4; i++)
            {
                sideBySideImages[i] = CompositeRenders.CreateSideBySideComparison(referenceImage, sideViews[i]);
                // Each side view is destroyed right after pairing, because only the combined
                // comparison texture is kept.
                UnityUtils.SmartDestroy(sideViews[i]);
            }

            // One prompt text is shared by all four calls. Only the attached image and its caption
            // vary per view.
            var prompt = new StringBuilder();
            prompt.AppendLine($"Compare these two images of '{objectName}'.");
            prompt.AppendLine("LEFT: a concept/reference image rendered from an angled 3/4 perspective. The object's front/primary face is the most prominent side visible.");
            prompt.AppendLine("RIGHT: the 3D mesh rendered from one specific straight-on side angle.");
            prompt.AppendLine();
            prompt.AppendLine("Does the RIGHT view show the same FRONT face that is most prominently featured in the reference image?");
            prompt.AppendLine("The angles will differ (reference is 3/4, right is straight-on), so focus on matching the structural features, not the exact angle.");

            if (objectType.IsSeating())
                prompt.AppendLine("For seating, the front is the side where someone would sit.");

            if (objectType.IsWallMounted())
                prompt.AppendLine("For wall-mounted objects, the front faces outward from the wall.");

            progress?.Invoke(0.3f, "AI comparing views (4 parallel)...");

            var comparisonLabels = new string[4];
            // Every request is issued inside the loop and none is awaited there, so all four run
            // concurrently and are joined by WhenAll below.
            var tasks = new UniTask<OrientationBinaryResult>[4];
            for (int i = 0; i < 4; i++)
            {
                comparisonLabels[i] = $"Side-by-side comparison: LEFT=reference, RIGHT=view {i + 1} of 4.";
                var images = new[]
                {
                    new ImageWithPrompt { Image = sideBySideImages[i].ToImageData(), Prompt = comparisonLabels[i] }
                };
                tasks[i] = Singleton<AIManager>.Obj.LLM.Get<OrientationBinaryResult>(
                    prompt.ToString(),
                    $"Orientation Binary {i + 1}: {objectName}",
                    AILogType.Reasoning,
                    images).AsUniTask();
            }

            // The stopwatch starts after all four requests were issued. It therefore measures the
            // remaining wait until the slowest one completes.
            var compareSw = Stopwatch.StartNew();
            var results = await UniTask.WhenAll(tasks);
            compareSw.Stop();

            // bestScore starts at int.MinValue, so view 1 always sets an initial best even if its
            // score is a strongly negative NO.
            int bestIndex = 0;
            int bestScore = int.MinValue;
            var reasonBuilder = new StringBuilder();
            for (int i = 0; i < 4; i++)
            {
                // YES maps to +confidence and NO to -confidence. For example, views scored NO 80,
                // YES 60, YES 90 and NO 10 give -80, 60, 90 and -10, so view 3 wins. If every view
                // says NO, the least confident NO wins: -20 beats -70.
                int score = results[i].isThisFront ? results[i].confidence : -results[i].confidence;
                string verdict = results[i].isThisFront ? "YES" : "NO";
                reasonBuilder.AppendLine($"View {i + 1}: {verdict} ({results[i].confidence}%) - {results[i].reason}");
                // The comparison is strict, so on equal scores the earlier view keeps the win.
                if (score > bestScore)
                {
                    bestScore = score;
                    bestIndex = i;
                }

                diagnostics?.Add(new DiagnosticStep
                {
                    Label = $"Binary Compare View {i + 1}",
                    Prompt = prompt.ToString(),
                    Images = new[] { sideBySideImages[i] },
                    ImageCaptions = new[] { comparisonLabels[i] },
                    Response = $"{verdict} ({results[i].confidence}%)\nReason: {results[i].reason}",
                    ElapsedMs = compareSw.ElapsedMilliseconds / 4f
                });
            }

            // The +1 turns the 0-based loop index into the 1-based view number used in the labels.
            // The reason lists the verdicts of all four views, in order.
            return (bestIndex + 1, reasonBuilder.ToString(), sideBySideImages);
        }

        /// <summary>
        /// Sends the composite and the reference as two separate images in a single call, instead
        /// of merging them into one picture.
        /// </summary>
        public static async UniTask<(int index, string reason, Texture2D image)> DetectWithComposite(
            GameObject meshObject,
            Texture2D referenceImage,
            ObjectType objectType,
            string objectName,
            float elevationAngle = 45f,
            Action<float, string> progress = null,
            List<DiagnosticStep> diagnostics = null)
        {
            progress?.Invoke(0.1f, "Rendering 8-view composite...");

            var composite = CompositeRenders.GetPerspectiveComposite(meshObject, elevationAngle);

            var prompt = new StringBuilder();
            prompt.AppendLine($"This composite shows a 3D mesh of '{objectName}' from 8 angles.");
            // The prompt tells the model the grid layout: two rows of four views with columns
            // numbered 1-4. The chosen column is the index returned.
            prompt.AppendLine("Top row: 4 side views (0° elevation). Bottom row: 4 isometric views (45° elevation). Columns are labeled 1-4.");
            prompt.AppendLine();
            prompt.AppendLine("A second reference image shows the original concept art (rendered from a 3/4 angled perspective).");
            prompt.AppendLine("The most prominent face in the reference is the FRONT of the object.");
            prompt.AppendLine("Which column (1-4) in the composite best matches that front face?");

            if (objectType.IsSeating())
                prompt.AppendLine("For seating, the front is the side where someone would sit.");

            if (objectType.IsWallMounted())
                prompt.AppendLine("For wall-mounted objects, the front faces outward from the wall.");

            var compositeLabel = "8-view composite: top row = side views, bottom row = isometric views, columns 1-4.";
            var refLabel = "Reference concept image (3/4 angle, front face is most prominent).";
            // Order matters: the composite comes first because the prompt calls the reference "a
            // second" image. Swapping the two would contradict the prompt text.
            var images = new[]
            {
                new ImageWithPrompt { Image = composite.ToImageData(), Prompt = compositeLabel },
                new ImageWithPrompt { Image = referenceImage.ToImageData(), Prompt = refLabel }
            };

            progress?.Invoke(0.3f, "AI analyzing composite...");

            var compositeSw = Stopwatch.StartNew();
            var result = await Singleton<AIManager>.Obj.LLM.Get<CompositeOrientationResult>(
                prompt.ToString(),
                $"Orientation Composite: {objectName}",
                AILogType.Reasoning,
                images);
            compositeSw.Stop();

            diagnostics?.Add(new DiagnosticStep
            {
                Label = "Analyze 8-View Composite",
                Prompt = prompt.ToString(),
                Images = new[] { composite, referenceImage },
                ImageCaptions = new[] { compositeLabel, refLabel },
                Response = $"Front: Column {result.indexOfFront} ({result.confidence}%)\nReason: {result.reason}",
                ElapsedMs = compositeSw.ElapsedMilliseconds
            });

            // The column index and reason are returned as the model gave them. The returned
            // texture is the composite only, not the reference.
            return (result.indexOfFront, result.reason, composite);
        }
    }
    /// <summary>
    /// Answer shape for one pairwise comparison. DetectWithPairwise reads all three fields and
    /// turns isThisFront plus confidence into a signed score.
    /// </summary>
    public class OrientationBinaryResult
    {
        [Description("Is this view the front of the object? True if this view matches the reference image's front.")]
        public bool isThisFront { get; set; }

        [Description("Confidence from 0-100 that this assessment is correct.")]
        public int confidence { get; set; }

        [Description("Brief reason for the assessment.")]
        public string reason { get; set; }
    }
    /// <summary>
    /// Answer shape for the describe step. Both fields are interpolated into the match prompt, and
    /// frontDescription also appears in the combined reason.
    /// </summary>
    public class FrontDescriptionResult
    {
        [Description("Detailed visual description of what the front/primary face of this object looks like, including key features, shapes, and distinguishing elements visible from the front.")]
        public string frontDescription { get; set; }

        [Description("The type/category of the object (e.g., chair, table, lamp).")]
        public string objectCategory { get; set; }
    }
    /// <summary>
    /// Answer shape for the match step. Its index description maps views 1-4 to rotations of 180°,
    /// 270°, 0° and 90°, in that order, while the match prompt speaks only of columns 1-4.
    /// </summary>
    public class DescriptionMatchResult
    {
        [Description("Which view (1-4) best matches the description of the front. Views are at 180°, 270°, 0°, 90° horizontal rotation.")]
        public int indexOfFront { get; set; }

        [Description("Confidence from 0-100.")]
        public int confidence { get; set; }

        [Description("Brief reason for the match.")]
        public string reason { get; set; }
    }

}
