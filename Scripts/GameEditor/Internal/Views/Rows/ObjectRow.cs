/*
 * Builds a row for one object element that shows a preview, its name and its visual description,
 * and lets the user edit the description and regenerate the object at a chosen tier. The preview
 * comes from a pooled MeshPreviewRig render texture and falls back to the visual's rendered image.
 * OpenEditAsync records an undo for the old description, charges the cost, releases the pooled
 * rig, resets the generation status, regenerates under a tier override and rebinds the preview.
 */
using Cysharp.Threading.Tasks;
using PelnoRo;
using PelnoRo.Models;
using System.Collections.Generic;
using UnityEngine.UIElements;
using AILib;

namespace GameEditor.Internal.Views.Rows
{
    /// <summary>One row per object element in the game. Edits a single visual description.</summary>
    internal class ObjectRow
    {
        private readonly EditSession session;
        private readonly AIElement element;
        private readonly AIVisualObject visual;
        private readonly AIStoryObject story;
        private readonly VisualElement modalHost;

        private readonly VisualElement previewSlot;
        private readonly Label descLabel;
        private MeshPreviewRig rig;

        public VisualElement Root { get; }

        public ObjectRow(EditSession session, AIElement element, VisualElement modalHost)
        {
            this.session = session;
            this.element = element;
            // The direct cast throws if Visual is not an AIVisualObject; Story uses as, so story
            // can be null and is passed to the generator that way.
            this.visual = (AIVisualObject)element.Visual;
            this.story = element.Story as AIStoryObject;
            this.modalHost = modalHost;

            Root = new VisualElement();
            Root.AddToClassList("character-row");

            previewSlot = new VisualElement();
            previewSlot.AddToClassList("character-row__preview");
            Root.Add(previewSlot);

            var textCol = new VisualElement();
            textCol.AddToClassList("character-row__text");
            var nameLabel = new Label(element.Name);
            nameLabel.AddToClassList("character-row__name");
            descLabel = new Label(visual.VisualDescription ?? string.Empty);
            descLabel.AddToClassList("character-row__description");
            textCol.Add(nameLabel);
            textCol.Add(descLabel);
            Root.Add(textCol);

            var editBtn = new Button(() => OpenEditAsync().Forget()) { text = "✎ Edit" };
            editBtn.AddToClassList("character-row__edit-btn");
            editBtn.AddToClassList("editor-btn");
            editBtn.AddToClassList("df-fx");
            Root.Add(editBtn);

            // Binding is fire-and-forget, so the slot shows no preview until the pool returns a
            // rig.
            BindPreviewAsync().Forget();
        }

        private async UniTask BindPreviewAsync()
        {
            rig = await MeshPreviewPool.Obj.Acquire(visual, false);
            // A rig with a render texture gives a live rotating preview; otherwise the static
            // RenderedImage is used if present, and if not, the slot stays empty.
            if (rig?.RT != null)
            {
                previewSlot.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(rig.RT));
                rig.StartRotation(previewSlot);
                return;
            }
            var ai = visual.RenderedImage;
            if (ai != null)
                previewSlot.style.backgroundImage = new StyleBackground(ai.ToTexture2D());
        }

        private async UniTaskVoid OpenEditAsync()
        {
            // Captured before the modal because the field setter changes the visual in place; undo
            // restores this value.
            string oldDescription = visual.VisualDescription;
            var fields = new List<RegenField>
            {
                new RegenField { Label = "Visual description", Getter = () => visual.VisualDescription, Setter = v => visual.VisualDescription = v }
            };

            var result = await RegenWithCostModal.Show(
                modalHost,
                "Edit " + element.Name,
                fields,
                SwitchboardConfigExtensions.ActiveQualityLevel,
                t => RegenCostController.ComputeCost(t, DisplayCategory.Object));
            if (!result.Confirmed) return;

            // The undo is recorded right after confirmation, so the edited description and its
            // undo stay in place even if the spend below fails.
            session.RecordEdit(() => visual.VisualDescription = oldDescription);
            descLabel.text = visual.VisualDescription ?? string.Empty;

            bool ok = await RegenCostController.SpendForRegen(DisplayCategory.Object, result.Tier);
            if (!ok) return;

            rig?.StopRotation();
            // Releasing the rig by element name and resetting the status to NotStarted makes the
            // generator rebuild the object; BindPreviewAsync then replaces the rig reference.
            MeshPreviewPool.Obj.ReleaseRig(element.Name);
            visual.GenerationStatus = VisualGenerationStatus.NotStarted;

            using (TierOverrideScope.Push(result.Tier))
                await LanriNia.ObjectGenerator.Obj.GenerateSingleObject(session.Game.Prompt, visual, story);

            // Acquires a fresh rig for the regenerated visual and rebinds the preview slot.
            await BindPreviewAsync();
        }
    }
}
