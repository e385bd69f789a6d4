// Stand-in for the serializer's defaults: a serialized array, list or plain class field that a scene or prefab holds is never
// null when the object wakes (empty array/list, a new instance of the class).
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class SerializedReferencesDefaults
    {
#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Install() => SerializedReferences.Fillers.Add(Empty);

        private static object Empty(Component c, FieldInfo f)
        {
            var t = f.FieldType;
            if (t.IsArray) return t.GetArrayRank() == 1 ? Array.CreateInstance(t.GetElementType(), 0) : null;
            if (!t.IsClass || t.IsAbstract || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t)) return null;
            if (t.IsGenericType && !typeof(IList).IsAssignableFrom(t) && t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal)) return null;
            var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            return ctor?.Invoke(null);
        }
    }
}
