// Stand-in for UnityEngine.ScriptableObject: data assets created in code or loaded from Resources JSON.
using System;

namespace UnityEngine
{
    /// <summary>
    /// CreateInstance builds the object with its constructor, even a non-public one, then sends
    /// Awake and OnEnable; DestroyNow sends OnDisable and OnDestroy once.
    /// </summary>
    public class ScriptableObject : Object
    {
        public ScriptableObject() { }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(string className)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t;
                try { t = asm.GetType(className) ?? Array.Find(asm.GetTypes(), x => x.Name == className); }
                catch (System.Reflection.ReflectionTypeLoadException) { continue; }
                if (t != null) return CreateInstance(t);
            }
            return null;
        }
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = CreateUninitialized(type);
            if (so == null) return null;
            Awaken(so);
            return so;
        }

        internal static ScriptableObject CreateUninitialized(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract) return null;
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            return so;
        }

        internal static void Awaken(ScriptableObject so)
        {
            Lifecycle.Call(so, "Awake");
            Lifecycle.Call(so, "OnEnable");
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            Lifecycle.Call(this, "OnDisable");
            Lifecycle.Call(this, "OnDestroy");
            m_Destroyed = true;
        }

        public void SetDirty() { }
    }
}
