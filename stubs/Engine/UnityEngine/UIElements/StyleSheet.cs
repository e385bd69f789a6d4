// Stand-in for UI Toolkit (UnityEngine.UIElements): USS style sheets (rules with type, #name, .class and :pseudo-class
// selectors, descendant and child combinators) and the resolved style they give an element together with its inline style.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    public class StyleSheet : ScriptableObject
    {
        internal sealed class Rule
        {
            public Selector[] Selectors;
            public Dictionary<string, string> Properties;
            public int Order;
        }

        internal sealed class Selector
        {
            /// <summary>Compound parts from the leftmost; Combinators[i] joins Parts[i] and Parts[i+1] (' ' or '>').</summary>
            public List<Compound> Parts = new List<Compound>();
            public List<char> Combinators = new List<char>();
            public int Specificity;
        }

        internal sealed class Compound
        {
            public string Type;
            public string Name;
            public List<string> Classes = new List<string>();
            public List<string> Pseudo = new List<string>();
            public bool Any;
        }

        internal readonly List<Rule> m_Rules = new List<Rule>();
        internal readonly List<StyleSheet> m_Imports = new List<StyleSheet>();

        public bool isDefaultStyleSheet { get; set; }
        /// <summary>
        /// This is the rule count here, so two sheets with the same number of rules report the same
        /// value, unlike Unity's hash of the sheet's content.
        /// </summary>
        public int contentHash => m_Rules.Count;

        /// <summary>Parses USS text (comments, @import of other sheets under Resources, rules).</summary>
        public static StyleSheet Parse(string uss, Func<string, StyleSheet> importResolver = null)
        {
            var sheet = CreateInstance<StyleSheet>();
            uss = Regex.Replace(uss ?? string.Empty, @"/\*.*?\*/", string.Empty, RegexOptions.Singleline);
            foreach (Match m in Regex.Matches(uss, @"@import\s+(?:url\()?\s*[""']?([^""'\)\s;]+)[""']?\s*\)?\s*;"))
            {
                var imported = importResolver?.Invoke(m.Groups[1].Value);
                if (imported != null) sheet.m_Imports.Add(imported);
            }
            uss = Regex.Replace(uss, @"@import[^;]*;", string.Empty);
            int order = 0;
            foreach (Match m in Regex.Matches(uss, @"([^{}]+)\{([^{}]*)\}"))
            {
                var props = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var decl in m.Groups[2].Value.Split(';'))
                {
                    int colon = decl.IndexOf(':');
                    if (colon <= 0) continue;
                    var key = decl.Substring(0, colon).Trim();
                    var value = decl.Substring(colon + 1).Trim();
                    // Values are stored as written, and a var() reference to a custom property is
                    // never resolved in this stub, unlike Unity. Such a value fails the later
                    // parse, and the property falls back to its default.
                    if (key.Length > 0) props[key] = value;
                }
                var selectors = m.Groups[1].Value.Split(',').Select(s => ParseSelector(s.Trim())).Where(s => s != null).ToArray();
                if (selectors.Length > 0) sheet.m_Rules.Add(new Rule { Selectors = selectors, Properties = props, Order = order++ });
            }
            return sheet;
        }

        private static Selector ParseSelector(string text)
        {
            if (string.IsNullOrEmpty(text) || text.StartsWith(":root", StringComparison.Ordinal) && text.Length == 5) return text == ":root" ? RootSelector() : null;
            var sel = new Selector();
            var tokens = Regex.Split(text.Replace(">", " > "), @"\s+").Where(t => t.Length > 0).ToList();
            char pending = ' ';
            foreach (var tok in tokens)
            {
                if (tok == ">") { pending = '>'; continue; }
                var c = ParseCompound(tok);
                if (c == null) return null;
                if (sel.Parts.Count > 0) sel.Combinators.Add(pending);
                sel.Parts.Add(c);
                pending = ' ';
            }
            if (sel.Parts.Count == 0) return null;
            foreach (var p in sel.Parts)
                sel.Specificity += (p.Name != null ? 10000 : 0) + (p.Classes.Count + p.Pseudo.Count) * 100 + (p.Type != null ? 1 : 0);
            return sel;
        }

        private static Selector RootSelector()
        {
            var sel = new Selector();
            sel.Parts.Add(new Compound { Pseudo = { "root" } });
            sel.Specificity = 100;
            return sel;
        }

        private static Compound ParseCompound(string tok)
        {
            var c = new Compound();
            foreach (Match m in Regex.Matches(tok, @"([#.:]?)([A-Za-z0-9_\-]+|\*)"))
            {
                string kind = m.Groups[1].Value, id = m.Groups[2].Value;
                if (id == "*") { c.Any = true; continue; }
                switch (kind)
                {
                    case "#": c.Name = id; break;
                    case ".": c.Classes.Add(id); break;
                    case ":": c.Pseudo.Add(id); break;
                    default: c.Type = id; break;
                }
            }
            return c;
        }

        internal static bool Matches(Selector sel, VisualElement e)
        {
            int i = sel.Parts.Count - 1;
            if (!MatchesCompound(sel.Parts[i], e)) return false;
            return MatchLeft(sel, i - 1, e);
        }

        private static bool MatchLeft(Selector sel, int i, VisualElement e)
        {
            if (i < 0) return true;
            char comb = sel.Combinators[i];
            if (comb == '>')
            {
                var p = e.hierarchy.parent;
                return p != null && MatchesCompound(sel.Parts[i], p) && MatchLeft(sel, i - 1, p);
            }
            for (var p = e.hierarchy.parent; p != null; p = p.hierarchy.parent)
                if (MatchesCompound(sel.Parts[i], p) && MatchLeft(sel, i - 1, p)) return true;
            return false;
        }

        private static bool MatchesCompound(Compound c, VisualElement e)
        {
            if (c.Type != null && c.Type != e.typeName && c.Type != e.GetType().Name) return false;
            if (c.Name != null && c.Name != e.name) return false;
            foreach (var cls in c.Classes)
                if (!e.ClassListContains(cls)) return false;
            foreach (var p in c.Pseudo)
            {
                switch (p)
                {
                    case "root": if (e.hierarchy.parent != null && !(e.hierarchy.parent.panel is Panel pp && pp.visualTree == e.hierarchy.parent)) return false; break;
                    case "disabled": if (e.enabledInHierarchy) return false; break;
                    case "enabled": if (!e.enabledInHierarchy) return false; break;
                    case "checked": if (!(e is Toggle t && t.value)) return false; break;
                    // Pseudo-classes other than root, disabled, enabled and checked, such as
                    // hover, focus and active, never match in this stub, unlike Unity, which
                    // tracks those states.
                    default: return false;
                }
            }
            return true;
        }
    }

    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement e;
        internal ResolvedStyle(VisualElement owner) { e = owner; }

        /// <summary>The winning style sheet value of a USS property for the element, or null.</summary>
        internal string SheetValue(string property)
        {
            string best = null;
            int bestSpec = -1, bestSheet = -1, bestOrder = -1;
            int sheetIndex = 0;
            foreach (var sheet in SheetsFor(e))
            {
                sheetIndex++;
                foreach (var rule in sheet.m_Rules)
                {
                    if (!rule.Properties.TryGetValue(property, out var v)) continue;
                    foreach (var sel in rule.Selectors)
                    {
                        if (!StyleSheet.Matches(sel, e)) continue;
                        if (sel.Specificity > bestSpec || (sel.Specificity == bestSpec && (sheetIndex > bestSheet || (sheetIndex == bestSheet && rule.Order >= bestOrder))))
                        {
                            best = v;
                            bestSpec = sel.Specificity;
                            bestSheet = sheetIndex;
                            bestOrder = rule.Order;
                        }
                    }
                }
            }
            return best;
        }

        /// <summary>Sheets that apply to an element: the panel's theme, then those on its ancestors from the root down, then its own.</summary>
        private static IEnumerable<StyleSheet> SheetsFor(VisualElement element)
        {
            var chain = new List<VisualElement>();
            for (var p = element; p != null; p = p.hierarchy.parent) chain.Add(p);
            chain.Reverse();
            var seen = new HashSet<StyleSheet>();
            var result = new List<StyleSheet>();
            void AddSheet(StyleSheet s)
            {
                if (s == null || !seen.Add(s)) return;
                foreach (var imp in s.m_Imports) AddSheet(imp);
                result.Add(s);
            }
            if (element.panel is Panel panel) foreach (var s in panel.ThemeSheets) AddSheet(s);
            foreach (var p in chain)
                foreach (var s in p.styleSheets.m_Sheets) AddSheet(s);
            return result;
        }

        private static string Kebab(string property)
        {
            if (property == "unityFontStyleAndWeight") return "-unity-font-style";
            bool unity = property.StartsWith("unity", StringComparison.Ordinal);
            var name = unity ? property.Substring(5) : property;
            var kebab = Regex.Replace(name, "([a-z0-9])([A-Z])", "$1-$2").ToLowerInvariant();
            return unity ? "-unity-" + kebab : kebab;
        }

        internal Length? LengthOf(string property)
        {
            var inline = InlineLength(property);
            if (inline.HasValue) return inline;
            var sheet = SheetValue(Kebab(property));
            return sheet == null ? (Length?)null : ParseLength(sheet);
        }

        private Length? InlineLength(string property)
        {
            StyleLength v;
            switch (property)
            {
                case "width": v = e.m_InlineStyle.width; break;
                case "height": v = e.m_InlineStyle.height; break;
                case "left": v = e.m_InlineStyle.left; break;
                case "top": v = e.m_InlineStyle.top; break;
                default: return null;
            }
            return v.IsSet() ? v.value : (Length?)null;
        }

        internal static Length? ParseLength(string v)
        {
            v = v.Trim();
            if (v == "auto") return Length.Auto();
            if (v == "none") return Length.None();
            var m = Regex.Match(v, @"^(-?[0-9]*\.?[0-9]+)\s*(px|%)?$");
            if (!m.Success) return null;
            float f = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            return m.Groups[2].Value == "%" ? Length.Percent(f) : new Length(f);
        }

        private float Px(StyleLength inline, string property, float def = 0f)
        {
            // Only pixel lengths count here: a percent or auto value gives the default, whereas
            // Unity's resolved style reports the computed pixel value.
            if (inline.IsSet()) return inline.value.unit == LengthUnit.Pixel ? inline.value.value : def;
            var sv = SheetValue(Kebab(property));
            var l = sv == null ? null : ParseLength(sv);
            return l.HasValue && l.Value.unit == LengthUnit.Pixel ? l.Value.value : def;
        }

        private float F(StyleFloat inline, string property, float def)
        {
            if (inline.IsSet()) return inline.value;
            var sv = SheetValue(Kebab(property));
            // A sheet value with a unit, such as 2px for a border width, does not parse here and
            // gives the default, unlike Unity, which reads it as 2.
            return sv != null && float.TryParse(sv.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : def;
        }

        private int I(StyleInt inline, string property, int def)
        {
            if (inline.IsSet()) return inline.value;
            var sv = SheetValue(Kebab(property));
            return sv != null && int.TryParse(sv.Replace("px", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : def;
        }

        private Color C(StyleColor inline, string property, Color def)
        {
            if (inline.IsSet()) return inline.value;
            var sv = SheetValue(Kebab(property));
            return sv != null && TryParseColor(sv, out var c) ? c : def;
        }

        private T En<T>(StyleEnum<T> inline, string property, T def) where T : struct, IConvertible
        {
            if (inline.keyword == StyleKeyword.None && typeof(T) == typeof(DisplayStyle)) return (T)(object)DisplayStyle.None;
            if (inline.IsSet()) return inline.value;
            var sv = SheetValue(Kebab(property));
            if (sv == null) return def;
            var norm = sv.Replace("-", "");
            if (typeof(T) == typeof(FontStyle))
            {
                // The USS keyword bold-and-italic normalizes to boldanditalic, which lands on
                // Normal here, unlike Unity.
                norm = norm switch { "bold" => "Bold", "italic" => "Italic", "bolditalic" => "BoldAndItalic", _ => "Normal" };
            }
            return Enum.TryParse<T>(norm, true, out var r) ? r : def;
        }

        internal static bool TryParseColor(string v, out Color c)
        {
            v = v.Trim();
            c = default;
            if (v.StartsWith("#", StringComparison.Ordinal))
            {
                var hex = v.Substring(1);
                if (hex.Length == 3) hex = string.Concat(hex.Select(ch => new string(ch, 2)));
                if (hex.Length == 6) hex += "FF";
                if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var u)) return false;
                c = new Color(((u >> 24) & 0xFF) / 255f, ((u >> 16) & 0xFF) / 255f, ((u >> 8) & 0xFF) / 255f, (u & 0xFF) / 255f);
                return true;
            }
            var m = Regex.Match(v, @"^rgba?\(([^)]*)\)$");
            if (m.Success)
            {
                var parts = m.Groups[1].Value.Split(',').Select(p => float.Parse(p.Trim(), CultureInfo.InvariantCulture)).ToArray();
                if (parts.Length < 3) return false;
                c = new Color(parts[0] / 255f, parts[1] / 255f, parts[2] / 255f, parts.Length > 3 ? parts[3] : 1f);
                return true;
            }
            // Only these names are known here. Other color keywords, which Unity accepts, return
            // false, and the property takes its default.
            switch (v)
            {
                case "transparent": c = new Color(0, 0, 0, 0); return true;
                case "white": c = Color.white; return true;
                case "black": c = Color.black; return true;
                case "red": c = Color.red; return true;
                case "green": c = Color.green; return true;
                case "blue": c = Color.blue; return true;
                case "yellow": c = Color.yellow; return true;
                case "gray": case "grey": c = Color.gray; return true;
            }
            return false;
        }

        private InlineStyle s => e.m_InlineStyle;

        public float width => e.layout.width;
        public float height => e.layout.height;
        public float left => e.layout.x;
        public float top => e.layout.y;
        public float minWidth => Px(s.minWidth, "minWidth");
        public float minHeight => Px(s.minHeight, "minHeight");
        public float maxWidth => Px(s.maxWidth, "maxWidth", float.NaN);
        public float maxHeight => Px(s.maxHeight, "maxHeight", float.NaN);
        public float right => Px(s.right, "right");
        public float bottom => Px(s.bottom, "bottom");
        public float marginLeft => Px(s.marginLeft, "marginLeft");
        public float marginTop => Px(s.marginTop, "marginTop");
        public float marginRight => Px(s.marginRight, "marginRight");
        public float marginBottom => Px(s.marginBottom, "marginBottom");
        public float paddingLeft => Px(s.paddingLeft, "paddingLeft");
        public float paddingTop => Px(s.paddingTop, "paddingTop");
        public float paddingRight => Px(s.paddingRight, "paddingRight");
        public float paddingBottom => Px(s.paddingBottom, "paddingBottom");
        public float flexBasis => Px(s.flexBasis, "flexBasis", float.NaN);
        /// <summary>
        /// Font size falls back to 12 rather than the parent's size, although font-size is
        /// inherited in Unity. Color and visibility below do inherit from the parent.
        /// </summary>
        public float fontSize => Px(s.fontSize, "fontSize", 12f);
        public float borderTopLeftRadius => Px(s.borderTopLeftRadius, "borderTopLeftRadius");
        public float borderTopRightRadius => Px(s.borderTopRightRadius, "borderTopRightRadius");
        public float borderBottomLeftRadius => Px(s.borderBottomLeftRadius, "borderBottomLeftRadius");
        public float borderBottomRightRadius => Px(s.borderBottomRightRadius, "borderBottomRightRadius");
        public float letterSpacing => Px(s.letterSpacing, "letterSpacing");
        public float wordSpacing => Px(s.wordSpacing, "wordSpacing");
        public float unityParagraphSpacing => Px(s.unityParagraphSpacing, "unityParagraphSpacing");
        public float opacity => F(s.opacity, "opacity", 1f);
        public float flexGrow => F(s.flexGrow, "flexGrow", 0f);
        public float flexShrink => F(s.flexShrink, "flexShrink", 1f);
        public float borderLeftWidth => F(s.borderLeftWidth, "borderLeftWidth", 0f);
        public float borderTopWidth => F(s.borderTopWidth, "borderTopWidth", 0f);
        public float borderRightWidth => F(s.borderRightWidth, "borderRightWidth", 0f);
        public float borderBottomWidth => F(s.borderBottomWidth, "borderBottomWidth", 0f);
        public float unityTextOutlineWidth => F(s.unityTextOutlineWidth, "unityTextOutlineWidth", 0f);
        public float unitySliceScale => F(s.unitySliceScale, "unitySliceScale", 1f);
        public int unitySliceLeft => I(s.unitySliceLeft, "unitySliceLeft", 0);
        public int unitySliceTop => I(s.unitySliceTop, "unitySliceTop", 0);
        public int unitySliceRight => I(s.unitySliceRight, "unitySliceRight", 0);
        public int unitySliceBottom => I(s.unitySliceBottom, "unitySliceBottom", 0);
        public Color color => C(s.color, "color", e.hierarchy.parent?.resolvedStyle.color ?? Color.black);
        public Color backgroundColor => C(s.backgroundColor, "backgroundColor", new Color(0, 0, 0, 0));
        public Color borderLeftColor => C(s.borderLeftColor, "borderLeftColor", Color.black);
        public Color borderTopColor => C(s.borderTopColor, "borderTopColor", Color.black);
        public Color borderRightColor => C(s.borderRightColor, "borderRightColor", Color.black);
        public Color borderBottomColor => C(s.borderBottomColor, "borderBottomColor", Color.black);
        public Color unityBackgroundImageTintColor => C(s.unityBackgroundImageTintColor, "unityBackgroundImageTintColor", Color.white);
        public Color unityTextOutlineColor => C(s.unityTextOutlineColor, "unityTextOutlineColor", Color.clear);
        public DisplayStyle display => En(s.display, "display", DisplayStyle.Flex);
        public Position position => En(s.position, "position", Position.Relative);
        public Align alignItems => En(s.alignItems, "alignItems", Align.Stretch);
        public Align alignSelf => En(s.alignSelf, "alignSelf", Align.Auto);
        public Align alignContent => En(s.alignContent, "alignContent", Align.FlexStart);
        public Justify justifyContent => En(s.justifyContent, "justifyContent", Justify.FlexStart);
        public FlexDirection flexDirection => En(s.flexDirection, "flexDirection", FlexDirection.Column);
        public Wrap flexWrap => En(s.flexWrap, "flexWrap", Wrap.NoWrap);
        public Visibility visibility => En(s.visibility, "visibility", e.hierarchy.parent?.resolvedStyle.visibility ?? Visibility.Visible);
        public Overflow overflow => En(s.overflow, "overflow", Overflow.Visible);
        public WhiteSpace whiteSpace => En(s.whiteSpace, "whiteSpace", WhiteSpace.Normal);
        public TextOverflow textOverflow => En(s.textOverflow, "textOverflow", TextOverflow.Clip);
        public FontStyle unityFontStyleAndWeight => En(s.unityFontStyleAndWeight, "unityFontStyleAndWeight", FontStyle.Normal);
        public TextAnchor unityTextAlign => En(s.unityTextAlign, "unityTextAlign", TextAnchor.UpperLeft);
        public ScaleMode unityBackgroundScaleMode => En(s.unityBackgroundScaleMode, "unityBackgroundScaleMode", ScaleMode.StretchToFill);
        public OverflowClipBox unityOverflowClipBox => En(s.unityOverflowClipBox, "unityOverflowClipBox", OverflowClipBox.PaddingBox);
        public TextOverflowPosition unityTextOverflowPosition => En(s.unityTextOverflowPosition, "unityTextOverflowPosition", TextOverflowPosition.End);
        /// <summary>
        /// Background, transform, font and transition values come only from the inline style here.
        /// Sheet rules for them are ignored, unlike Unity, which resolves them from style sheets
        /// too.
        /// </summary>
        public Background backgroundImage => s.backgroundImage.value;
        public BackgroundSize backgroundSize => s.backgroundSize.IsSet() ? s.backgroundSize.value : new BackgroundSize(BackgroundSizeType.Length);
        public BackgroundPosition backgroundPositionX => s.backgroundPositionX.value;
        public BackgroundPosition backgroundPositionY => s.backgroundPositionY.value;
        public BackgroundRepeat backgroundRepeat => s.backgroundRepeat.value;
        public Translate translate => s.translate.IsSet() ? s.translate.value : Translate.None();
        public Scale scale => s.scale.IsSet() ? s.scale.value : Scale.None();
        public Rotate rotate => s.rotate.IsSet() ? s.rotate.value : Rotate.None();
        public TransformOrigin transformOrigin => s.transformOrigin.IsSet() ? s.transformOrigin.value : TransformOrigin.Initial();
        public Font unityFont => s.unityFont.value;
        public IEnumerable<StylePropertyName> transitionProperty => s.transitionProperty.value ?? new List<StylePropertyName>();
        public IEnumerable<TimeValue> transitionDuration => s.transitionDuration.value ?? new List<TimeValue>();
    }
}

namespace UnityEngine.UIElements
{
    /// <summary>
    /// IsSet treats an inline Initial keyword like Null, so the sheet value wins here. In Unity, an
    /// inline initial resets the property and overrides sheet rules.
    /// </summary>
    internal static class StyleValueExtensions
    {
        /// <summary>True when the inline style sets the property (not Null or Initial).</summary>
        internal static bool IsSet<T>(this IStyleValue<T> v) => v.keyword != StyleKeyword.Null && v.keyword != StyleKeyword.Initial;
    }
}
