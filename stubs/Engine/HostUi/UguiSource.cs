// Stand-in for the player's eyes and hands on uGUI: the active objects of every root canvas (texts, buttons, toggles,
// input fields, sliders, dropdowns); clicks go through the pointer handlers, typing sets the field and submits it.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    internal static class UguiSource
    {
#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Install() => HostUi.Sources.Add(Roots);

        private static IEnumerable<HostUiRoot> Roots()
        {
            foreach (var canvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                if (canvas == null || !canvas.isActiveAndEnabled || !canvas.isRootCanvas) continue;
                yield return new HostUiRoot { Title = "canvas " + canvas.gameObject.name, Order = canvas.sortingOrder - 0.5f, Node = new ObjectNode(canvas.transform, true) };
            }
        }

        private static bool Hidden(Transform t)
        {
            var group = t.GetComponent<CanvasGroup>();
            return group != null && group.alpha <= 0f;
        }

        internal sealed class ObjectNode : HostUiNode
        {
            private readonly Transform t;
            private readonly bool container;
            public ObjectNode(Transform transform, bool isContainer = false) { t = transform; container = isContainer; }

            private T Get<T>() where T : Component => t.GetComponent<T>();

            public override string Kind
            {
                get
                {
                    if (Get<TMP_InputField>() != null) return "TMP_InputField";
                    if (Get<InputField>() != null) return "InputField";
                    if (Get<Button>() != null) return "Button";
                    if (Get<Toggle>() != null) return "Toggle";
                    if (Get<Slider>() != null) return "Slider";
                    if (Get<TMP_Dropdown>() != null) return "TMP_Dropdown";
                    if (Get<TMP_Text>() != null) return "Text";
                    if (Get<Text>() != null) return "Text";
                    if (Get<Image>() != null || Get<RawImage>() != null) return "Image";
                    return "GameObject";
                }
            }

            private bool HasUi => Get<Graphic>() != null || Get<Selectable>() != null || Clickable;

            public override string Name => container || !HasUi ? null : t.name;

            public override string Text
            {
                get
                {
                    if (container) return null;
                    var tmpInput = Get<TMP_InputField>();
                    if (tmpInput != null) return tmpInput.text;
                    var input = Get<InputField>();
                    if (input != null) return input.text;
                    var toggle = Get<Toggle>();
                    if (toggle != null) return toggle.isOn ? "[x]" : "[ ]";
                    var slider = Get<Slider>();
                    if (slider != null) return slider.value.ToString("0.##");
                    var dropdown = Get<TMP_Dropdown>();
                    if (dropdown != null && dropdown.options != null && dropdown.value >= 0 && dropdown.value < dropdown.options.Count) return dropdown.options[dropdown.value].text;
                    var tmp = Get<TMP_Text>();
                    if (tmp != null) return tmp.text;
                    var text = Get<Text>();
                    if (text != null) return text.text;
                    // A button shows the text of its label child.
                    if (Get<Button>() != null)
                    {
                        var label = t.GetComponentsInChildren<TMP_Text>(false).FirstOrDefault();
                        if (label != null) return label.text;
                        var legacy = t.GetComponentsInChildren<Text>(false).FirstOrDefault();
                        if (legacy != null) return legacy.text;
                    }
                    return null;
                }
            }

            public override bool Enabled
            {
                get
                {
                    var s = Get<Selectable>();
                    if (s != null && !s.IsInteractable()) return false;
                    for (var p = t; p != null; p = p.parent)
                    {
                        var g = p.GetComponent<CanvasGroup>();
                        if (g != null && !g.interactable) return false;
                        if (g != null && g.ignoreParentGroups) break;
                    }
                    return true;
                }
            }

            public override IEnumerable<HostUiNode> Children
            {
                get
                {
                    // A button's label is shown as the button's text, not on a line of its own.
                    bool isButton = Get<Button>() != null;
                    for (int i = 0; i < t.childCount; i++)
                    {
                        var c = t.GetChild(i);
                        if (!c.gameObject.activeInHierarchy || Hidden(c)) continue;
                        if (c.GetComponent<Canvas>() is Canvas nested && !nested.enabled) continue;
                        if (isButton && c.childCount == 0 && (c.GetComponent<TMP_Text>() != null || c.GetComponent<Text>() != null)) continue;
                        yield return new ObjectNode(c);
                    }
                }
            }

            public override bool Clickable =>
                !container && (Get<Button>() != null || Get<Toggle>() != null || Get<TMP_Dropdown>() != null
                || t.GetComponents<MonoBehaviour>().Any(m => m is IPointerClickHandler || m is IPointerDownHandler));

            public override bool Typeable => Get<TMP_InputField>() != null || Get<InputField>() != null || Get<TMP_Dropdown>() != null;
            public override IReadOnlyList<string> Choices => container ? null : Get<TMP_Dropdown>()?.options?.Select(o => o.text).ToList();

            /// <summary>
            /// Handlers only on this object are called, in component order, with no raycast and no
            /// bubbling up to parents. The EventSystem instead sends a click to the nearest handler
            /// above the hit object under the pointer.
            /// </summary>
            public override void Click()
            {
                var es = EventSystem.current;
                var data = new PointerEventData(es) { button = PointerEventData.InputButton.Left };
                var handlers = t.GetComponents<MonoBehaviour>().Where(m => m.isActiveAndEnabled).ToList();
                foreach (var h in handlers.OfType<IPointerDownHandler>().ToList()) h.OnPointerDown(data);
                foreach (var h in handlers.OfType<IPointerUpHandler>().ToList()) h.OnPointerUp(data);
                foreach (var h in handlers.OfType<IPointerClickHandler>().ToList()) h.OnPointerClick(data);
            }

            public override void Type(string text)
            {
                var es = EventSystem.current;
                var dropdown = Get<TMP_Dropdown>();
                if (dropdown != null)
                {
                    int at = dropdown.options.FindIndex(o => string.Equals(o.text, text, System.StringComparison.OrdinalIgnoreCase));
                    if (at < 0) at = dropdown.options.FindIndex(o => o.text != null && o.text.IndexOf(text, System.StringComparison.OrdinalIgnoreCase) >= 0);
                    if (at >= 0) dropdown.value = at;
                    return;
                }
                var tmpInput = Get<TMP_InputField>();
                if (tmpInput != null)
                {
                    tmpInput.ActivateInputField();
                    // The whole text is set in one step, so value-changed listeners fire once
                    // rather than once per typed character.
                    tmpInput.text = text;
                    tmpInput.OnSubmit(new BaseEventData(es));
                    return;
                }
                var input = Get<InputField>();
                if (input == null) return;
                // As above, the text arrives in one assignment, not key by key, before the field
                // is submitted.
                input.text = text;
                input.OnSubmit(new BaseEventData(es));
            }
        }
    }
}
