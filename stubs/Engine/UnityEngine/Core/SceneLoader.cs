// Stand-in for scene loading: creates a scene's root objects in code, fills their serialized references, then wakes them like a loaded scene.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>One root object of a scene: a GameObject named <see cref="Name"/> holding <see cref="Components"/>.</summary>
    public sealed class SceneRoot
    {
        public string Name;
        public Type[] Components;
        public Action<GameObject> Setup;
        /// <summary>Extra set-up on the created object before its scripts wake (children, field values).</summary>
        public SceneRoot With(Action<GameObject> setup) { Setup += setup; return this; }
    }

    public static class SceneLoader
    {
        private static List<GameObject> s_Created;

        public static SceneRoot Root(params Type[] components) => Root(components[0].Name, components);
        public static SceneRoot Root(string name, params Type[] components) => new SceneRoot { Name = name, Components = components };

        /// <summary>Creates the roots in the active scene as a scene load does: all objects first, then Awake/OnEnable (by execution order).</summary>
        public static List<GameObject> CreateRoots(IEnumerable<SceneRoot> roots)
        {
            var made = new List<GameObject>();
            Build(SceneManager.GetActiveScene(), () =>
            {
                foreach (var r in roots)
                {
                    var go = new GameObject(r.Name, r.Components);
                    r.Setup?.Invoke(go);
                    made.Add(go);
                }
            });
            return made;
        }

        internal static void Build(Scene scene, Action build)
        {
            var outer = s_Created;
            s_Created = new List<GameObject>();
            Lifecycle.s_SceneLoading++;
            List<GameObject> created;
            try { build(); }
            catch (Exception e) { Debug.LogException(e); }
            finally
            {
                Lifecycle.s_SceneLoading--;
                created = s_Created;
                s_Created = outer;
            }
            foreach (var go in created.Where(g => !g.m_Destroyed))
                foreach (var c in go.ComponentsSnapshot()) SerializedReferences.Fill(c);
            var behaviours = created.Where(g => !g.m_Destroyed && g.LifecycleActive)
                .SelectMany(g => g.m_Components.OfType<Behaviour>().ToList())
                .Select((b, i) => (b, i)).OrderBy(x => Lifecycle.ExecutionOrder(x.b.GetType())).ThenBy(x => x.i).Select(x => x.b).ToList();
            foreach (var b in behaviours) Lifecycle.AwakeAndEnable(b);
        }

        internal static void Created(GameObject go) => s_Created?.Add(go);
    }

    /// <summary>Fills serialized fields that a scene or prefab would have set, when the start creates scene objects.</summary>
    public static class SerializedReferences
    {
        /// <summary>Fillers tried in order for each empty serialized field; the first non-null answer is assigned.
        /// Other stand-ins add theirs (e.g. views from Resources).</summary>
        public static readonly List<Func<Component, FieldInfo, object>> Fillers = new List<Func<Component, FieldInfo, object>>
        {
            FromHierarchy,
            FromResources,
        };

        public static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null))
                        yield return f;
        }

        public static void Fill(Component c)
        {
            foreach (var f in SerializedFields(c.GetType()))
            {
                var current = f.GetValue(c);
                if (current is Object uo ? uo != null : current != null) continue;
                foreach (var filler in Fillers)
                {
                    object v;
                    try { v = filler(c, f); }
                    catch (Exception e) { Debug.LogException(e); continue; }
                    if (v != null && f.FieldType.IsInstanceOfType(v)) { f.SetValue(c, v); break; }
                }
            }
        }

        private static object FromHierarchy(Component c, FieldInfo f)
        {
            var t = f.FieldType;
            if (!typeof(Component).IsAssignableFrom(t) || typeof(Transform).IsAssignableFrom(t) || t.IsAssignableFrom(c.GetType())) return null;
            return c.GetComponentInChildren(t, true) ?? c.GetComponentInParent(t, true);
        }

        private static object FromResources(Component c, FieldInfo f) =>
            typeof(ScriptableObject).IsAssignableFrom(f.FieldType) ? Resources.FindByName(f.FieldType.Name, f.FieldType) : null;
    }
}
