// Stand-in for the views a scene links to UI Toolkit components: a UIDocument shows Resources/UI/Documents/<object name>.uxml,
// and a component's VisualTreeAsset/StyleSheet field loads Resources/UI/Templates/<component>/<field>(.uxml/.uss).
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine.UIElements
{
    internal static class ViewReferences
    {
        public const string DocumentsPath = "UI/Documents/";
        public const string TemplatesPath = "UI/Templates/";

#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Install() => SerializedReferences.Fillers.Insert(0, FromViews);

        private static object FromViews(Component c, FieldInfo f)
        {
            var t = f.FieldType;
            // Unity fills these from saved scene data. Here they load from Resources by name, null
            // when none matches.
            if (c is UIDocument && t == typeof(VisualTreeAsset))
                return Resources.Load<VisualTreeAsset>(DocumentsPath + c.gameObject.name);
            if (t == typeof(VisualTreeAsset) || t == typeof(StyleSheet))
            {
                var field = f.Name.StartsWith("m_") ? f.Name.Substring(2) : f.Name.TrimStart('_');
                return Resources.Load(TemplatesPath + c.GetType().Name + "/" + field, t) ?? Resources.Load(TemplatesPath + field, t);
            }
            return null;
        }
    }
}
