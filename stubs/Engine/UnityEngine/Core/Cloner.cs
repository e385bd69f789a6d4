// Stand-in for the engine's object copying: Instantiate clones and JSON prefabs from Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldSpace, (Vector3 pos, Quaternion rot)? placement)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                var copy = ScriptableObject.CreateUninitialized(so.GetType());
                CopyFields(so, copy, new Dictionary<Object, Object>());
                copy.name = so.name + "(Clone)";
                ScriptableObject.Awaken(copy);
                return copy;
            }
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // Unity duplicates an asset such as a material with all its engine data; here the
                // new instance gets only the fields CopyFields accepts, and a type with no
                // parameterless constructor makes Activator throw.
                var shallow = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, shallow, new Dictionary<Object, Object>());
                shallow.name = original.name + "(Clone)";
                return shallow;
            }

            var map = new Dictionary<Object, Object>();
            var made = new List<GameObject>();
            Lifecycle.s_SceneLoading++;
            GameObject cloneGo;
            try
            {
                cloneGo = CloneHierarchy(srcGo, map, made);
                cloneGo.name = srcGo.name + "(Clone)";
                foreach (var kv in map.ToList())
                    if (kv.Key is Component sc && !(sc is Transform)) CopyFields(sc, (Component)kv.Value, map);
                var t = cloneGo.transform;
                if (placement.HasValue)
                {
                    if (parent != null) t.SetParent(parent, false);
                    t.SetPositionAndRotation(placement.Value.pos, placement.Value.rot);
                }
                else if (parent != null) t.SetParent(parent, worldSpace);
            }
            finally { Lifecycle.s_SceneLoading--; }

            var behaviours = made.Where(g => g.LifecycleActive).SelectMany(g => g.m_Components.OfType<Behaviour>().ToList()).ToList();
            foreach (var b in behaviours) Lifecycle.AwakeAndEnable(b);
            return original is Component c ? (Object)map[c] : cloneGo;
        }

        private static GameObject CloneHierarchy(GameObject src, Dictionary<Object, Object> map, List<GameObject> made)
        {
            bool rect = src.transform is RectTransform;
            var go = new GameObject(src.name, false, rect ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            made.Add(go);
            go.layer = src.layer;
            go.tag = src.tag;
            if (!src.activeSelf) go.SetActive(false);
            map[src] = go;
            map[src.transform] = go.transform;
            var st = src.transform;
            go.transform.localPosition = st.localPosition;
            go.transform.localRotation = st.localRotation;
            go.transform.localScale = st.localScale;
            if (st is RectTransform srt && go.transform is RectTransform drt)
            {
                drt.anchorMin = srt.anchorMin; drt.anchorMax = srt.anchorMax; drt.pivot = srt.pivot; drt.sizeDelta = srt.sizeDelta;
            }
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.m_GameObject = go;
                go.m_Components.Add(nc);
                if (c is Behaviour sb && !sb.enabled) ((Behaviour)nc).enabled = false;
                map[c] = nc;
            }
            foreach (Transform child in st.ChildrenSnapshot())
            {
                var cc = CloneHierarchy(child.gameObject, map, made);
                cc.transform.SetParent(go.transform, false);
            }
            return go;
        }

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (var t = src.GetType(); t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null && f.GetCustomAttribute<SerializeReference>() == null) continue;
                    if (!Serializable(f.FieldType) && f.GetCustomAttribute<SerializeReference>() == null) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map));
                }
        }

        private static bool Serializable(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            // Unity serializes fields of closed generic types such as a Serializable Wrapper<int>;
            // here every generic type other than List<T> is left out, so such fields keep their
            // default value in the clone.
            if (t.IsGenericType || t.IsInterface || t.IsAbstract || typeof(Delegate).IsAssignableFrom(t)) return false;
            return t.IsSerializable || (t.IsValueType && t.Namespace == "UnityEngine");
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                    return arr;
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var item in list) nl.Add(CopyValue(item, map));
                    return nl;
            }
            var type = v.GetType();
            if (type.IsValueType && !type.IsPrimitive && !type.IsEnum && type.IsSerializable)
            {
                var boxed = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
                CopyFields(v, boxed, map);
                return boxed;
            }
            if (type.IsPrimitive || type.IsEnum || type.IsValueType || typeof(Delegate).IsAssignableFrom(type)) return v;
            if (type.IsSerializable && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                var copy = Activator.CreateInstance(type, true);
                CopyFields(v, copy, map);
                return copy;
            }
            return v;
        }
    }

    /// <summary>Prefabs as JSON: {"name", "active", "components":[{"type","enabled","fields":{…}}], "children":[…]}.</summary>
    public static class Prefabs
    {
        public static GameObject FromJson(string json, string defaultName)
        {
            var root = JObject.Parse(json);
            var go = Build(root, defaultName, null);
            foreach (var c in go.GetComponentsInChildren<Component>(true)) SerializedReferences.Fill(c);
            return go;
        }

        private static GameObject Build(JObject o, string defaultName, Transform parent)
        {
            var go = new GameObject((string)o["name"] ?? defaultName, true, o["rect"]?.Value<bool>() == true ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            if (parent != null) go.transform.SetParent(parent, false);
            if (o["active"] != null && !o["active"].Value<bool>()) go.SetActive(false);
            foreach (var c in (o["components"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var type = FindType((string)c["type"]);
                if (type == null) { Debug.LogWarning($"Prefab '{go.name}': unknown component type '{c["type"]}'"); continue; }
                var comp = go.AddComponent(type);
                if (comp == null) continue;
                if (c["fields"] is JObject fields) JsonConvert.PopulateObject(fields.ToString(), comp, JsonUtility.Settings);
                if (c["enabled"] != null && comp is Behaviour b) b.enabled = c["enabled"].Value<bool>();
            }
            foreach (var child in (o["children"] as JArray ?? new JArray()).OfType<JObject>()) Build(child, "GameObject", go.transform);
            return go;
        }

        public static Type FindType(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = asm.GetType(name, false);
                if (t != null) return t;
            }
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
                var t = types.FirstOrDefault(x => x.Name == name);
                if (t != null) return t;
            }
            return null;
        }
    }
}
