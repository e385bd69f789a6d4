// Stand-in for UI Toolkit (UnityEngine.UIElements): panels, UIDocument and PanelSettings. Each enabled UIDocument shows its
// tree in a panel of its own; the host console lists panels by sorting order.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Creating a UIDocument's first panel adds it to a static list, and the first panel ever made
    /// hooks ReportGeometry to PlayerLoopRunner.BetweenFrames, so newly attached elements get their
    /// first geometry event once per frame. UIDocument builds a TemplateContainer root, clones its
    /// asset into it and adds it to its panel while active. Disabling or destroying the document
    /// disposes the panel, which takes it out of the list and detaches its tree.
    /// </summary>
    public interface IPanel : IDisposable
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        ContextType contextType { get; }
        float scaledPixelsPerPoint { get; }
        VisualElement Pick(Vector2 point);
        VisualElement PickAll(Vector2 point, List<VisualElement> picked);
    }

    /// <summary>A runtime panel: the root of one document's tree.</summary>
    public sealed class Panel : IPanel
    {
        private static readonly List<Panel> s_Panels = new List<Panel>();
        private readonly List<VisualElement> m_PendingGeometry = new List<VisualElement>();
        private static bool s_Hooked;

        internal Panel(UIDocument owner)
        {
            Owner = owner;
            visualTree = new VisualElement { name = "rootVisualContainer", pickingMode = PickingMode.Ignore };
            visualTree.AddToClassList("unity-ui-document__root");
            lock (s_Panels)
            {
                s_Panels.Add(this);
                if (!s_Hooked)
                {
                    s_Hooked = true;
                    PlayerLoopRunner.BetweenFrames += ReportGeometry;
                }
            }
            visualTree.SetPanel(this);
        }

        /// <summary>The document that shows this panel.</summary>
        public UIDocument Owner { get; }
        public VisualElement visualTree { get; }
        public FocusController focusController { get; } = new FocusController();
        public ContextType contextType => ContextType.Player;
        /// <summary>
        /// Fixed at 1 here, so scale mode, scale and DPI in the panel settings change nothing,
        /// unlike Unity, where this follows the panel settings' scaling.
        /// </summary>
        public float scaledPixelsPerPoint => 1f;
        /// <summary>
        /// Each document has a panel of its own here, so the document's order is added to its
        /// settings' order. In Unity, documents that share one PanelSettings share one panel and
        /// are sorted inside it.
        /// </summary>
        public float SortingOrder => (Owner != null ? Owner.sortingOrder : 0f) + (Owner?.panelSettings != null ? Owner.panelSettings.sortingOrder : 0f);

        /// <summary>Theme used when the panel settings name none (Resources/UI/DefaultTheme.uss), as a project's default runtime theme.</summary>
        public const string DefaultThemePath = "UI/DefaultTheme";

        /// <summary>The default theme, loaded once: every resolved style asks for it, and a load lists its folder on disk.</summary>
        private static StyleSheet s_DefaultTheme;

        internal IEnumerable<StyleSheet> ThemeSheets
        {
            get
            {
                var theme = (StyleSheet)Owner?.panelSettings?.themeStyleSheet ?? (s_DefaultTheme ??= Resources.Load<StyleSheet>(DefaultThemePath));
                if (theme != null) yield return theme;
            }
        }

        /// <summary>Live panels, topmost (highest sorting order) first.</summary>
        public static IReadOnlyList<Panel> All
        {
            get
            {
                lock (s_Panels) return s_Panels.Select((p, i) => (p, i)).OrderByDescending(x => x.p.SortingOrder).ThenByDescending(x => x.i).Select(x => x.p).ToList();
            }
        }

        internal void NeedsGeometry(VisualElement e)
        {
            lock (m_PendingGeometry) m_PendingGeometry.Add(e);
        }

        /// <summary>The layout pass: newly attached elements get their first GeometryChangedEvent.</summary>
        private static void ReportGeometry()
        {
            foreach (var panel in All)
            {
                VisualElement[] pending;
                lock (panel.m_PendingGeometry)
                {
                    pending = panel.m_PendingGeometry.ToArray();
                    panel.m_PendingGeometry.Clear();
                }
                foreach (var e in pending)
                    if (e.panel == panel) e.ReportGeometry();
            }
        }

        public VisualElement Pick(Vector2 point)
        {
            var list = new List<VisualElement>();
            return PickAll(point, list);
        }

        public VisualElement PickAll(Vector2 point, List<VisualElement> picked)
        {
            VisualElement top = null;
            void Walk(VisualElement e)
            {
                var r = e.resolvedStyle;
                if (r.display == DisplayStyle.None) return;
                if (e.pickingMode == PickingMode.Position && r.visibility == Visibility.Visible && e.worldBound.Contains(point))
                {
                    picked?.Add(e);
                    top = e;
                }
                foreach (var c in e.hierarchy.Children()) Walk(c);
            }
            Walk(visualTree);
            return top;
        }

        public void Dispose()
        {
            lock (s_Panels) s_Panels.Remove(this);
            visualTree.SetPanel(null);
        }
    }

    public class ThemeStyleSheet : StyleSheet { }

    public class PanelSettings : ScriptableObject
    {
        public ThemeStyleSheet themeStyleSheet { get; set; }
        public RenderTexture targetTexture { get; set; }
        public PanelScaleMode scaleMode { get; set; } = PanelScaleMode.ConstantPixelSize;
        public float scale { get; set; } = 1f;
        public float referenceDpi { get; set; } = 96f;
        public float fallbackDpi { get; set; } = 96f;
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
        public PanelScreenMatchMode screenMatchMode { get; set; }
        public float match { get; set; }
        public float sortingOrder { get; set; }
        public int targetDisplay { get; set; }
        public bool clearDepthStencil { get; set; } = true;
        public bool clearColor { get; set; }
        public Color colorClearValue { get; set; } = Color.clear;
        public TextSettings textSettings { get; set; }
        public Func<Vector2, Vector2> screenToPanelSpace { get; set; }
        public void SetScreenToPanelSpaceFunction(Func<Vector2, Vector2> f) => screenToPanelSpace = f;
    }

    public class TextSettings : ScriptableObject { }

    /// <summary>Shows a tree of visual elements (cloned from <see cref="visualTreeAsset"/>) in a panel while enabled.</summary>
    [DefaultExecutionOrder(-100)]
    public class UIDocument : MonoBehaviour
    {
        [SerializeField] private PanelSettings m_PanelSettings;
        [SerializeField] private VisualTreeAsset sourceAsset;
        [SerializeField] private float m_SortingOrder;

        private Panel m_Panel;
        private TemplateContainer m_Root;

        public PanelSettings panelSettings { get => m_PanelSettings; set => m_PanelSettings = value; }
        /// <summary>
        /// Never assigned here, so it is always null, whereas Unity sets it for a document nested
        /// under another.
        /// </summary>
        public UIDocument parentUI { get; private set; }

        public VisualTreeAsset visualTreeAsset
        {
            get => sourceAsset;
            set
            {
                if (sourceAsset == value) return;
                sourceAsset = value;
                if (m_Root != null) Rebuild();
            }
        }

        public float sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }

        /// <summary>The document's root element; built on first use while the document is enabled.</summary>
        public VisualElement rootVisualElement
        {
            get
            {
                if (m_Root == null && enabled) Build();
                return m_Root;
            }
        }

        public IPanel runtimePanel => m_Panel;

        private void OnEnable()
        {
            if (m_Root == null) Build();
            Attach();
        }

        private void OnDisable()
        {
            if (m_Root != null)
            {
                m_Root.RemoveFromHierarchy();
                m_Root = null;
            }
            m_Panel?.Dispose();
            m_Panel = null;
        }

        private void Build()
        {
            // A document no scene linked to a view shows the one named after its object (clones included).
            if (sourceAsset == null)
                sourceAsset = Resources.Load<VisualTreeAsset>(ViewReferences.DocumentsPath + gameObject.name.Replace("(Clone)", "").Trim());
            m_Root = new TemplateContainer(sourceAsset != null ? sourceAsset.name : gameObject.name) { name = gameObject.name + "-container", pickingMode = PickingMode.Ignore };
            m_Root.style.flexGrow = 1;
            m_Root.style.position = Position.Absolute;
            m_Root.style.left = 0;
            m_Root.style.top = 0;
            m_Root.style.right = 0;
            m_Root.style.bottom = 0;
            sourceAsset?.CloneTree(m_Root);
            if (isActiveAndEnabled) Attach();
        }

        private void Rebuild()
        {
            bool attached = m_Root?.panel != null;
            m_Root?.RemoveFromHierarchy();
            m_Root = null;
            Build();
            if (attached) Attach();
        }

        private void Attach()
        {
            if (m_Root == null || !isActiveAndEnabled) return;
            m_Panel ??= new Panel(this);
            if (m_Root.hierarchy.parent != m_Panel.visualTree) m_Panel.visualTree.Add(m_Root);
        }

        private void OnDestroy()
        {
            m_Panel?.Dispose();
            m_Panel = null;
        }
    }

    /// <summary>
    /// ScreenToPanel ignores its panel argument and only flips y against Screen.height. Neither
    /// panel scale nor a function set with SetScreenToPanelSpaceFunction applies here, unlike
    /// Unity.
    /// </summary>
    public static class RuntimePanelUtils
    {
        /// <summary>Screen (origin bottom-left) to panel (origin top-left) coordinates.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => new Vector2(screenPosition.x, Screen.height - screenPosition.y);

        public static Vector2 CameraTransformWorldToPanel(IPanel panel, Vector3 worldPosition, Camera camera)
        {
            var screen = camera != null ? (Vector2)camera.WorldToScreenPoint(worldPosition) : (Vector2)worldPosition;
            return ScreenToPanel(panel, screen);
        }
    }
}
