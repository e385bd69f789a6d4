/*
 * Lays out a list of buttons, one per item in the order given, beside an inspector area. Clicking
 * a button moves the selected style to it and rebuilds the inspector by clearing it and calling
 * the populate delegate with that item. RefreshInspector repeats the rebuild for the stored item,
 * for example after the model changed underneath.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace GameEditor.Internal
{
    /// <summary>
    /// Generic two-pane helper: left holds a stack of selectable list items, right is rebuilt
    /// (Clear + populate) when the user selects an item.
    /// </summary>
    internal class EditorListPane<T>
    {
        public VisualElement Root { get; }
        private readonly VisualElement listEl;
        private readonly VisualElement inspectorEl;
        private readonly Action<T, VisualElement> populate;
        private T selected;
        private Button selectedButton;

        public EditorListPane(IEnumerable<T> items, Func<T, string> labelFn, Action<T, VisualElement> populate)
        {
            this.populate = populate;
            Root = new VisualElement();
            Root.AddToClassList("editor-list-pane");
            listEl = new VisualElement();
            listEl.AddToClassList("editor-list-pane__list");
            inspectorEl = new VisualElement();
            inspectorEl.AddToClassList("editor-list-pane__inspector");
            // Items are enumerated once here, so later changes to the source collection do not add
            // or remove buttons.
            foreach (var item in items)
                listEl.Add(BuildListItem(item, labelFn(item)));
            Root.Add(listEl);
            Root.Add(inspectorEl);
        }

        private Button BuildListItem(T item, string label)
        {
            // Declared before the lambda so the click handler can pass its own button. It is
            // assigned before any click can run.
            Button btn = null;
            btn = new Button(() => Select(item, btn)) { text = label };
            btn.AddToClassList("editor-list-pane__list-item");
            btn.AddToClassList("df-fx");
            return btn;
        }

        private void Select(T item, Button button)
        {
            selectedButton?.RemoveFromClassList("editor-list-pane__list-item--selected");
            selectedButton = button;
            selectedButton.AddToClassList("editor-list-pane__list-item--selected");
            selected = item;
            // Clearing first keeps the previous item's rows from staying above the new ones.
            inspectorEl.Clear();
            populate(item, inspectorEl);
        }

        /// <summary>Re-invoke the populate delegate for the current selection. No-op if nothing is selected.</summary>
        public void RefreshInspector()
        {
            inspectorEl.Clear();
            if (selected != null)
                populate(selected, inspectorEl);
        }
    }
}
