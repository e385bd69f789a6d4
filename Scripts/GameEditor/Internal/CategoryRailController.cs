/*
 * Builds one button per EditorCategory value, in enum order, and marks the selected one by
 * toggling a modifier class. Clicking a button or calling Select moves the highlight and reports
 * the new category through the constructor's callback. No category is selected until the first
 * Select.
 */
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace GameEditor.Internal
{
    /// <summary>
    /// The column of category buttons. Fires [EditorCategory] selection changes.
    /// Styled via the .category-rail* classes.
    /// </summary>
    internal class CategoryRailController
    {
        public VisualElement Root { get; }
        private readonly Dictionary<EditorCategory, Button> buttons = new Dictionary<EditorCategory, Button>();
        private readonly System.Action<EditorCategory> onChanged;
        private EditorCategory selected;
        /// <summary>
        /// Needed because selected starts at the enum's default value. Without this flag, the first
        /// Select of that value would be taken for a repeat and skipped.
        /// </summary>
        private bool hasSelection;

        public CategoryRailController(System.Action<EditorCategory> onChanged)
        {
            this.onChanged = onChanged;
            Root = new VisualElement();
            Root.AddToClassList("category-rail");
            foreach (EditorCategory c in System.Enum.GetValues(typeof(EditorCategory)))
            {
                EditorCategory captured = c;
                var btn = new Button(() => Select(captured)) { text = captured.Label() };
                btn.AddToClassList("category-rail__button");
                btn.AddToClassList("df-fx");
                buttons[c] = btn;
                Root.Add(btn);
            }
        }

        public void Select(EditorCategory cat)
        {
            if (hasSelection && selected == cat)
                return;
            if (hasSelection)
                buttons[selected].RemoveFromClassList("category-rail__button--selected");
            buttons[cat].AddToClassList("category-rail__button--selected");
            selected = cat;
            hasSelection = true;
            onChanged(cat);
        }
    }
}
