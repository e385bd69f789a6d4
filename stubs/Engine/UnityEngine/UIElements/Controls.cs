// Stand-in for UI Toolkit (UnityEngine.UIElements): controls (text, buttons, fields, toggles, sliders, dropdowns, scroll
// views, images, progress bars) and manipulators. Controls keep their state; clicks and submits run their callbacks.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler)
            {
                handler.RegisterCallback(callback);
                return true;
            }
            return false;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler)
            {
                handler.UnregisterCallback(callback);
                return true;
            }
            return false;
        }
    }

    public class TextElement : VisualElement, INotifyValueChanged<string>
    {
        public static readonly string ussClassName = "unity-text-element";
        private string m_Text = string.Empty;

        public TextElement() { AddToClassList(ussClassName); }

        public virtual string text
        {
            get => m_Text;
            set => ((INotifyValueChanged<string>)this).value = value;
        }

        string INotifyValueChanged<string>.value
        {
            get => m_Text;
            set
            {
                value ??= string.Empty;
                if (m_Text == value) return;
                var old = m_Text;
                m_Text = value;
                if (panel == null) return;
                using (var e = ChangeEvent<string>.GetPooled(old, value)) { e.target = this; SendEvent(e); }
            }
        }

        void INotifyValueChanged<string>.SetValueWithoutNotify(string newValue) => m_Text = newValue ?? string.Empty;

        public bool enableRichText { get; set; } = true;
        public bool parseEscapeSequences { get; set; }
        public bool displayTooltipWhenElided { get; set; } = true;
        /// <summary>
        /// This is fixed at false. Unity reports whether the rendered text was cut short with an
        /// ellipsis.
        /// </summary>
        public bool isElided => false;
        public bool emojiFallbackSupport { get; set; } = true;

        /// <summary>
        /// The size is estimated from the resolved font size through TextMeasure rather than from
        /// laid-out glyphs as in Unity.
        /// </summary>
        public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode) =>
            TextMeasure.Measure(this, textToMeasure, width, widthMode, height, heightMode);
    }

    public class Label : TextElement
    {
        public new static readonly string ussClassName = "unity-label";
        public Label() : this(string.Empty) { }
        public Label(string text)
        {
            AddToClassList(ussClassName);
            ((INotifyValueChanged<string>)this).SetValueWithoutNotify(text);
        }
    }

    public class Button : TextElement
    {
        public new static readonly string ussClassName = "unity-button";
        private Clickable m_Clickable;

        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            AddToClassList(ussClassName);
            focusable = true;
            clickable = new Clickable(clickEvent);
        }

        public Button(Background iconImage, Action clickEvent = null) : this(clickEvent) { this.iconImage = iconImage; }

        public Background iconImage { get; set; }

        public Clickable clickable
        {
            get => m_Clickable;
            set
            {
                if (m_Clickable != null && m_Clickable.target == this) this.RemoveManipulator(m_Clickable);
                m_Clickable = value;
                if (m_Clickable != null) this.AddManipulator(m_Clickable);
            }
        }

        public event Action clicked
        {
            add
            {
                if (m_Clickable == null) clickable = new Clickable(value);
                else m_Clickable.clicked += value;
            }
            remove
            {
                if (m_Clickable != null) m_Clickable.clicked -= value;
            }
        }
    }

    public class RepeatButton : TextElement
    {
        public RepeatButton() { }
        /// <summary>
        /// delay and interval are ignored, so the button fires once per click. Unity's RepeatButton
        /// keeps firing while it is held.
        /// </summary>
        public RepeatButton(Action clickEvent, long delay, long interval) { this.AddManipulator(new Clickable(clickEvent)); }
    }

    public class Image : VisualElement
    {
        public static readonly string ussClassName = "unity-image";
        public Image() { AddToClassList(ussClassName); }
        public Texture image { get; set; }
        public Sprite sprite { get; set; }
        public VectorImage vectorImage { get; set; }
        public Rect sourceRect { get; set; }
        public Rect uv { get; set; } = new Rect(0, 0, 1, 1);
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
        public Color tintColor { get; set; } = Color.white;
    }

    public class Box : VisualElement { }
    public class GroupBox : BindableElement { public string text { get; set; } }
    public class BindableElement : VisualElement { public string bindingPath { get; set; } }

    public abstract class BaseField<TValueType> : BindableElement, INotifyValueChanged<TValueType>
    {
        public static readonly string ussClassName = "unity-base-field";
        protected TValueType m_Value;

        protected BaseField(string label)
        {
            AddToClassList(ussClassName);
            focusable = true;
            labelElement = new Label(label ?? string.Empty) { name = "unity-label" };
            labelElement.AddToClassList(ussClassName + "__label");
            if (!string.IsNullOrEmpty(label)) hierarchy.Add(labelElement);
        }

        public Label labelElement { get; }

        public string label
        {
            get => labelElement.text;
            set
            {
                labelElement.text = value;
                if (!string.IsNullOrEmpty(value) && labelElement.hierarchy.parent == null) hierarchy.Insert(0, labelElement);
            }
        }

        public bool showMixedValue { get; set; }

        public virtual TValueType value
        {
            get => m_Value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(m_Value, value)) return;
                var old = m_Value;
                SetValueWithoutNotify(value);
                if (panel == null) return;
                using (var e = ChangeEvent<TValueType>.GetPooled(old, m_Value)) { e.target = this; SendEvent(e); }
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => m_Value = newValue;
    }

    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        protected TextInputBaseField(string label) : base(label) { }
        public bool isReadOnly { get; set; }
        public bool isPasswordField { get; set; }
        public char maskChar { get; set; } = '*';
        public int maxLength { get; set; } = -1;
        public bool isDelayed { get; set; }
        public bool hideMobileInput { get; set; }
        public bool selectAllOnFocus { get; set; }
        public bool selectAllOnMouseUp { get; set; }
        public bool doubleClickSelectsWord { get; set; }
        public bool tripleClickSelectsLine { get; set; }
        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        public Color selectionColor { get; set; }
        public Color cursorColor { get; set; }
        public bool autoCorrection { get; set; }
        /// <summary>
        /// This is always null. Unity exposes the on-screen keyboard opened for the field on
        /// platforms that use one.
        /// </summary>
        public UnityEngine.TouchScreenKeyboard touchScreenKeyboard => null;
        public TextEdition textEdition { get; } = new TextEdition();
        public TextSelection textSelection { get; } = new TextSelection();
        public void SelectAll() { selectIndex = 0; cursorIndex = text?.Length ?? 0; }
        public void SelectNone() { selectIndex = cursorIndex; }
        public void SelectRange(int start, int end) { selectIndex = start; cursorIndex = end; }
        public abstract string text { get; set; }

        public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode) =>
            TextMeasure.Measure(this, textToMeasure, width, widthMode, height, heightMode);
    }

    internal static class TextMeasure
    {
        /// <summary>Approximate text size: 0.55 em per character, lines wrapped at the width when one is given.</summary>
        public static Vector2 Measure(VisualElement e, string text, float width, VisualElement.MeasureMode widthMode, float height, VisualElement.MeasureMode heightMode)
        {
            float fontSize = e.resolvedStyle.fontSize;
            float charW = fontSize * 0.55f;
            int lines = 0;
            float widest = 0f;
            foreach (var line in (text ?? string.Empty).Split('\n'))
            {
                float w = line.Length * charW;
                // With fontSize 20, charW is 11, so a 10-character line is 110 wide. With a
                // defined width of 50 it wraps to CeilToInt(2.2) = 3 lines, the height is 3 × 20 ×
                // 1.2 = 72, and the widest line counts as 50.
                int wraps = widthMode != VisualElement.MeasureMode.Undefined && width > charW ? Mathf.Max(1, Mathf.CeilToInt(w / width)) : 1;
                lines += wraps;
                widest = Mathf.Max(widest, wraps > 1 ? width : w);
            }
            float h = lines * fontSize * 1.2f;
            float outW = widthMode == VisualElement.MeasureMode.Exactly ? width : widthMode == VisualElement.MeasureMode.AtMost ? Mathf.Min(width, widest) : widest;
            float outH = heightMode == VisualElement.MeasureMode.Exactly ? height : heightMode == VisualElement.MeasureMode.AtMost ? Mathf.Min(height, h) : h;
            return new Vector2(outW, outH);
        }
    }

    public sealed class TextEdition
    {
        public string placeholder { get; set; }
        public bool hidePlaceholderOnFocus { get; set; }
        public bool isReadOnly { get; set; }
        public int maxLength { get; set; } = -1;
    }

    public sealed class TextSelection
    {
        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        /// <summary>
        /// This method is empty. In Unity it selects the whole text.
        /// </summary>
        public void SelectAll() { }
    }

    public class TextField : TextInputBaseField<string>
    {
        public new static readonly string ussClassName = "unity-text-field";

        public TextField() : this(null) { }
        public TextField(string label) : base(label) { AddToClassList(ussClassName); m_Value = string.Empty; }
        public TextField(int maxLength, bool multiline, bool isPasswordField, char maskChar) : this(null)
        {
            this.maxLength = maxLength;
            this.multiline = multiline;
            this.isPasswordField = isPasswordField;
            this.maskChar = maskChar;
        }
        public TextField(string label, int maxLength, bool multiline, bool isPasswordField, char maskChar) : this(label)
        {
            this.maxLength = maxLength;
            this.multiline = multiline;
            this.isPasswordField = isPasswordField;
            this.maskChar = maskChar;
        }

        public bool multiline { get; set; }
        public string placeholder { get => textEdition.placeholder; set => textEdition.placeholder = value; }

        public override string text { get => value; set => this.value = value; }

        public override void SetValueWithoutNotify(string newValue)
        {
            newValue ??= string.Empty;
            if (maxLength >= 0 && newValue.Length > maxLength) newValue = newValue.Substring(0, maxLength);
            base.SetValueWithoutNotify(newValue);
        }
    }

    public class IntegerField : TextInputBaseField<int>
    {
        public IntegerField() : this(null) { }
        public IntegerField(string label, int maxLength = -1) : base(label) { this.maxLength = maxLength; }
        public override string text { get => value.ToString(); set { if (int.TryParse(value, out var v)) this.value = v; } }
    }

    public class FloatField : TextInputBaseField<float>
    {
        public FloatField() : this(null) { }
        public FloatField(string label, int maxLength = -1) : base(label) { this.maxLength = maxLength; }
        public override string text
        {
            get => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            set { if (float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)) this.value = v; }
        }
    }

    public class Toggle : BaseField<bool>
    {
        public new static readonly string ussClassName = "unity-toggle";
        public static readonly string checkmarkUssClassName = ussClassName + "__checkmark";

        public Toggle() : this(null) { }
        public Toggle(string label) : base(label)
        {
            AddToClassList(ussClassName);
            this.AddManipulator(new Clickable(() => value = !value));
        }

        public string text { get; set; }

        public override void SetValueWithoutNotify(bool newValue)
        {
            base.SetValueWithoutNotify(newValue);
            EnableInClassList("unity-toggle--checked", newValue);
        }
    }

    public class RadioButton : BaseField<bool>
    {
        public RadioButton() : this(null) { }
        public RadioButton(string label) : base(label) { this.AddManipulator(new Clickable(() => value = true)); }
        public string text { get; set; }
    }

    public class Foldout : BindableElement, INotifyValueChanged<bool>
    {
        private readonly VisualElement m_Content = new VisualElement { name = "unity-content" };
        private bool m_Value = true;

        public Foldout()
        {
            toggle = new Toggle { value = true };
            hierarchy.Add(toggle);
            hierarchy.Add(m_Content);
            m_Content.m_IsContentOf = this;
            toggle.RegisterValueChangedCallback(e => value = e.newValue);
        }

        public Toggle toggle { get; }
        public override VisualElement contentContainer => m_Content;
        public string text { get => toggle.text; set => toggle.text = value; }

        public bool value
        {
            get => m_Value;
            set
            {
                if (m_Value == value) return;
                var old = m_Value;
                SetValueWithoutNotify(value);
                using (var e = ChangeEvent<bool>.GetPooled(old, value)) { e.target = this; SendEvent(e); }
            }
        }

        public void SetValueWithoutNotify(bool newValue)
        {
            m_Value = newValue;
            toggle.SetValueWithoutNotify(newValue);
            m_Content.style.display = newValue ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        protected BaseSlider(string label, TValueType start, TValueType end, SliderDirection direction) : base(label)
        {
            lowValue = start;
            highValue = end;
            this.direction = direction;
        }

        /// <summary>
        /// Changing lowValue or highValue does not re-clamp the stored value here. Unity's
        /// BaseSlider clamps the value to the new range.
        /// </summary>
        public TValueType lowValue { get; set; }
        public TValueType highValue { get; set; }
        public SliderDirection direction { get; set; }
        public bool showInputField { get; set; }
        public bool inverted { get; set; }
        public float pageSize { get; set; }
        /// <summary>
        /// This returns highValue itself. Unity's range is the distance between lowValue and
        /// highValue, so the two differ whenever lowValue is not zero.
        /// </summary>
        public TValueType range => highValue;

        public override void SetValueWithoutNotify(TValueType newValue)
        {
            var lo = lowValue.CompareTo(highValue) <= 0 ? lowValue : highValue;
            var hi = lowValue.CompareTo(highValue) <= 0 ? highValue : lowValue;
            if (newValue.CompareTo(lo) < 0) newValue = lo;
            if (newValue.CompareTo(hi) > 0) newValue = hi;
            base.SetValueWithoutNotify(newValue);
        }
    }

    public class Slider : BaseSlider<float>
    {
        public new static readonly string ussClassName = "unity-slider";
        public Slider() : this(null) { }
        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0) : this(null, start, end, direction, pageSize) { }
        public Slider(string label, float start = 0, float end = 10, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0)
            : base(label, start, end, direction)
        {
            AddToClassList(ussClassName);
            this.pageSize = pageSize;
        }
    }

    public class SliderInt : BaseSlider<int>
    {
        public SliderInt() : this(null) { }
        public SliderInt(int start, int end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0) : this(null, start, end, direction, pageSize) { }
        public SliderInt(string label, int start = 0, int end = 10, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0)
            : base(label, start, end, direction) { this.pageSize = pageSize; }
    }

    public class DropdownField : BaseField<string>
    {
        private List<string> m_Choices = new List<string>();

        public DropdownField() : this(null) { }
        public DropdownField(string label) : base(label) { }
        public DropdownField(List<string> choices, int defaultIndex, Func<string, string> formatSelectedValueCallback = null, Func<string, string> formatListItemCallback = null)
            : this(null, choices, defaultIndex, formatSelectedValueCallback, formatListItemCallback) { }
        public DropdownField(string label, List<string> choices, int defaultIndex, Func<string, string> formatSelectedValueCallback = null, Func<string, string> formatListItemCallback = null)
            : base(label)
        {
            this.choices = choices;
            index = defaultIndex;
        }
        public DropdownField(List<string> choices, string defaultValue, Func<string, string> formatSelectedValueCallback = null, Func<string, string> formatListItemCallback = null)
            : this(null, choices, choices?.IndexOf(defaultValue) ?? -1) { }

        public List<string> choices
        {
            get => m_Choices;
            set => m_Choices = value ?? new List<string>();
        }

        public int index
        {
            get => m_Choices.IndexOf(value);
            set => this.value = value >= 0 && value < m_Choices.Count ? m_Choices[value] : null;
        }

        public string text => value;
    }

    public class PopupField<T> : BaseField<T>
    {
        public PopupField() : base(null) { }
        public PopupField(string label) : base(label) { }
        public PopupField(string label, List<T> choices, int defaultIndex, Func<T, string> formatSelectedValueCallback = null, Func<T, string> formatListItemCallback = null)
            : base(label)
        {
            this.choices = choices;
            index = defaultIndex;
        }
        public List<T> choices { get; set; } = new List<T>();
        public int index { get => choices.IndexOf(value); set => this.value = value >= 0 && value < choices.Count ? choices[value] : default; }
    }

    public class ProgressBar : BindableElement, INotifyValueChanged<float>
    {
        private float m_Value;
        public ProgressBar() { }
        public string title { get; set; }
        public float lowValue { get; set; }
        public float highValue { get; set; } = 100f;
        public float value
        {
            get => m_Value;
            set
            {
                if (m_Value == value) return;
                var old = m_Value;
                m_Value = value;
                if (panel == null) return;
                using (var e = ChangeEvent<float>.GetPooled(old, value)) { e.target = this; SendEvent(e); }
            }
        }
        public void SetValueWithoutNotify(float newValue) => m_Value = newValue;
    }

    public class Scroller : VisualElement
    {
        public Scroller() : this(0, 100, null) { }
        public Scroller(float lowValue, float highValue, Action<float> valueChanged, SliderDirection direction = SliderDirection.Vertical)
        {
            slider = new Slider(lowValue, highValue, direction);
            hierarchy.Add(slider);
            this.valueChanged = valueChanged;
            this.direction = direction;
        }
        public Slider slider { get; }
        public SliderDirection direction { get; set; }
        public float lowValue { get => slider.lowValue; set => slider.lowValue = value; }
        public float highValue { get => slider.highValue; set => slider.highValue = value; }
        public float value
        {
            get => slider.value;
            set
            {
                slider.value = value;
                valueChanged?.Invoke(slider.value);
            }
        }
        public event Action<float> valueChanged;
        /// <summary>
        /// This method is empty. Unity resizes the scroller's drag handle by this factor.
        /// </summary>
        public void Adjust(float factor) { }
        /// <summary>
        /// Paging always moves by a fixed 100. Unity steps by the slider's pageSize.
        /// </summary>
        public void ScrollPageUp() => value -= 100;
        public void ScrollPageDown() => value += 100;
    }

    public class ScrollView : VisualElement
    {
        public static readonly string ussClassName = "unity-scroll-view";
        private readonly VisualElement m_Viewport;
        private readonly VisualElement m_Content;
        private Vector2 m_Offset;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList(ussClassName);
            mode = scrollViewMode;
            m_Viewport = new VisualElement { name = "unity-content-viewport" };
            m_Content = new VisualElement { name = "unity-content-container" };
            m_Content.m_IsContentOf = this;
            m_Viewport.m_IsContentOf = null;
            hierarchy.Add(m_Viewport);
            m_Viewport.hierarchy.Add(m_Content);
            horizontalScroller = new Scroller(0, 0, v => m_Offset.x = v, SliderDirection.Horizontal) { name = "unity-horizontal-scroller" };
            verticalScroller = new Scroller(0, 0, v => m_Offset.y = v) { name = "unity-vertical-scroller" };
            hierarchy.Add(horizontalScroller);
            hierarchy.Add(verticalScroller);
            horizontalScroller.style.display = DisplayStyle.None;
            verticalScroller.style.display = DisplayStyle.None;
        }

        public override VisualElement contentContainer => m_Content;
        public VisualElement contentViewport => m_Viewport;
        public Scroller horizontalScroller { get; }
        public Scroller verticalScroller { get; }
        public ScrollViewMode mode { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public TouchScrollBehavior touchScrollBehavior { get; set; }
        public float elasticity { get; set; }
        public float scrollDecelerationRate { get; set; }
        public float horizontalPageSize { get; set; }
        public float verticalPageSize { get; set; }
        public float mouseWheelScrollSize { get; set; } = 18f;
        public bool nestedInteractionKind { get; set; }

        public Vector2 scrollOffset
        {
            get => m_Offset;
            // Each axis is only floored at zero. Unity also limits the offset to the scrollers'
            // ranges, updates the scrollers and moves the content, and none of that happens here.
            set => m_Offset = new Vector2(Mathf.Max(0, value.x), Mathf.Max(0, value.y));
        }

        /// <summary>
        /// This method is empty. Unity changes scrollOffset so the child becomes visible.
        /// </summary>
        public void ScrollTo(VisualElement child) { }
    }

    public class ListView : VisualElement
    {
        public System.Collections.IList itemsSource { get; set; }
        public Func<VisualElement> makeItem { get; set; }
        public Action<VisualElement, int> bindItem { get; set; }
        public float fixedItemHeight { get; set; }
        public SelectionType selectionType { get; set; }
        /// <summary>
        /// Every rebuild creates and binds one element per item, with no virtualization or
        /// recycling as in Unity. A null itemsSource or makeItem leaves the list empty.
        /// </summary>
        public void Rebuild()
        {
            Clear();
            if (itemsSource == null || makeItem == null) return;
            for (int i = 0; i < itemsSource.Count; i++)
            {
                var item = makeItem();
                bindItem?.Invoke(item, i);
                Add(item);
            }
        }
        public void RefreshItems() => Rebuild();
    }

    // ---- Manipulators ---------------------------------------------------------------------------

    public interface IManipulator
    {
        VisualElement target { get; set; }
    }

    public abstract class Manipulator : IManipulator
    {
        private VisualElement m_Target;

        public VisualElement target
        {
            get => m_Target;
            set
            {
                if (m_Target != null) UnregisterCallbacksFromTarget();
                m_Target = value;
                if (m_Target != null) RegisterCallbacksOnTarget();
            }
        }

        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();
    }

    public enum MouseButton { LeftMouse = 0, RightMouse = 1, MiddleMouse = 2 }

    public struct ManipulatorActivationFilter
    {
        public MouseButton button { get; set; }
        public EventModifiers modifiers { get; set; }
        public int clickCount { get; set; }
    }

    public abstract class MouseManipulator : Manipulator
    {
        public List<ManipulatorActivationFilter> activators { get; } = new List<ManipulatorActivationFilter>();
        /// <summary>
        /// Both checks always pass and ignore activators. Unity compares the event's button,
        /// modifiers and click count with them.
        /// </summary>
        protected bool CanStartManipulation(IMouseEvent e) => true;
        protected bool CanStopManipulation(IMouseEvent e) => true;
    }

    public interface IMouseEvent { }

    public abstract class PointerManipulator : MouseManipulator
    {
        protected bool CanStartManipulation(IPointerEvent e) => activators.Count == 0 || activators.Any(a => (int)a.button == e.button);
        protected bool CanStopManipulation(IPointerEvent e) => true;
    }

    /// <summary>Runs its callbacks when the target is clicked (or submitted) while enabled.</summary>
    public class Clickable : PointerManipulator
    {
        public Clickable(Action handler) { clicked += handler; activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse }); }
        public Clickable(Action<EventBase> handler) { clickedWithEventInfo += handler; activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse }); }
        /// <summary>
        /// delay and interval are dropped, so the handler runs once per click. Unity's repeating
        /// Clickable keeps invoking it while the pointer is held.
        /// </summary>
        public Clickable(Action handler, long delay, long interval) : this(handler) { }

        public event Action clicked;
        public event Action<EventBase> clickedWithEventInfo;
        public Vector2 lastMousePosition { get; private set; }
        public bool active { get; private set; }

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<ClickEvent>(OnClick);
            target.RegisterCallback<NavigationSubmitEvent>(OnSubmit);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<ClickEvent>(OnClick);
            target.UnregisterCallback<NavigationSubmitEvent>(OnSubmit);
        }

        private void OnClick(ClickEvent e)
        {
            if (!target.enabledInHierarchy) return;
            lastMousePosition = e.localPosition;
            Invoke(e);
        }

        private void OnSubmit(NavigationSubmitEvent e)
        {
            if (!target.enabledInHierarchy) return;
            Invoke(e);
        }

        protected void Invoke(EventBase evt)
        {
            clicked?.Invoke();
            clickedWithEventInfo?.Invoke(evt);
        }

        /// <summary>
        /// The callbacks run at once and delayMs is ignored. Unity also shows the element as
        /// pressed for that long.
        /// </summary>
        public void SimulateSingleClick(EventBase evt, int delayMs = 100) => Invoke(evt);
    }

    // ---- Drawing ------------------------------------------------------------------------------

    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element) { visualElement = element; }
        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; } = new Painter2D();
        public MeshWriteData Allocate(int vertexCount, int indexCount, Texture texture = null) => new MeshWriteData(vertexCount, indexCount);
        /// <summary>
        /// This method is empty. Unity draws the text into the element's mesh.
        /// </summary>
        public void DrawText(string text, Vector2 pos, float fontSize, Color color, Font font = null) { }
    }

    public struct Vertex
    {
        public Vector3 position;
        public Color32 tint;
        public Vector2 uv;
    }

    public class MeshWriteData
    {
        internal MeshWriteData(int vertexCount, int indexCount) { this.vertexCount = vertexCount; this.indexCount = indexCount; }
        public int vertexCount { get; }
        public int indexCount { get; }
        public Rect uvRegion => new Rect(0, 0, 1, 1);
        /// <summary>
        /// These write methods discard their data, so nothing allocated through
        /// MeshGenerationContext reaches a mesh. Unity fills the allocated buffers.
        /// </summary>
        public void SetNextVertex(Vertex vertex) { }
        public void SetNextIndex(ushort index) { }
        public void SetAllVertices(Vertex[] vertices) { }
        public void SetAllIndices(ushort[] indices) { }
    }

    /// <summary>Vector drawing API; paths are accepted and discarded (nothing is rendered).</summary>
    public class Painter2D : IDisposable
    {
        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = Color.black;
        public Gradient strokeGradient { get; set; }
        public Color fillColor { get; set; } = Color.white;
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }
        public float miterLimit { get; set; } = 10f;
        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void ArcTo(Vector2 p1, Vector2 p2, float radius) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) { }
        public void QuadraticCurveTo(Vector2 p1, Vector2 p2) { }
        public void Stroke() { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
        public void Clear() { }
        public void Dispose() { }
    }

    public enum FillRule { NonZero = 0, OddEven = 1 }
}
