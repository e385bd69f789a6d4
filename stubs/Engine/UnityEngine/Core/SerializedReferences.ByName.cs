// Stand-in for scene/prefab references: a serialized GameObject or component field is filled with the child object whose
// name matches the field's (a scene links them by hand; "m_"/"_" prefixes and case are ignored).
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class SerializedReferencesByName
    {
#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Install() => SerializedReferences.Fillers.Insert(0, FromChildName);

        internal static string Normalize(string name)
        {
            if (name == null) return string.Empty;
            if (name.StartsWith("m_", StringComparison.Ordinal)) name = name.Substring(2);
            return new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        }

        private static object FromChildName(Component c, FieldInfo f)
        {
            var t = f.FieldType;
            bool wantsObject = t == typeof(GameObject);
            if (!wantsObject && !typeof(Component).IsAssignableFrom(t)) return null;
            var wanted = Normalize(f.Name);
            if (wanted.Length == 0) return null;
            foreach (var tr in c.GetComponentsInChildren<Transform>(true))
            {
                if (tr == c.transform || Normalize(tr.name) != wanted) continue;
                if (wantsObject) return tr.gameObject;
                var comp = tr.GetComponent(t);
                if (comp != null && comp != c) return comp;
            }
            return null;
        }
    }
}
