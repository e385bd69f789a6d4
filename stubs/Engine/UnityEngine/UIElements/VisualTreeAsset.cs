// Stand-in for UI Toolkit (UnityEngine.UIElements): UXML views (VisualTreeAsset read from Resources/*.uxml, cloned into
// elements; <Style src> sheets and <Template>/<Instance> supported) and the Resources loaders for .uxml and .uss.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public class TemplateContainer : VisualElement
    {
        public TemplateContainer() : this(null) { }
        public TemplateContainer(string templateId) { this.templateId = templateId; }
        public string templateId { get; }
        public VisualTreeAsset templateSource { get; set; }
    }

    public class VisualTreeAsset : ScriptableObject
    {
        private XElement m_Root;
        private string m_Path;
        private readonly Dictionary<string, VisualTreeAsset> m_Templates = new Dictionary<string, VisualTreeAsset>();
        private readonly List<StyleSheet> m_Sheets = new List<StyleSheet>();

        public IEnumerable<StyleSheet> stylesheets => m_Sheets;

        /// <summary>Reads UXML text; <paramref name="path"/> (the file) resolves relative Style and Template paths.</summary>
        public static VisualTreeAsset FromUxml(string uxml, string path = null)
        {
            var asset = CreateInstance<VisualTreeAsset>();
            asset.m_Root = XElement.Parse(uxml);
            asset.m_Path = path;
            if (path != null) asset.name = Path.GetFileNameWithoutExtension(path);
            foreach (var el in asset.m_Root.Elements())
            {
                switch (el.Name.LocalName)
                {
                    case "Style":
                        var sheet = UssLoader.Resolve((string)el.Attribute("src") ?? (string)el.Attribute("path"), path);
                        if (sheet != null) asset.m_Sheets.Add(sheet);
                        break;
                    case "Template":
                        var name = (string)el.Attribute("name");
                        var template = UxmlLoader.Resolve((string)el.Attribute("src") ?? (string)el.Attribute("path"), path);
                        if (name != null && template != null) asset.m_Templates[name] = template;
                        break;
                }
            }
            return asset;
        }

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer(name) { templateSource = this };
            CloneTree(container);
            return container;
        }

        /// <summary>
        /// The bindingPath argument is ignored here and in the CloneTree(string) overload below,
        /// while Unity sets it as the binding path of the returned TemplateContainer.
        /// </summary>
        public TemplateContainer Instantiate(string bindingPath) => Instantiate();
        public TemplateContainer CloneTree() => Instantiate();
        public TemplateContainer CloneTree(string bindingPath) => Instantiate();

        /// <summary>Adds the view's elements (and its style sheets) to <paramref name="target"/>.</summary>
        public void CloneTree(VisualElement target)
        {
            CloneTree(target, out _, out _);
        }

        public void CloneTree(VisualElement target, out int firstElementIndex, out int elementAddedCount)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            foreach (var sheet in m_Sheets) target.styleSheets.Add(sheet);
            firstElementIndex = target.childCount;
            elementAddedCount = 0;
            if (m_Root == null) return;
            foreach (var el in m_Root.Elements())
            {
                var ve = Build(el);
                if (ve == null) continue;
                target.Add(ve);
                elementAddedCount++;
            }
        }

        private VisualElement Build(XElement el)
        {
            string tag = el.Name.LocalName;
            if (tag == "Style" || tag == "Template") return null;
            VisualElement ve;
            if (tag == "Instance" || tag == "TemplateContainer")
            {
                var templateName = (string)el.Attribute("template");
                m_Templates.TryGetValue(templateName ?? string.Empty, out var template);
                ve = template != null ? template.Instantiate() : new TemplateContainer(templateName);
            }
            else
            {
                ve = UxmlFactories.Create(tag);
                if (ve == null)
                {
                    Debug.LogWarning($"[UXML] Unknown element <{tag}> in {name}; using VisualElement.");
                    ve = new VisualElement();
                }
            }

            foreach (var attr in el.Attributes())
                ApplyAttribute(ve, attr.Name.LocalName, attr.Value);

            foreach (var child in el.Elements())
            {
                if (child.Name.LocalName == "Style")
                {
                    var sheet = UssLoader.Resolve((string)child.Attribute("src") ?? (string)child.Attribute("path"), m_Path);
                    if (sheet != null) ve.styleSheets.Add(sheet);
                    continue;
                }
                var c = Build(child);
                if (c != null) ve.Add(c);
            }
            return ve;
        }

        private static void ApplyAttribute(VisualElement ve, string attr, string value)
        {
            switch (attr)
            {
                case "name": ve.name = value; return;
                case "class":
                    foreach (var cls in value.Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries)) ve.AddToClassList(cls);
                    return;
                case "style": ApplyInlineStyle(ve, value); return;
                case "picking-mode": ve.pickingMode = value == "Ignore" ? PickingMode.Ignore : PickingMode.Position; return;
                case "tooltip": ve.tooltip = value; return;
                case "focusable": ve.focusable = value == "true"; return;
                case "enabled": ve.SetEnabled(value != "false"); return;
                case "view-data-key": ve.viewDataKey = value; return;
                case "template": case "src": case "path": return;
            }
            // Other attributes set the control property of the same name (text, label, value, …).
            var propName = ToCamel(attr);
            // Any attribute not handled above is copied onto a public writable property found by
            // reflection, and a value that fails to convert is dropped without a warning; Unity
            // instead reads only the attributes an element type declares for UXML.
            var prop = ve.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.Instance);
            if (prop == null || !prop.CanWrite) return;
            try
            {
                object v = prop.PropertyType == typeof(string) ? value
                    : prop.PropertyType.IsEnum ? Enum.Parse(prop.PropertyType, value.Replace("-", ""), true)
                    : prop.PropertyType == typeof(bool) ? value == "true"
                    : Convert.ChangeType(value, prop.PropertyType, CultureInfo.InvariantCulture);
                prop.SetValue(ve, v);
            }
            catch (Exception) { }
        }

        private static string ToCamel(string kebab)
        {
            var parts = kebab.Split('-');
            return parts[0] + string.Concat(parts.Skip(1).Select(p => p.Length == 0 ? p : char.ToUpperInvariant(p[0]) + p.Substring(1)));
        }

        /// <summary>Inline style attribute: only the properties that decide what is shown (display, visibility, size, position).</summary>
        private static void ApplyInlineStyle(VisualElement ve, string css)
        {
            // Unity parses the whole inline style as USS, while here any key outside this switch,
            // and any length that fails to parse, is skipped silently.
            foreach (var decl in css.Split(';'))
            {
                int colon = decl.IndexOf(':');
                if (colon <= 0) continue;
                var key = decl.Substring(0, colon).Trim();
                var value = decl.Substring(colon + 1).Trim();
                Length? len = ResolvedStyle.ParseLength(value);
                switch (key)
                {
                    case "display": ve.style.display = value == "none" ? DisplayStyle.None : DisplayStyle.Flex; break;
                    case "visibility": ve.style.visibility = value == "hidden" ? Visibility.Hidden : Visibility.Visible; break;
                    case "position": ve.style.position = value == "absolute" ? Position.Absolute : Position.Relative; break;
                    case "width": if (len.HasValue) ve.style.width = len.Value; break;
                    case "height": if (len.HasValue) ve.style.height = len.Value; break;
                    case "left": if (len.HasValue) ve.style.left = len.Value; break;
                    case "top": if (len.HasValue) ve.style.top = len.Value; break;
                    case "opacity":
                        if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var o)) ve.style.opacity = o;
                        break;
                    case "flex-grow":
                        if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var g)) ve.style.flexGrow = g;
                        break;
                }
            }
        }
    }

    /// <summary>Maps UXML tags (with or without the ui: / engine: prefix) to element types.</summary>
    internal static class UxmlFactories
    {
        private static Dictionary<string, Type> s_Types;

        public static VisualElement Create(string tag)
        {
            if (s_Types == null)
            {
                var types = new Dictionary<string, Type>(StringComparer.Ordinal);
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] all;
                    try { all = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { all = e.Types.Where(t => t != null).ToArray(); }
                    foreach (var t in all)
                    {
                        if (!typeof(VisualElement).IsAssignableFrom(t) || t.IsAbstract || t.ContainsGenericParameters) continue;
                        if (t.GetConstructor(Type.EmptyTypes) == null) continue;
                        if (!types.ContainsKey(t.Name) || t.Namespace == "UnityEngine.UIElements") types[t.Name] = t;
                        if (t.FullName != null) types[t.FullName] = t;
                    }
                }
                s_Types = types;
            }
            // The prefix is cut off instead of being matched to its xmlns namespace, so a tag
            // resolves by bare type name or full name, with a UnityEngine.UIElements type winning
            // a name clash; Unity resolves the element through its namespace.
            var local = tag.Contains(':') ? tag.Substring(tag.LastIndexOf(':') + 1) : tag;
            return s_Types.TryGetValue(local, out var type) ? (VisualElement)Activator.CreateInstance(type) : null;
        }
    }

    /// <summary>Resources loader for .uxml files (VisualTreeAsset).</summary>
    internal sealed class UxmlLoader : IResourceLoader
    {
        public bool CanLoad(string extension, Type requested) => extension == ".uxml" && requested.IsAssignableFrom(typeof(VisualTreeAsset));
        public Object Load(string file, Type requested) => VisualTreeAsset.FromUxml(File.ReadAllText(file), file);

        /// <summary>A Template/Style src: relative to the referring file, "/Assets/…/Resources/x" or a Resources path.</summary>
        internal static VisualTreeAsset Resolve(string src, string fromFile) => ResolveFile(src, fromFile, ".uxml") is string f
            ? (VisualTreeAsset)Resources.Load(ResourcesPath(f), typeof(VisualTreeAsset)) ?? VisualTreeAsset.FromUxml(File.ReadAllText(f), f)
            : null;

        internal static string ResolveFile(string src, string fromFile, string ext)
        {
            if (string.IsNullOrEmpty(src)) return null;
            src = src.Split('?')[0].Replace("project://database/", "");
            var candidates = new List<string>();
            if (fromFile != null) candidates.Add(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(fromFile), src.TrimStart('/'))));
            int res = src.IndexOf("Resources/", StringComparison.Ordinal);
            var tail = res >= 0 ? src.Substring(res + "Resources/".Length) : src.TrimStart('/');
            candidates.Add(Path.Combine(Resources.RootPath, tail));
            foreach (var c in candidates)
            {
                if (File.Exists(c)) return c;
                if (!Path.HasExtension(c) && File.Exists(c + ext)) return c + ext;
            }
            return null;
        }

        internal static string ResourcesPath(string file)
        {
            var root = Path.GetFullPath(Resources.RootPath);
            var full = Path.GetFullPath(file);
            if (!full.StartsWith(root, StringComparison.Ordinal)) return null;
            var rel = full.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, '/').Replace('\\', '/');
            return Path.ChangeExtension(rel, null);
        }
    }

    /// <summary>Resources loader for .uss/.tss files (StyleSheet, ThemeStyleSheet).</summary>
    internal sealed class UssLoader : IResourceLoader
    {
        public bool CanLoad(string extension, Type requested) =>
            (extension == ".uss" || extension == ".tss") && (requested.IsAssignableFrom(typeof(StyleSheet)) || requested == typeof(ThemeStyleSheet));

        public Object Load(string file, Type requested)
        {
            var text = File.ReadAllText(file);
            var sheet = StyleSheet.Parse(text, src => Resolve(src, file));
            if (requested == typeof(ThemeStyleSheet))
            {
                var theme = ScriptableObject.CreateInstance<ThemeStyleSheet>();
                theme.m_Rules.AddRange(sheet.m_Rules);
                theme.m_Imports.AddRange(sheet.m_Imports);
                return theme;
            }
            return sheet;
        }

        internal static StyleSheet Resolve(string src, string fromFile)
        {
            var f = UxmlLoader.ResolveFile(src, fromFile, ".uss");
            if (f == null) return null;
            var rel = UxmlLoader.ResourcesPath(f);
            return (rel != null ? (StyleSheet)Resources.Load(rel, typeof(StyleSheet)) : null)
                   ?? StyleSheet.Parse(File.ReadAllText(f), s => Resolve(s, f));
        }
    }
}
