// Stand-in for the player's eyes and hands on UI Toolkit: the shown elements of every live panel, clicks sent as pointer
// down/up and click events, typing as a field value change and an Enter key press.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements;

namespace UnityEngine
{
    internal static class UiToolkitSource
    {
        public static IEnumerable<HostUiRoot> Roots()
        {
            foreach (var panel in Panel.All)
            {
                var doc = panel.Owner;
                if (doc == null || !doc.isActiveAndEnabled) continue;
                string title = doc.gameObject.name + (doc.visualTreeAsset != null && doc.visualTreeAsset.name != doc.gameObject.name ? $" ({doc.visualTreeAsset.name})" : "");
                yield return new HostUiRoot { Title = title, Order = panel.SortingOrder, Node = new ElementNode(panel.visualTree, true) };
            }
        }

        internal sealed class ElementNode : HostUiNode
        {
            private readonly VisualElement e;
            private readonly bool hidden;

            /// <param name="container">A panel or document root: walked but not listed itself.</param>
            public ElementNode(VisualElement element, bool container = false) { e = element; hidden = container; }

            public VisualElement Element => e;
            public override string Kind => e.GetType().Name;
            public override string Name => hidden ? null : e.name;
            public override bool Enabled => e.enabledInHierarchy;

            public override string Text
            {
                get
                {
                    if (hidden) return null;
                    switch (e)
                    {
                        case TextField tf:
                            var shown = tf.isPasswordField ? new string(tf.maskChar, tf.value?.Length ?? 0) : tf.value;
                            return string.IsNullOrEmpty(tf.label) ? shown : $"{tf.label}: {shown}";
                        case Toggle t: return $"{(t.value ? "[x]" : "[ ]")} {t.label ?? t.text}".Trim();
                        case DropdownField d: return string.IsNullOrEmpty(d.label) ? d.value : $"{d.label.TrimEnd(':', ' ')}: {d.value}";
                        case Slider s: return $"{(string.IsNullOrEmpty(s.label) ? "" : s.label + ": ")}{s.value:0.##}";
                        case SliderInt si: return $"{(string.IsNullOrEmpty(si.label) ? "" : si.label + ": ")}{si.value}";
                        case ProgressBar p: return $"{p.title} {p.value:0.##}/{p.highValue:0.##}".Trim();
                        case TextElement t: return t.text;
                        default: return null;
                    }
                }
            }

            public override IEnumerable<HostUiNode> Children =>
                e.hierarchy.Children()
                    .Where(c => c.resolvedStyle.display != DisplayStyle.None && c.resolvedStyle.visibility != Visibility.Hidden)
                    .Where(c => !(e is BaseField<string> || e is BaseField<bool>) || c is not Label)
                    .Select(c => (HostUiNode)new ElementNode(c, c is TemplateContainer && c.hierarchy.parent?.panel is Panel p && p.visualTree == c.hierarchy.parent));

            public override bool Clickable =>
                e is Button || e is Toggle || e is Foldout
                || e.HasCallback<ClickEvent>() || e.HasCallback<PointerDownEvent>() || e.HasCallback<PointerUpEvent>()
                || e.HasCallback<MouseDownEvent>() || e.HasCallback<MouseUpEvent>();

            public override bool Typeable => e is TextField || e is DropdownField;
            public override IReadOnlyList<string> Choices => e is DropdownField d ? d.choices : null;
            public override bool IsControl => !hidden && (Clickable || Typeable || e is BaseField<bool> || e is BaseField<float> || e is DropdownField);

            /// <summary>
            /// Events go straight to this element at the centre of its world bounds, with no hit
            /// test. An element covered by another still gets the click, while real pointer input
            /// reaches only the element the panel picks.
            /// </summary>
            public override void Click()
            {
                var center = e.worldBound.center;
                Send(PointerDownEvent.GetPooled(center));
                Send(Mouse<MouseDownEvent>(center));
                Send(PointerUpEvent.GetPooled(center));
                Send(Mouse<MouseUpEvent>(center));
                Send(ClickEvent.GetPooled(center));
            }

            public override void Type(string text)
            {
                if (e is DropdownField dropdown)
                {
                    var choice = dropdown.choices?.FirstOrDefault(c => string.Equals(c, text, System.StringComparison.OrdinalIgnoreCase))
                        ?? dropdown.choices?.FirstOrDefault(c => c != null && c.IndexOf(text, System.StringComparison.OrdinalIgnoreCase) >= 0);
                    if (choice != null) dropdown.value = choice;
                    return;
                }
                var field = (TextField)e;
                field.Focus();
                using (var input = InputEvent.GetPooled())
                {
                    input.previousData = field.value;
                    input.newData = text;
                    input.target = field;
                    field.SendEvent(input);
                }
                // The value is set in one step, so one ChangeEvent fires rather than one per
                // keystroke.
                field.value = text;
                Send(KeyDownEvent.GetPooled('\n', KeyCode.Return, EventModifiers.None));
                Send(KeyUpEvent.GetPooled('\0', KeyCode.Return, EventModifiers.None));
            }

            private T Mouse<T>(Vector2 at) where T : MouseEventBase<T>, new()
            {
                var m = MouseEventBase<T>.GetPooled();
                m.mousePosition = at;
                m.localMousePosition = e.WorldToLocal(at);
                return m;
            }

            private void Send(EventBase evt)
            {
                using (evt)
                {
                    evt.target = e;
                    e.SendEvent(evt);
                }
            }
        }
    }
}
