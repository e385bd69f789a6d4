using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameEditor.Internal
{
    /// <summary>
    /// One editable field in the regen modal — label + value getter/setter pair.
    /// </summary>
    internal class RegenField
    {
        public string Label;
        public Func<string> Getter;
        public Action<string> Setter;
    }

    internal class RegenResult
    {
        public bool Confirmed;
        public GenerationQuality Tier;
    }

    /// <summary>
    /// Modal for the pre-regen flow: a stack of editable text fields (caller-supplied),
    /// a Quality dropdown, a credit-cost readout that stays in sync with the dropdown, and
    /// "Buy More Coins" / "Regenerate" action buttons. <see cref="RegenCostController.SpendForRegen"/>
    /// stays the authoritative debit at submit.
    /// 
    /// Built entirely in code, reusing the prompt-modal styling. Singleton: only one can be
    /// open at a time.
    /// </summary>
    internal static class RegenWithCostModal
    {
        private static UniTaskCompletionSource<RegenResult> currentCompletion;
        private static VisualElement currentModal;

        /// <summary>
        /// Show the modal. <paramref name="fields"/> drive the editable TextFields
        /// (read at mount via Getter, written on Regenerate confirm via Setter).
        /// <paramref name="costFor"/> is invoked with the selected tier on mount and on every
        /// dropdown change to refresh the cost row.
        /// </summary>
        public static UniTask<RegenResult> Show(
            VisualElement parent,
            string title,
            IList<RegenField> fields,
            GenerationQuality initialTier,
            Func<GenerationQuality, int> costFor)
        {
            // Opening a new modal resolves any modal still open as cancelled, so an earlier
            // awaiter never hangs.
            CloseAsCancelled();

            var completion = new UniTaskCompletionSource<RegenResult>();
            currentCompletion = completion;
            currentModal = Build(title, fields, initialTier, costFor, completion);
            parent.Add(currentModal);
            return completion.Task;
        }

        private static VisualElement Build(
            string title,
            IList<RegenField> fields,
            GenerationQuality initialTier,
            Func<GenerationQuality, int> costFor,
            UniTaskCompletionSource<RegenResult> completion)
        {
            // The dropdown labels are built from this array in the same order, so an index in the
            // choices list maps straight back to a tier.
            var allTiers = SwitchboardConfig.QualityTiers;
            var tierLabels = allTiers.Select(GenerationTierConfig.GetTierLabel).ToList();
            var selectedTier = initialTier;

            var backdrop = new VisualElement();
            backdrop.AddToClassList("prompt-modal__backdrop");
            backdrop.RegisterCallback<ClickEvent>(evt =>
            {
                // Only a click on the backdrop itself cancels; clicks on the card are stopped
                // before they bubble up to it.
                if (evt.target == backdrop)
                {
                    Resolve(completion, null);
                }
            });

            var card = new VisualElement();
            card.AddToClassList("prompt-modal__card");
            // This stops clicks inside the card from reaching the backdrop and closing the modal.
            card.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());

            // Title
            card.Add(MakeLabel(title, "prompt-modal__title"));

            // One editable TextField per field. Setter is invoked at confirm time so a
            // single modal can mutate multiple distinct prompts.
            var textFields = new List<TextField>(fields.Count);
            foreach (var field in fields)
            {
                card.Add(MakeLabel(field.Label, "regen-modal__field-label"));
                // A null from the getter is shown as empty text.
                var tf = new TextField { value = field.Getter() ?? string.Empty, multiline = true };
                tf.AddToClassList("regen-modal__field-text");
                card.Add(tf);
                textFields.Add(tf);
            }

            // Quality dropdown row
            var tierRow = new VisualElement();
            tierRow.AddToClassList("regen-modal__tier-row");
            tierRow.Add(MakeLabel("Quality:", "regen-modal__tier-label"));
            var tierDropdown = new DropdownField(
                tierLabels,
                Array.IndexOf(allTiers, initialTier));
            tierDropdown.AddToClassList("regen-modal__tier-dropdown");
            tierRow.Add(tierDropdown);
            card.Add(tierRow);

            // Cost readout — refreshed on every dropdown change.
            var costRow = MakeLabel(string.Empty, "regen-modal__cost-row");
            card.Add(costRow);

            // Buttons created up-front so RefreshCostRow can reference them; the click
            // handlers fire later, after the assignments below have run.
            Button regenBtn = null;
            Button buyBtn = null;

            void RefreshCostRow()
            {
                int cost = costFor(selectedTier);
                int balance = RegenCostController.CurrentBalance;
                costRow.text = $"Cost: {cost} coins   •   You have: {balance} coins";
                // A cost of zero or less keeps Regenerate disabled as well, matching
                // SpendForRegen's refusal of a missing price.
                bool affordable = balance >= cost && cost > 0;
                regenBtn?.SetEnabled(affordable);
                if (buyBtn != null)
                {
                    buyBtn.style.display = affordable ? DisplayStyle.None : DisplayStyle.Flex;
                }
            }

            tierDropdown.RegisterValueChangedCallback(_ =>
            {
                // The label is mapped back through the choices list; an unknown label keeps the
                // previous tier but still refreshes the cost row.
                int idx = tierDropdown.choices.IndexOf(tierDropdown.value);
                if (idx >= 0)
                {
                    selectedTier = allTiers[idx];
                }
                RefreshCostRow();
            });

            // Buttons row
            var buttons = new VisualElement();
            buttons.AddToClassList("prompt-modal__buttons");

            var cancelBtn = new Button(() => Resolve(completion, null)) { text = "Cancel" };
            cancelBtn.AddToClassList("editor-btn");
            cancelBtn.AddToClassList("df-fx");

            regenBtn = new Button(() =>
            {
                for (int i = 0; i < fields.Count; i++)
                {
                    // textFields is filled in the same order as fields, so the index pairs each
                    // box with its own setter; setters run only on confirm, so Cancel changes
                    // nothing.
                    fields[i].Setter(textFields[i].value);
                }
                Resolve(completion, new RegenResult { Confirmed = true, Tier = selectedTier });
            }) { text = "Regenerate" };
            regenBtn.AddToClassList("editor-btn");
            regenBtn.AddToClassList("editor-btn--primary");
            regenBtn.AddToClassList("df-fx");

            // The cost is computed again at click time so the buy flow asks for the currently
            // selected tier.
            buyBtn = new Button(() => RegenCostController.ShowBuyMoreFlow(costFor(selectedTier))) { text = "Buy More Coins" };
            buyBtn.AddToClassList("editor-btn");
            buyBtn.AddToClassList("editor-btn--primary");
            buyBtn.AddToClassList("df-fx");

            buttons.Add(cancelBtn);
            buttons.Add(regenBtn);
            buttons.Add(buyBtn);

            card.Add(buttons);
            backdrop.Add(card);

            // Initial state: cost + buy-button visibility match the initial tier.
            RefreshCostRow();

            return backdrop;
        }

        private static Label MakeLabel(string text, string cls)
        {
            var label = new Label(text);
            label.AddToClassList(cls);
            return label;
        }

        private static void CloseAsCancelled()
        {
            // TrySetResult ignores a source that has already been resolved.
            currentCompletion?.TrySetResult(new RegenResult { Confirmed = false });
            Detach();
        }

        private static void Resolve(UniTaskCompletionSource<RegenResult> completion, RegenResult result)
        {
            // A null result becomes an unconfirmed result, so callers can always read Confirmed.
            completion.TrySetResult(result ?? new RegenResult { Confirmed = false });
            Detach();
        }

        private static void Detach()
        {
            currentModal?.RemoveFromHierarchy();
            currentModal = null;
            currentCompletion = null;
        }
    }
}
