/*
 * Builds a UI Toolkit row for one cutscene event and lets the user rewrite its panel or clip
 * descriptions, pay for a regeneration tier and re-render it. The event holds a panel-based
 * CutsceneData or a clip-based UltraCutsceneData, and RefreshVisuals reads whichever is present,
 * preferring CutsceneData. OpenEditAsync runs the modal, spends the cost, reshapes the event for
 * the chosen tier, clears its cached media, renders under a tier override and then refreshes the
 * row.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using PelnoRo;
using PelnoRo.Models;
using GameLogic.Internal;
using UnityEngine.UIElements;
using AILib;

namespace GameEditor.Internal.Views.Rows
{
    /// <summary>One row per cutscene event. Shows the cached thumbnail and the first panel or clip description.
    /// Edit opens RegenWithCostModal with panel/clip description fields, then re-renders the cutscene
    /// via CutsceneMediaRenderer. Migrates between CutsceneData and UltraCutsceneData
    /// when the chosen tier crosses the threshold.</summary>
    internal class CutsceneRow
    {
        private readonly EditSession session;
        private readonly AIStep step;
        private readonly AIGameEvent evt;
        /// <summary>
        /// Zero-based position of the event within the step; the modal title shows it one-based, so
        /// index 0 appears as #1.
        /// </summary>
        private readonly int evtIndex;
        private readonly VisualElement modalHost;

        private readonly VisualElement thumb;
        private readonly Label descLabel;

        public VisualElement Root { get; }

        public CutsceneRow(EditSession session, AIStep step, AIGameEvent evt, int evtIndex, VisualElement modalHost)
        {
            this.session = session;
            this.step = step;
            this.evt = evt;
            this.evtIndex = evtIndex;
            this.modalHost = modalHost;

            Root = new VisualElement();
            Root.AddToClassList("cutscene-row");

            thumb = new VisualElement();
            thumb.AddToClassList("cutscene-row__thumb");
            Root.Add(thumb);

            var textCol = new VisualElement();
            textCol.AddToClassList("cutscene-row__text");
            var nameLabel = new Label(step.Name);
            nameLabel.AddToClassList("cutscene-row__name");
            descLabel = new Label();
            descLabel.AddToClassList("cutscene-row__description");
            textCol.Add(nameLabel);
            textCol.Add(descLabel);
            Root.Add(textCol);

            // Forget runs the async edit flow from the synchronous click callback without awaiting
            // it.
            var editBtn = new Button(() => OpenEditAsync().Forget()) { text = "✎ Edit" };
            editBtn.AddToClassList("cutscene-row__edit-btn");
            editBtn.AddToClassList("editor-btn");
            editBtn.AddToClassList("df-fx");
            Root.Add(editBtn);

            // Fills the description and thumbnail at once, so the row is complete before any edit.
            RefreshVisuals();
        }

        private void RefreshVisuals()
        {
            string firstDesc = null;
            // Takes the first panel's description when CutsceneData has panels and otherwise the
            // first clip's; firstDesc stays null when both lists are missing or empty.
            if (evt.CutsceneData?.Panels != null && evt.CutsceneData.Panels.Count > 0)
                firstDesc = evt.CutsceneData.Panels[0].Description;
            else if (evt.UltraCutsceneData?.Clips != null && evt.UltraCutsceneData.Clips.Count > 0)
                firstDesc = evt.UltraCutsceneData.Clips[0].ImageDescription;
            // Example: a 250-character description shows its first 200 characters plus an
            // ellipsis, and a null one shows the placeholder.
            descLabel.text = Truncate(firstDesc ?? "(no description)", 200);

            // The thumbnail also prefers the CutsceneData cached image and falls back to the first
            // clip's cached image only when that path is null or empty.
            string thumbPath = evt.CutsceneData?.CachedImagePath;
            if (string.IsNullOrEmpty(thumbPath) && evt.UltraCutsceneData?.Clips != null && evt.UltraCutsceneData.Clips.Count > 0)
                thumbPath = evt.UltraCutsceneData.Clips[0].CachedImagePath;

            if (!string.IsNullOrEmpty(thumbPath))
            {
                // The stored asset path is converted to a local file path; if loading returns
                // null, the existing background is left unchanged.
                var tex = ImageProcessingUtils.LoadTextureFromPath(FileUtils.GetLocalPathFromAssetPath(thumbPath));
                if (tex != null) thumb.style.backgroundImage = new StyleBackground(tex);
            }
        }

        private async UniTaskVoid OpenEditAsync()
        {
            // The fields carry setters onto the event's panels or clips, so the modal edits the
            // event data itself and not a copy.
            var fields = BuildFields();
            var result = await RegenWithCostModal.Show(
                modalHost,
                $"Edit Cutscene — {step.Name} #{evtIndex + 1}",
                fields,
                SwitchboardConfigExtensions.ActiveQualityLevel,
                t => RegenCostController.ComputeCost(t, DisplayCategory.Cutscene));
            // A cancel returns here, before any cost is spent.
            if (!result.Confirmed) return;

            // Charges the cost for the tier picked in the modal; if the spend fails, nothing is
            // migrated, cleared or rendered.
            bool ok = await RegenCostController.SpendForRegen(DisplayCategory.Cutscene, result.Tier);
            if (!ok) return;

            // Runs before the cache clear so that the clear targets the shape that now exists for
            // the chosen tier.
            MigrateShapeForTier(result.Tier);

            // MaxQualityVideo is the only tier that uses the clip-based UltraCutsceneData shape;
            // every other tier uses panel-based CutsceneData.
            if (result.Tier == GenerationQuality.MaxQualityVideo)
                CutsceneShapeUtil.ClearCaches(evt.UltraCutsceneData);
            else
                CutsceneShapeUtil.ClearCaches(evt.CutsceneData);

            // optionIndex is null and the name is fixed to opening_cutscene for every row.
            var ctx = CutsceneContextExtensions.ToCutsceneContext(evt,
                step.Name, evtIndex,
                optionIndex: null,
                name: "opening_cutscene");

            // Renders video only for MaxQualityVideo; every other tier renders images.
            var mode = result.Tier == GenerationQuality.MaxQualityVideo
                ? MediaGenerationMode.Videos
                : MediaGenerationMode.Images;

            // The using block scopes the tier override, so it is disposed as soon as the render
            // finishes.
            using (TierOverrideScope.Push(result.Tier))
                await CutsceneMediaRenderer.Render(ctx, AIGameDefinition.CurrentPristineGame, mode);

            // Re-reads the event so the new description and cached thumbnail appear.
            RefreshVisuals();
        }

        private List<RegenField> BuildFields()
        {
            var fields = new List<RegenField>();
            if (evt.CutsceneData?.Panels != null)
            {
                // Builds fields from the CutsceneData panels when that list exists and otherwise
                // from the UltraCutsceneData clips; an event with neither gets an empty list.
                for (int i = 0; i < evt.CutsceneData.Panels.Count; i++)
                {
                    // The loop-local copy gives each lambda its own panel; labels are one-based,
                    // so index 0 becomes "Panel 1".
                    var panel = evt.CutsceneData.Panels[i];
                    fields.Add(new RegenField
                    {
                        Label = $"Panel {i+1}",
                        Getter = () => panel.Description,
                        Setter = v => panel.Description = v
                    });
                }
            }
            else if (evt.UltraCutsceneData?.Clips != null)
            {
                for (int i = 0; i < evt.UltraCutsceneData.Clips.Count; i++)
                {
                    var clip = evt.UltraCutsceneData.Clips[i];
                    fields.Add(new RegenField
                    {
                        Label = $"Clip {i+1}",
                        Getter = () => clip.ImageDescription,
                        Setter = v => clip.ImageDescription = v
                    });
                }
            }
            return fields;
        }

        private void MigrateShapeForTier(GenerationQuality tier)
        {
            // Leaves only one shape on the event. The video tier converts panels to clips when no
            // clips exist yet and then drops CutsceneData; other tiers do the reverse. If the
            // target shape already exists, it is kept and the other shape is discarded without
            // conversion.
            if (tier == GenerationQuality.MaxQualityVideo)
            {
                if (evt.UltraCutsceneData == null && evt.CutsceneData != null)
                    evt.UltraCutsceneData = CutsceneShapeUtil.MigrateToUltra(evt.CutsceneData);
                evt.CutsceneData = null;
            }
            else
            {
                if (evt.CutsceneData == null && evt.UltraCutsceneData != null)
                    evt.CutsceneData = CutsceneShapeUtil.MigrateFromUltra(evt.UltraCutsceneData);
                evt.UltraCutsceneData = null;
            }
        }

        /// <summary>
        /// Returns null unchanged; strings of max characters or fewer pass through untouched.
        /// </summary>
        private static string Truncate(string s, int max) =>
            (s == null || s.Length <= max) ? s : s.Substring(0, max) + "…";
    }
}
