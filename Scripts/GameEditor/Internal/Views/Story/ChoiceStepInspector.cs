/*
 * Builds the inspector for a step whose branch holds options. The constructor lays out, in order:
 * the text rows, a Choices section, an optional played-through warning and a regenerate button.
 * The Choices section is rebuilt from the option list after each add or remove, so row indices and
 * the add and remove buttons' enabled states match the list. Each change is applied to the list
 * first, then handed to session.RecordEdit with a closure that reverses it. Regeneration is
 * delegated to the caller's callback, and the button's label and enabled state come from the
 * current coin cost.
 */
using SwitchboardConfigExtensions = PelnoRo.SwitchboardConfigExtensions;
namespace GameEditor.Internal.Views.Story
{
    using System;
    using System.Collections.Generic;
    using Cysharp.Threading.Tasks;
    using PelnoRo.Models;
    using UnityEngine.UIElements;

    /// <summary>
    /// Inspector content for a choice step: the familiar text fields plus a bounded (2-3) list of
    /// branch options that can be edited, added and removed, and a button to regenerate the
    /// downstream steps.
    /// </summary>
    internal class ChoiceStepInspector
    {
        private readonly EditSession session;
        private readonly KeyNode node;
        private readonly bool showPlayedThroughWarning;
        /// <summary>
        /// Receives the node's step when regenerate is clicked. If it is null, a click does
        /// nothing.
        /// </summary>
        private readonly Func<AIStep, UniTask> onRegenerate;
        /// <summary>
        /// Holds the option rows and the add button. RebuildChoicesSection clears and refills it.
        /// </summary>
        private readonly VisualElement choicesContainer;
        /// <summary>
        /// Kept so add and remove can refresh its label and enabled state after the option count
        /// changes.
        /// </summary>
        private readonly Button regenButton;
        /// <summary>
        /// Together with MinOptions, this bounds the option count. The buttons' enabled states
        /// enforce the bounds, and the add and remove handlers check them again.
        /// </summary>
        private const int MaxOptions = 3;
        private const int MinOptions = 2;

        public VisualElement Root { get; }

        public ChoiceStepInspector(EditSession session, KeyNode node, bool showPlayedThroughWarning,
            Func<AIStep, UniTask> onRegenerate)
        {
            this.session = session;
            this.node = node;
            this.showPlayedThroughWarning = showPlayedThroughWarning;
            this.onRegenerate = onRegenerate;
            this.Root = new VisualElement();
            this.Root.AddToClassList("inspector-root");

            this.BuildTextSection();
            // Must be assigned before RebuildChoicesSection, which clears and fills it. Adding it
            // after the text section places the options below the text rows.
            this.choicesContainer = new VisualElement();
            this.choicesContainer.AddToClassList("choices-container");
            this.Root.Add(InspectorFields.SectionHeader("Choices"));
            this.Root.Add(this.choicesContainer);
            this.RebuildChoicesSection();

            if (showPlayedThroughWarning)
            {
                this.Root.Add(BuildPlayedThroughBanner());
            }

            this.regenButton = BuildRegenButton();
            this.Root.Add(this.regenButton);
        }

        private void BuildTextSection()
        {
            AIStep step = node.Step;
            StepBranches branches = step.Branches;

            Root.Add(InspectorFields.ReadOnlyRow("Name", step.Name));
            Root.Add(InspectorFields.ReadOnlyRow("Branch Type", branches.Type.ToString()));
            Root.Add(InspectorFields.TextRow(session, "Description",
                () => step.Description, v => step.Description = v, multiline: true));
            Root.Add(InspectorFields.TextRow(session, "Clue",
                () => step.Clue, v => step.Clue = v, multiline: true));
            Root.Add(InspectorFields.TextRow(session, "New Info",
                () => step.NewInformationLearned, v => step.NewInformationLearned = v, multiline: true));

            // A conversation branch gets an editable hint, and every other branch type gets a
            // choice prompt instead. Only one of the two is shown.
            if (branches.Type == BranchType.Conversation)
            {
                Root.Add(InspectorFields.TextRow(session, "Conversation Hint",
                    () => branches.ConversationHint, v => branches.ConversationHint = v, multiline: false));
            }
            else
            {
                Root.Add(InspectorFields.TextRow(session, "Choice Prompt",
                    () => branches.ChoicePrompt, v => branches.ChoicePrompt = v, multiline: false));
            }
        }

        private void RebuildChoicesSection()
        {
            // Rebuilding everything matters because each remove button holds the index it was
            // built with. Stale rows would remove the wrong option.
            choicesContainer.Clear();
            List<BranchOption> options = node.Step.Branches.Options;
            for (int i = 0; i < options.Count; i++)
            {
                choicesContainer.Add(BuildOptionRow(options[i], i));
            }
            Button addBtn = new Button(OnAddChoice);
            addBtn.text = "+ Add choice";
            addBtn.AddToClassList("choices-add-btn");
            addBtn.AddToClassList("editor-btn");
            addBtn.AddToClassList("df-fx");
            // With 3 options the add button is disabled and its tooltip explains the limit. With 2
            // options it is enabled and has an empty tooltip.
            addBtn.SetEnabled(options.Count < MaxOptions);
            addBtn.tooltip = options.Count >= MaxOptions ? $"Maximum {MaxOptions} choices per branch." : "";
            choicesContainer.Add(addBtn);
        }

        private VisualElement BuildOptionRow(BranchOption option, int index)
        {
            VisualElement row = new VisualElement();
            row.AddToClassList("choice-option-row");

            TextField nameField = new TextField {value = option.Name ?? ""};
            nameField.AddToClassList("choice-option-row__name");
            nameField.RegisterValueChangedCallback(evt =>
            {
                // Skips change events that carry the current value, so no empty edits reach the
                // session.
                if (option.Name == evt.newValue)
                {
                    return;
                }
                // The old value is captured before assignment so the undo closure can restore it.
                string old = option.Name;
                option.Name = evt.newValue;
                session.RecordEdit(() => option.Name = old);
            });

            TextField descField = new TextField {value = option.Description ?? "", multiline = true};
            descField.AddToClassList("choice-option-row__description");
            descField.RegisterValueChangedCallback(evt =>
            {
                if (option.Description == evt.newValue)
                {
                    return;
                }
                string old = option.Description;
                option.Description = evt.newValue;
                session.RecordEdit(() => option.Description = old);
            });

            // The index is captured when the row is built. It stays correct only because the
            // section is rebuilt after every add or remove.
            Button removeButton = new Button(() => OnRemoveChoice(index)) {text = "✕"};
            removeButton.AddToClassList("choice-option-row__remove");
            removeButton.AddToClassList("editor-btn");
            removeButton.AddToClassList("df-fx");
            // A branch keeps at least MinOptions options, so removal is disabled at the floor.
            removeButton.SetEnabled(node.Step.Branches.Options.Count > MinOptions);
            // Example: with 2 options the button is disabled and the tooltip says at least 2 are
            // required. With 3 options it is enabled.
            removeButton.tooltip = node.Step.Branches.Options.Count <= MinOptions
                ? $"At least {MinOptions} choices required." : "Remove this choice";

            row.Add(nameField);
            row.Add(descField);
            row.Add(removeButton);

            return row;
        }

        private void OnAddChoice()
        {
            List<BranchOption> options = node.Step.Branches.Options;
            // Repeats the limit the disabled add button already shows, so a call at the maximum
            // changes nothing.
            if (options.Count >= MaxOptions)
            {
                return;
            }
            // Option names are kept unique: edges address options by name.
            BranchOption newOption = new BranchOption
            {
                Name = MakeUniqueName(options),
                Description = "",
                UnlocksSteps = new List<string>(),
            };
            // The new option is appended, and its undo removes that same option. Rebuilding
            // afterwards shows the new row and updates both button states.
            options.Add(newOption);
            session.RecordEdit(() => options.Remove(newOption));
            RebuildChoicesSection();
            UpdateRegenButtonState();
        }

        private void OnRemoveChoice(int index)
        {
            List<BranchOption> options = node.Step.Branches.Options;
            // Rejects an out-of-range index and any removal that would drop below MinOptions.
            if (index < 0 || index >= options.Count || options.Count <= MinOptions)
            {
                return;
            }
            BranchOption removed = options[index];
            options.RemoveAt(index);
            // Undo reinserts the option at its old index, so the options keep their order.
            session.RecordEdit(() => options.Insert(index, removed));
            RebuildChoicesSection();
            UpdateRegenButtonState();
        }

        private static string MakeUniqueName(List<BranchOption> existing)
        {
            // Names are compared ignoring case, and a null name counts as an empty string.
            // Example: with names New_Option_1 and intro, new_option_1 is taken, so new_option_2
            // is returned.
            HashSet<string> taken = new HashSet<string>(
                System.Linq.Enumerable.Select(existing, o => o.Name ?? ""),
                System.StringComparer.OrdinalIgnoreCase);
            for (int n = 1; n < 100; n++)
            {
                string candidate = $"new_option_{n}";
                if (!taken.Contains(candidate))
                {
                    return candidate;
                }
            }
            // If new_option_1 to new_option_99 are all taken, a GUID in N format (32 hex digits,
            // no hyphens) provides the suffix.
            return $"new_option_{Guid.NewGuid():N}";
        }

        private Button BuildRegenButton()
        {
            // Forget starts the async handler without awaiting it, since the button callback is
            // synchronous.
            Button btn = new Button(() => OnRegenerateClicked().Forget());
            btn.AddToClassList("regen-downstream-btn");
            btn.AddToClassList("editor-btn");
            btn.AddToClassList("editor-btn--primary");
            btn.AddToClassList("df-fx");
            UpdateRegenButtonText(btn);
            return btn;
        }

        private void UpdateRegenButtonState()
        {
            UpdateRegenButtonText(regenButton);
        }

        private void UpdateRegenButtonText(Button btn)
        {
            // The cost depends only on the active quality level and the story-step category, not
            // on this node or its options.
            int cost = RegenCostController.ComputeCost(
                SwitchboardConfigExtensions.ActiveQualityLevel,
                PelnoRo.Models.DisplayCategory.StoryStep);
            // Example: a cost of 0 gives the plain label, a disabled button and a pricing tooltip.
            // A cost of 12 reads "Regenerate Downstream — 12 coins" and is enabled.
            btn.text = cost > 0 ? $"Regenerate Downstream — {cost} coins" : "Regenerate Downstream";
            btn.SetEnabled(cost > 0);
            btn.tooltip = cost > 0 ? "" : "Pricing unavailable — try again later.";
        }

        private async UniTaskVoid OnRegenerateClicked()
        {
            if (onRegenerate == null)
            {
                return;
            }
            // Passes the step itself, so the callback works on the same object these fields edit.
            await onRegenerate(node.Step);
        }

        private VisualElement BuildPlayedThroughBanner()
        {
            // Shown only when the constructor was asked for the played-through warning, above the
            // regenerate button.
            Label banner = new Label("⚠ You've passed this choice. Regenerating will reset your current playthrough.");
            banner.AddToClassList("regen-warning-banner");
            return banner;
        }
    }
}
