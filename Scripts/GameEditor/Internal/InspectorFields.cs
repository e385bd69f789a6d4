using System;
using UnityEngine.UIElements;

namespace GameEditor.Internal
{
    /// <summary>
    /// Shared factory helpers for inspector rows. All editable rows back the text field with a
    /// getter/setter pair so the change event can capture the pre-edit value for undo.
    /// </summary>
    internal static class InspectorFields
    {
        /// <summary>
        /// Editable TextField row backed by a getter/setter pair so the change event can capture
        /// the pre-edit value for undo. `multiline` controls Enter→newline vs Enter→commit.
        /// </summary>
        public static VisualElement TextRow(EditSession session, string label,
                                             Func<string> getter, Action<string> setter, bool multiline = true)
        {
            var row = new VisualElement();
            row.AddToClassList("insp-row");
            var lbl = new Label(label);
            lbl.AddToClassList("insp-row__label");
            // A null model value shows as empty text; typing nothing back does not write null.
            var field = new TextField { value = getter() ?? string.Empty, multiline = multiline };
            field.AddToClassList("insp-row__field");
            field.RegisterValueChangedCallback(evt =>
            {
                // Reads the model, not evt.previousValue, so undo restores what the model actually
                // held.
                var old = getter();
                // Equal values record no edit, keeping Discard from replaying no-op undos.
                if (old == evt.newValue) return;
                setter(evt.newValue);
                // The model is mutated before recording, matching RecordEdit's contract; undo
                // captures old by value.
                session.RecordEdit(() => setter(old));
            });
            row.Add(lbl);
            row.Add(field);
            return row;
        }

        /// <summary>
        /// Read-only Label row. Optional subtitle renders as a separate line under the value
        /// (e.g. the "Structural editing arrives in Phase 2." copy).
        /// </summary>
        public static VisualElement ReadOnlyRow(string label, string value, string subtitle = null)
        {
            var row = new VisualElement();
            row.AddToClassList("insp-row");
            var lbl = new Label(label);
            lbl.AddToClassList("insp-row__label");
            var column = new VisualElement();
            column.AddToClassList("insp-row__value-column");
            // A null value renders as an empty label rather than throwing.
            var val = new Label(value ?? string.Empty);
            val.AddToClassList("insp-row__readonly-value");
            column.Add(val);
            // Empty or null subtitle adds no second line.
            if (!string.IsNullOrEmpty(subtitle))
            {
                var sub = new Label(subtitle);
                sub.AddToClassList("insp-row__subtitle");
                column.Add(sub);
            }
            row.Add(lbl);
            row.Add(column);
            return row;
        }

        /// <summary>
        /// Section-header label, styled via the .insp-section-header class.
        /// </summary>
        public static VisualElement SectionHeader(string text)
        {
            var lbl = new Label(text);
            lbl.AddToClassList("insp-section-header");
            return lbl;
        }
    }
}
