// Stand-in for UI Toolkit (UnityEngine.UIElements): the element tree (names, classes, styles, children, panel,
// enabled state, a simple layout, events and scheduling). Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public partial class VisualElement : Focusable
    {
        private static uint s_NextId;

        private string m_Name = string.Empty;
        private readonly List<string> m_Classes = new List<string>();
        private readonly List<VisualElement> m_Children = new List<VisualElement>();
        private VisualElement m_Parent;
        private IPanel m_Panel;
        private bool m_EnabledSelf = true;
        private Rect m_Layout;
        private bool m_GeometryReported;
        internal readonly InlineStyle m_InlineStyle;
        private ResolvedStyle m_Resolved;
        private VisualElementScheduler m_Scheduler;
        private VisualElementStyleSheetSet m_StyleSheets;

        public VisualElement()
        {
            controlid = ++s_NextId;
            m_InlineStyle = new InlineStyle(this);
            hierarchy = new Hierarchy(this);
        }

        internal uint controlid { get; }

        // ---- Identity ----------------------------------------------------------------------------

        public string name
        {
            get => m_Name;
            set => m_Name = value ?? string.Empty;
        }

        public string viewDataKey { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; } = PickingMode.Position;
        public UsageHints usageHints { get; set; }
        public bool cacheAsBitmap { get; set; }
        public string languageDirection { get; set; }

        /// <summary>The type name UXML uses for the element.</summary>
        public virtual string typeName => GetType().Name;

        // ---- Classes -----------------------------------------------------------------------------

        public IEnumerable<string> GetClasses() => m_Classes;
        public void AddToClassList(string className)
        {
            if (string.IsNullOrEmpty(className) || m_Classes.Contains(className)) return;
            m_Classes.Add(className);
            StyleChanged("class");
        }
        public void RemoveFromClassList(string className)
        {
            if (m_Classes.Remove(className)) StyleChanged("class");
        }
        public void ClearClassList()
        {
            if (m_Classes.Count == 0) return;
            m_Classes.Clear();
            StyleChanged("class");
        }
        public bool ClassListContains(string cls) => m_Classes.Contains(cls);
        public void ToggleInClassList(string className)
        {
            if (ClassListContains(className)) RemoveFromClassList(className);
            else AddToClassList(className);
        }
        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        // ---- Styles ------------------------------------------------------------------------------

        public IStyle style => m_InlineStyle;
        public IResolvedStyle resolvedStyle => m_Resolved ??= new ResolvedStyle(this);
        public ICustomStyle customStyle { get; } = new CustomStyle();
        public VisualElementStyleSheetSet styleSheets => m_StyleSheets ??= new VisualElementStyleSheetSet(this);

        /// <summary>Raised by inline style and class changes (the stand-in recomputes layout lazily).</summary>
        internal void StyleChanged(string property) { }

        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// True when the element takes part in the UI as shown: it is in a panel, and neither it nor an
        /// ancestor is display:none or visibility:hidden.
        /// </summary>
        public bool IsShownInHierarchy()
        {
            if (panel == null) return false;
            for (var e = this; e != null; e = e.hierarchy.parent)
            {
                var r = e.resolvedStyle;
                if (r.display == DisplayStyle.None || r.visibility == Visibility.Hidden) return false;
            }
            return true;
        }

        // ---- Enabled ------------------------------------------------------------------------------

        public bool enabledSelf => m_EnabledSelf;
        public bool enabledInHierarchy
        {
            get
            {
                for (var e = this; e != null; e = e.hierarchy.parent)
                    if (!e.m_EnabledSelf) return false;
                return true;
            }
        }

        public void SetEnabled(bool value)
        {
            if (m_EnabledSelf == value) return;
            m_EnabledSelf = value;
            EnableInClassList(disabledUssClassName, !value);
        }

        public static readonly string disabledUssClassName = "unity-disabled";

        // ---- Hierarchy ----------------------------------------------------------------------------

        public readonly struct Hierarchy
        {
            private readonly VisualElement m_Owner;
            internal Hierarchy(VisualElement owner) { m_Owner = owner; }
            public VisualElement parent => m_Owner.m_Parent;
            public int childCount => m_Owner.m_Children.Count;
            public VisualElement this[int key] => m_Owner.m_Children[key];
            public void Add(VisualElement child) => m_Owner.AddPhysical(child, m_Owner.m_Children.Count);
            public void Insert(int index, VisualElement child) => m_Owner.AddPhysical(child, index);
            public void Remove(VisualElement child) => m_Owner.RemovePhysical(child);
            public void RemoveAt(int index) => m_Owner.RemovePhysical(m_Owner.m_Children[index]);
            public void Clear() { foreach (var c in m_Owner.m_Children.ToList()) m_Owner.RemovePhysical(c); }
            public int IndexOf(VisualElement element) => m_Owner.m_Children.IndexOf(element);
            public VisualElement ElementAt(int index) => m_Owner.m_Children[index];
            public IEnumerable<VisualElement> Children() => m_Owner.m_Children.ToList();
            public void Sort(Comparison<VisualElement> comp) => m_Owner.m_Children.Sort(comp);
        }

        public Hierarchy hierarchy { get; }

        /// <summary>Where Add puts children (a ScrollView's content, for example).</summary>
        public virtual VisualElement contentContainer => this;

        public VisualElement parent
        {
            get
            {
                var p = m_Parent;
                // A child added through a container's content element reports the container as its parent.
                while (p != null && p.m_IsContentOf != null) p = p.m_IsContentOf;
                return p;
            }
        }

        internal VisualElement m_IsContentOf;

        public int childCount => contentContainer == this ? m_Children.Count : contentContainer.childCount;
        public VisualElement this[int key] => contentContainer == this ? m_Children[key] : contentContainer[key];

        public void Add(VisualElement child)
        {
            if (child == null) throw new ArgumentException("Cannot add null child");
            var target = contentContainer;
            if (target == this) AddPhysical(child, m_Children.Count);
            else target.Add(child);
        }

        public void Insert(int index, VisualElement element)
        {
            var target = contentContainer;
            if (target == this) AddPhysical(element, index);
            else target.Insert(index, element);
        }

        public void Remove(VisualElement element)
        {
            var target = contentContainer;
            if (target == this)
            {
                if (element?.m_Parent != this) throw new ArgumentException("This VisualElement is not my child");
                RemovePhysical(element);
            }
            else target.Remove(element);
        }

        public void RemoveAt(int index) => Remove(this[index]);

        public void Clear()
        {
            var target = contentContainer;
            if (target == this) foreach (var c in m_Children.ToList()) RemovePhysical(c);
            else target.Clear();
        }

        public int IndexOf(VisualElement element) => contentContainer == this ? m_Children.IndexOf(element) : contentContainer.IndexOf(element);
        public VisualElement ElementAt(int index) => this[index];
        public IEnumerable<VisualElement> Children() => contentContainer == this ? m_Children.ToList() : contentContainer.Children();
        public bool Contains(VisualElement child)
        {
            for (var e = child; e != null; e = e.m_Parent)
                if (e == this) return true;
            return false;
        }
        public void Sort(Comparison<VisualElement> comp)
        {
            if (contentContainer == this) m_Children.Sort(comp);
            else contentContainer.Sort(comp);
        }

        public void RemoveFromHierarchy() => m_Parent?.RemovePhysical(this);

        public void BringToFront()
        {
            if (m_Parent == null) return;
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Add(this);
        }

        public void SendToBack()
        {
            if (m_Parent == null) return;
            // A null or non-sibling is ignored here and in PlaceInFront, unlike Unity, which
            // throws ArgumentNullException or ArgumentException.
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Insert(0, this);
        }

        public void PlaceBehind(VisualElement sibling)
        {
            if (sibling?.m_Parent == null || m_Parent != sibling.m_Parent) return;
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Insert(m_Parent.m_Children.IndexOf(sibling), this);
        }

        public void PlaceInFront(VisualElement sibling)
        {
            if (sibling?.m_Parent == null || m_Parent != sibling.m_Parent) return;
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Insert(m_Parent.m_Children.IndexOf(sibling) + 1, this);
        }

        public VisualElement FindCommonAncestor(VisualElement other)
        {
            for (var a = this; a != null; a = a.m_Parent)
                if (a.Contains(other)) return a;
            return null;
        }

        private void AddPhysical(VisualElement child, int index)
        {
            if (child == null) throw new ArgumentException("Cannot add null child");
            if (child == this || child.Contains(this)) throw new ArgumentException("Cannot insert an element into itself");
            child.m_Parent?.RemovePhysical(child);
            index = Mathf.Clamp(index, 0, m_Children.Count);
            m_Children.Insert(index, child);
            child.m_Parent = this;
            if (m_Panel != null) child.SetPanel(m_Panel);
        }

        private void RemovePhysical(VisualElement child)
        {
            if (child == null || child.m_Parent != this) return;
            m_Children.Remove(child);
            child.m_Parent = null;
            if (child.m_Panel != null) child.SetPanel(null);
        }

        // ---- Panel ------------------------------------------------------------------------------

        public IPanel panel => m_Panel;
        public override FocusController focusController => m_Panel?.focusController;

        internal void SetPanel(IPanel p)
        {
            if (m_Panel == p) return;
            var old = m_Panel;
            if (old != null)
            {
                using (var e = DetachFromPanelEvent.GetPooled())
                {
                    e.target = this;
                    e.originPanel = old;
                    e.destinationPanel = p;
                    DispatchAtTarget(e);
                }
                if (old.focusController?.focusedElement == this) old.focusController.SetFocus(null);
            }
            m_Panel = p;
            m_GeometryReported = false;
            foreach (var c in m_Children.ToList()) c.SetPanel(p);
            if (p != null)
            {
                using (var e = AttachToPanelEvent.GetPooled())
                {
                    e.target = this;
                    e.originPanel = old;
                    e.destinationPanel = p;
                    DispatchAtTarget(e);
                }
                (p as Panel)?.NeedsGeometry(this);
            }
        }

        // ---- Layout ------------------------------------------------------------------------------

        /// <summary>
        /// The stand-in's layout: a panel root fills the screen; other elements take their inline or
        /// style sheet width/height (pixels, or percent of the parent), else the parent's size, and sit at
        /// their left/top offset inside the parent.
        /// </summary>
        public Rect layout => ComputeLayout();

        /// <summary>
        /// Flex direction, grow, margins, padding, borders and right/bottom offsets are ignored.
        /// Siblings without left/top all sit at (0,0) and overlap, unlike Unity's flexbox pass. For
        /// example, a 50% width child of a 400-wide parent gets 200.
        /// </summary>
        private Rect ComputeLayout()
        {
            if (m_Parent == null)
            {
                if (m_Panel is Panel rootPanel && rootPanel.visualTree == this) return new Rect(0, 0, Screen.width, Screen.height);
                return new Rect(0, 0, ResolveSize(true, 0f), ResolveSize(false, 0f));
            }
            var pl = m_Parent.layout;
            float w = ResolveSize(true, pl.width);
            float h = ResolveSize(false, pl.height);
            float x = ResolveOffset("left", pl.width);
            float y = ResolveOffset("top", pl.height);
            return new Rect(x, y, w, h);
        }

        private float ResolveSize(bool horizontal, float parentSize)
        {
            var r = (ResolvedStyle)resolvedStyle;
            var len = r.LengthOf(horizontal ? "width" : "height");
            if (len.HasValue && !len.Value.IsAuto() && !len.Value.IsNone())
                return len.Value.unit == LengthUnit.Percent ? parentSize * len.Value.value / 100f : len.Value.value;
            return r.display == DisplayStyle.None ? 0f : parentSize;
        }

        private float ResolveOffset(string property, float parentSize)
        {
            var len = ((ResolvedStyle)resolvedStyle).LengthOf(property);
            if (!len.HasValue || len.Value.IsAuto()) return 0f;
            return len.Value.unit == LengthUnit.Percent ? parentSize * len.Value.value / 100f : len.Value.value;
        }

        /// <summary>
        /// Unity takes padding and border off contentRect and border off paddingRect. Here both are
        /// the full layout size at the origin.
        /// </summary>
        public Rect contentRect => new Rect(0, 0, layout.width, layout.height);
        public Rect paddingRect => contentRect;
        public Rect localBound => layout;

        public Rect worldBound
        {
            get
            {
                var l = layout;
                var origin = LocalToWorld(Vector2.zero);
                return new Rect(origin.x, origin.y, l.width, l.height);
            }
        }

        public Matrix4x4 worldTransform => Matrix4x4.Translate(new Vector3(worldBound.x, worldBound.y, 0));

        /// <summary>
        /// Only each ancestor's left/top offset is summed up the parent chain. Element transforms
        /// (translation, rotation, scale), which Unity applies to world coordinates, are left out,
        /// so worldBound and ChangeCoordinatesTo ignore them.
        /// </summary>
        public Vector2 LocalToWorld(Vector2 p)
        {
            for (var e = this; e != null; e = e.m_Parent)
            {
                var l = e.layout;
                if (e.m_Parent != null) p += new Vector2(l.x, l.y);
            }
            return p;
        }

        public Rect LocalToWorld(Rect r)
        {
            var o = LocalToWorld(r.position);
            return new Rect(o, r.size);
        }

        public Vector2 WorldToLocal(Vector2 p) => p - LocalToWorld(Vector2.zero);

        public Rect WorldToLocal(Rect r)
        {
            var o = WorldToLocal(r.position);
            return new Rect(o, r.size);
        }

        public Vector2 ChangeCoordinatesTo(VisualElement dest, Vector2 point) => dest.WorldToLocal(LocalToWorld(point));
        public Rect ChangeCoordinatesTo(VisualElement dest, Rect rect) => dest.WorldToLocal(LocalToWorld(rect));
        public virtual bool ContainsPoint(Vector2 localPoint) => contentRect.Contains(localPoint);
        public virtual bool Overlaps(Rect rectangle) => contentRect.Overlaps(rectangle);

        /// <summary>Sends the first GeometryChangedEvent (once per attach), as a layout pass does.</summary>
        internal void ReportGeometry()
        {
            // Later layout changes never raise GeometryChangedEvent again until the element is
            // detached and reattached. Unity sends it after every layout pass that changes the
            // rectangle.
            if (m_GeometryReported || m_Panel == null) return;
            m_GeometryReported = true;
            var now = layout;
            if (now == m_Layout && now != default) return;
            var old = m_Layout;
            m_Layout = now;
            using (var e = GeometryChangedEvent.GetPooled(old, now))
            {
                e.target = this;
                DispatchAtTarget(e);
            }
        }

        // ---- Drawing ------------------------------------------------------------------------------

        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        /// <summary>
        /// Does nothing in this stub. In Unity it queues a repaint that calls
        /// generateVisualContent.
        /// </summary>
        public void MarkDirtyRepaint() { }

        // ---- Scheduling ---------------------------------------------------------------------------

        public IVisualElementScheduler schedule => m_Scheduler ??= new VisualElementScheduler(this);

        // ---- Focus --------------------------------------------------------------------------------

        public override bool focusable { get; set; }

        // ---- Events -------------------------------------------------------------------------------

        /// <summary>Dispatches <paramref name="e"/> with this element as target: trickle down, target, bubble up, default actions.</summary>
        public override void SendEvent(EventBase e)
        {
            // Dispatch runs at once even when the element has no panel. Unity hands the event to
            // the panel's dispatcher, so an element outside any panel receives nothing.
            if (e == null) return;
            e.target ??= this;
            var target = e.target as VisualElement ?? this;
            Dispatch(e, target);
        }

        internal static void Dispatch(EventBase e, VisualElement target)
        {
            e.ResetPropagation();
            e.dispatch = true;
            var path = new List<VisualElement>();
            for (var p = target.m_Parent; p != null; p = p.m_Parent) path.Add(p);

            if (e.tricklesDown)
            {
                e.propagationPhase = PropagationPhase.TrickleDown;
                for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--)
                {
                    e.currentTarget = path[i];
                    path[i].InvokeCallbacks(e, TrickleDown.TrickleDown);
                }
            }

            if (!e.isPropagationStopped)
            {
                e.propagationPhase = PropagationPhase.AtTarget;
                e.currentTarget = target;
                target.InvokeCallbacks(e, TrickleDown.TrickleDown);
                if (!e.isImmediatePropagationStopped) target.InvokeCallbacks(e, TrickleDown.NoTrickleDown);
            }

            if (!e.isDefaultPrevented)
            {
                e.propagationPhase = PropagationPhase.DefaultActionAtTarget;
                e.currentTarget = target;
                target.RunDefaultActionAtTarget(e);
            }

            if (e.bubbles)
            {
                e.propagationPhase = PropagationPhase.BubbleUp;
                for (int i = 0; i < path.Count && !e.isPropagationStopped; i++)
                {
                    e.currentTarget = path[i];
                    path[i].InvokeCallbacks(e, TrickleDown.NoTrickleDown);
                }
            }

            if (!e.isDefaultPrevented)
            {
                e.propagationPhase = PropagationPhase.DefaultAction;
                e.currentTarget = target;
                target.RunDefaultAction(e);
            }

            e.propagationPhase = PropagationPhase.None;
            e.currentTarget = null;
            e.dispatch = false;
        }

        /// <summary>Runs only the target's own callbacks (events that do not propagate).</summary>
        internal void DispatchAtTarget(EventBase e)
        {
            e.ResetPropagation();
            e.propagationPhase = PropagationPhase.AtTarget;
            e.currentTarget = this;
            InvokeCallbacks(e, TrickleDown.TrickleDown);
            if (!e.isImmediatePropagationStopped) InvokeCallbacks(e, TrickleDown.NoTrickleDown);
            e.propagationPhase = PropagationPhase.None;
            e.currentTarget = null;
        }

        // ---- Pointer capture ------------------------------------------------------------------------

        private static readonly Dictionary<int, VisualElement> s_Captures = new Dictionary<int, VisualElement>();

        /// <summary>
        /// Capture is kept in one static table shared by all panels, and no capture or capture-out
        /// events are sent. Unity tracks capture per panel and dispatches those events.
        /// </summary>
        public void CapturePointer(int pointerId) => s_Captures[pointerId] = this;
        public void ReleasePointer(int pointerId)
        {
            if (s_Captures.TryGetValue(pointerId, out var e) && e == this) s_Captures.Remove(pointerId);
        }
        public bool HasPointerCapture(int pointerId) => s_Captures.TryGetValue(pointerId, out var e) && e == this;
        public void CaptureMouse() => CapturePointer(PointerId.mousePointerId);
        public void ReleaseMouse() => ReleasePointer(PointerId.mousePointerId);
        public bool HasMouseCapture() => HasPointerCapture(PointerId.mousePointerId);

        public enum MeasureMode { Undefined = 0, Exactly = 1, AtMost = 2 }

        public override string ToString() => $"{GetType().Name} {(string.IsNullOrEmpty(name) ? "" : "#" + name)}".Trim();
    }

    public interface ICustomStyle
    {
        bool TryGetValue(CustomStyleProperty<float> property, out float value);
        bool TryGetValue(CustomStyleProperty<int> property, out int value);
        bool TryGetValue(CustomStyleProperty<bool> property, out bool value);
        bool TryGetValue(CustomStyleProperty<Color> property, out Color value);
        bool TryGetValue(CustomStyleProperty<string> property, out string value);
        bool TryGetValue(CustomStyleProperty<Texture2D> property, out Texture2D value);
    }

    public struct CustomStyleProperty<T>
    {
        public CustomStyleProperty(string propertyName) { name = propertyName; }
        public string name { get; }
    }

    internal sealed class CustomStyle : ICustomStyle
    {
        /// <summary>
        /// Every lookup gives false and a default value, so custom USS properties are never read.
        /// Unity returns values set in style sheets.
        /// </summary>
        public bool TryGetValue(CustomStyleProperty<float> property, out float value) { value = 0; return false; }
        public bool TryGetValue(CustomStyleProperty<int> property, out int value) { value = 0; return false; }
        public bool TryGetValue(CustomStyleProperty<bool> property, out bool value) { value = false; return false; }
        public bool TryGetValue(CustomStyleProperty<Color> property, out Color value) { value = default; return false; }
        public bool TryGetValue(CustomStyleProperty<string> property, out string value) { value = null; return false; }
        public bool TryGetValue(CustomStyleProperty<Texture2D> property, out Texture2D value) { value = null; return false; }
    }

    /// <summary>The style sheets attached to an element; they apply to it and its descendants.</summary>
    public sealed class VisualElementStyleSheetSet
    {
        private readonly VisualElement m_Owner;
        internal readonly List<StyleSheet> m_Sheets = new List<StyleSheet>();
        internal VisualElementStyleSheetSet(VisualElement owner) { m_Owner = owner; }
        public int count => m_Sheets.Count;
        public StyleSheet this[int index] => m_Sheets[index];
        public void Add(StyleSheet styleSheet)
        {
            if (styleSheet == null || m_Sheets.Contains(styleSheet)) return;
            m_Sheets.Add(styleSheet);
        }
        public bool Remove(StyleSheet styleSheet) => m_Sheets.Remove(styleSheet);
        public bool Contains(StyleSheet styleSheet) => m_Sheets.Contains(styleSheet);
        public void Clear() => m_Sheets.Clear();
    }

    public static class VisualElementExtensions
    {
        public static void AddManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator == null) return;
            manipulator.target = ele;
        }

        public static void RemoveManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator == null) return;
            manipulator.target = null;
        }

        public static void StretchToParentSize(this VisualElement elem)
        {
            elem.style.position = Position.Absolute;
            elem.style.left = 0;
            elem.style.top = 0;
            elem.style.right = 0;
            elem.style.bottom = 0;
        }

        public static void StretchToParentWidth(this VisualElement elem)
        {
            elem.style.position = Position.Absolute;
            elem.style.left = 0;
            elem.style.right = 0;
        }
    }

    public static class PointerCaptureHelper
    {
        public static void CapturePointer(this IEventHandler handler, int pointerId) => (handler as VisualElement)?.CapturePointer(pointerId);
        public static void ReleasePointer(this IEventHandler handler, int pointerId) => (handler as VisualElement)?.ReleasePointer(pointerId);
        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) => (handler as VisualElement)?.HasPointerCapture(pointerId) == true;
    }
}
