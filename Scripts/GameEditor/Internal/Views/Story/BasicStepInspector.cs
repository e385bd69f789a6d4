/*
 * Builds the inspector for a start, ending or plain step. It adds read-only name and kind rows and
 * three multiline text rows bound to the step through getter and setter closures, plus an ending
 * section with title and description for ending nodes.
 */
namespace GameEditor.Internal.Views.Story
{
    using UnityEngine.UIElements;

    /// <summary>
    /// Inspector content for a plain (non-choice) step: identity, its non-branching fields, and —
    /// for ending steps — the ending fields. Choice steps use
    /// <see cref="ChoiceStepInspector"/> instead.
    /// </summary>
    internal static class BasicStepInspector
    {
        public static VisualElement Build(EditSession session, KeyNode node)
        {
            VisualElement root = new VisualElement();
            root.AddToClassList("inspector-root");
            // The closures below capture this step and read or write its fields whenever a row
            // calls them.
            AIStep step = node.Step;

            root.Add(InspectorFields.ReadOnlyRow("Name", step.Name));
            root.Add(InspectorFields.ReadOnlyRow("Kind", KindLabel(node.Kind)));
            root.Add(InspectorFields.TextRow(session, "Description",
                () => step.Description, v => step.Description = v, multiline: true));
            root.Add(InspectorFields.TextRow(session, "Clue",
                () => step.Clue, v => step.Clue = v, multiline: true));
            root.Add(InspectorFields.TextRow(session, "New Info",
                () => step.NewInformationLearned, v => step.NewInformationLearned = v, multiline: true));

            if (node.Kind == KeyNodeKind.Ending)
            {
                // A node counts as an ending when the step is only flagged final, so it may have
                // no ending record yet. One is created here before the title and description
                // closures dereference step.Ending.
                step.Ending ??= new EndingInfo();
                root.Add(InspectorFields.SectionHeader("Ending"));
                root.Add(InspectorFields.TextRow(session, "Title",
                    () => step.Ending.EndingTitle, v => step.Ending.EndingTitle = v, multiline: false));
                root.Add(InspectorFields.TextRow(session, "Description",
                    () => step.Ending.EndingDescription, v => step.Ending.EndingDescription = v, multiline: true));
            }

            return root;
        }

        /// <summary>
        /// Choice and any other kind fall through to the default and show as Step.
        /// </summary>
        private static string KindLabel(KeyNodeKind kind)
        {
            switch (kind)
            {
                case KeyNodeKind.Start: return "Start";
                case KeyNodeKind.Ending: return "Ending";
                default: return "Step";
            }
        }
    }
}
