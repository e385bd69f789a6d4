// Stand-in for prefab references a scene sets by hand: an empty GameObject field loads the JSON prefab
// Resources/Prefabs/<field name>.json, an empty component field the prefab named after the component's type.
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class SerializedReferencesPrefabs
    {
        public const string PrefabsPath = "Prefabs/";

#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Install() => SerializedReferences.Fillers.Add(FromPrefabs);

        private static object FromPrefabs(Component c, FieldInfo f)
        {
            var t = f.FieldType;
            if (t == typeof(GameObject)) return Resources.Load<GameObject>(PrefabsPath + (f.Name.StartsWith("m_") ? f.Name.Substring(2) : f.Name.TrimStart('_')));
            if (typeof(Component).IsAssignableFrom(t) && !typeof(Transform).IsAssignableFrom(t))
                return Resources.Load<GameObject>(PrefabsPath + t.Name)?.GetComponent(t);
            return null;
        }
    }
}
