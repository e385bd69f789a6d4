// Stand-in for UnityEngine.Object: identity, names, null semantics of destroyed objects, Instantiate/Destroy/Find.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        private static int s_NextId;
        private static readonly List<WeakReference<Object>> s_Loose = new List<WeakReference<Object>>();
        private readonly int m_InstanceID;
        private string m_Name = "";
        internal bool m_Destroyed;
        internal bool m_DestroyPending;

        public Object()
        {
            m_InstanceID = -System.Threading.Interlocked.Increment(ref s_NextId);
            if (!(this is GameObject) && !(this is Component))
                lock (s_Loose) { if (s_Loose.Count > 4096) s_Loose.RemoveAll(w => !w.TryGetTarget(out var o) || o.m_Destroyed); s_Loose.Add(new WeakReference<Object>(this)); }
        }

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && m_Destroyed;
        }
        public override string ToString() => $"{name} ({GetType().FullName})";

        private static bool IsNull(Object o) => (object)o == null || o.m_Destroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !IsNull(exists);

        internal virtual void DestroyNow() { m_Destroyed = true; }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            PlayerLoopRunner.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            obj.DestroyNow();
        }
        public static void DestroyObject(Object obj) => Destroy(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.MoveToScene(SceneManagement.SceneManager.DontDestroyOnLoadScene);
        }

        // ---- Instantiate ----
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Clone(original, parent, instantiateInWorldSpace, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, true, (position, rotation));
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Clone(original, parent, true, (position, rotation));
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, true, (position, rotation));

        // ---- Find ----
        internal static IEnumerable<Object> AllLive(Type type, bool includeInactive, bool includeAssets = false)
        {
            foreach (var go in GameObject.AllSceneObjects(includeAssets))
            {
                bool active = go.activeInHierarchy;
                if (!includeInactive && !active) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go.ComponentsSnapshot())
                {
                    if (c.m_Destroyed || !type.IsInstanceOfType(c)) continue;
                    yield return c;
                }
            }
            if (typeof(GameObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type)) yield break;
            List<Object> loose = new List<Object>();
            lock (s_Loose) foreach (var w in s_Loose) if (w.TryGetTarget(out var o) && !o.m_Destroyed && type.IsInstanceOfType(o)) loose.Add(o);
            foreach (var o in loose) yield return o;
        }

        public static Object FindObjectOfType(Type type) => AllLive(type, false).FirstOrDefault();
        public static Object FindObjectOfType(Type type, bool includeInactive) => AllLive(type, includeInactive).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => (T)AllLive(typeof(T), false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)AllLive(typeof(T), includeInactive).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type type) => AllLive(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => AllLive(type, includeInactive).ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => AllLive(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => AllLive(typeof(T), includeInactive).Cast<T>().ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static Object FindFirstObjectByType(Type type) => FindObjectOfType(type, false);
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static Object FindAnyObjectByType(Type type) => FindObjectOfType(type, false);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Sort(FindObjectsOfType<T>(false), sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Sort(FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include), sortMode);
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => Sort(FindObjectsOfType(type, false), sortMode);
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) =>
            Sort(FindObjectsOfType(type, findObjectsInactive == FindObjectsInactive.Include), sortMode);
        private static T[] Sort<T>(T[] items, FindObjectsSortMode mode) where T : Object =>
            mode == FindObjectsSortMode.InstanceID ? items.OrderBy(o => o.GetInstanceID()).ToArray() : items;
    }
}
