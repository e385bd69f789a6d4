/*
 * Builds one editor row for a character and keeps its preview and description in step with edits.
 * The constructor lays out the preview slot, name, description and Edit button, then binds the
 * preview in the background, so the row shows at once and the picture arrives later. The Edit
 * button opens a cost modal bound to the visual description. A confirmed edit is recorded with the
 * session and charged, then the character is regenerated and the preview is bound again through
 * the same method.
 */
using System.Collections.Generic;
using Backend;
using Cysharp.Threading.Tasks;
using PelnoRo;
using PelnoRo.Models;
using UnityEngine;
using UnityEngine.UIElements;
using AILib;

namespace GameEditor.Internal.Views.Rows
{
    /// <summary>
    /// Read-mostly row for a character: spinning 3D model preview (or 2D thumbnail
    /// fallback), name, description, Edit button.
    /// </summary>
    internal class CharacterRow
    {
        public VisualElement Root { get; }

        private readonly EditSession session;
        private readonly AIElement element;
        private readonly AIVisualCharacter visual;
        private readonly VisualElement modalHost;
        private readonly VisualElement previewSlot;
        private readonly Label descLabel;
        private MeshPreviewRig rig;

        public CharacterRow(EditSession session, AIElement element, VisualElement modalHost)
        {
            this.session = session;
            this.element = element;
            // The cast throws if the element's visual is not a character visual, so rows must only
            // be built for character elements.
            this.visual = (AIVisualCharacter)element.Visual;
            this.modalHost = modalHost;

            Root = new VisualElement();
            Root.AddToClassList("character-row");

            previewSlot = new VisualElement();
            previewSlot.AddToClassList("character-row__preview");
            Root.Add(previewSlot);

            var text = new VisualElement();
            text.AddToClassList("character-row__text");
            var nameLabel = new Label(element.Name);
            nameLabel.AddToClassList("character-row__name");
            descLabel = new Label(visual.VisualDescription ?? string.Empty);
            descLabel.AddToClassList("character-row__description");
            text.Add(nameLabel);
            text.Add(descLabel);
            Root.Add(text);

            var editBtn = new Button(() => OpenEditAsync().Forget()) { text = "✎ Edit" };
            editBtn.AddToClassList("character-row__edit-btn");
            editBtn.AddToClassList("editor-btn");
            editBtn.AddToClassList("df-fx");
            Root.Add(editBtn);

            // Fire-and-forget: the constructor returns before the pool hands back a rig.
            BindPreviewAsync().Forget();
        }

        /// <summary>
        /// Uses the rig's render texture as the slot background, with rotation driven by the slot.
        /// With no rig or texture it falls back to the visual's rendered image, and with neither
        /// the background is left as it was.
        /// </summary>
        private async UniTask BindPreviewAsync()
        {
            var rigHandle = await MeshPreviewPool.Obj.Acquire(visual, true);
            rig = rigHandle;
            if (rig?.RT != null)
            {
                previewSlot.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(rig.RT));
                rig.StartRotation(previewSlot);
                return;
            }
            var img = visual.RenderedImage;
            if (img != null)
            {
                previewSlot.style.backgroundImage = new StyleBackground(img.ToTexture2D());
            }
        }

        private async UniTaskVoid OpenEditAsync()
        {
            // Captured before the modal opens, because the field setter writes straight into the
            // visual while the user edits.
            var oldDescription = visual.VisualDescription;
            var fields = new List<RegenField>
            {
                new() { Label = "Visual description",
                        Getter = () => visual.VisualDescription,
                        Setter = v => visual.VisualDescription = v },
            };
            var result = await RegenWithCostModal.Show(
                modalHost,
                "Edit " + element.Name,
                fields,
                SwitchboardConfigExtensions.ActiveQualityLevel,
                tier => RegenCostController.ComputeCost(tier, DisplayCategory.Mesh));

            if (!result.Confirmed) return;

            // The session gets a closure that puts back the pre-edit description. The label is
            // refreshed next because nothing else updates it.
            session.RecordEdit(() => visual.VisualDescription = oldDescription);
            descLabel.text = visual.VisualDescription ?? string.Empty;

            // If the spend is refused, the edited description stays applied and recorded, but no
            // regeneration runs.
            if (!await RegenCostController.SpendForRegen(DisplayCategory.Mesh, result.Tier)) return;

            // Stop the preview rig while regenerating, then re-bind to the
            // newly generated mesh once generation finishes.
            rig?.StopRotation();
            MeshPreviewPool.Obj.ReleaseRig(element.Name);
            visual.GenerationStatus = VisualGenerationStatus.NotStarted;
            // The override is disposed when the block ends, so the chosen tier covers only this
            // generation call.
            using (TierOverrideScope.Push(result.Tier))
            {
                await Singleton<LanriNia.CharacterGenerator>.Obj.GenerateSingleCharacter(session.Game.Prompt, visual);
            }
            await BindPreviewAsync();
        }
    }
}
