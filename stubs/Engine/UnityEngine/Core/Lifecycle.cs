// Stand-in for the engine's script messaging: Awake/OnEnable/OnDisable/OnDestroy and named messages found by reflection.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        private static readonly ConcurrentDictionary<(Type, string), MethodInfo> s_Methods = new ConcurrentDictionary<(Type, string), MethodInfo>();
        internal static int s_SceneLoading;

        internal static MethodInfo Find(Type type, string name)
        {
            return s_Methods.GetOrAdd((type, name), key =>
            {
                MethodInfo withArg = null;
                for (var t = key.Item1; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                    foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name != key.Item2 || m.IsAbstract || m.ContainsGenericParameters) continue;
                        int n = m.GetParameters().Length;
                        if (n == 0) return m;
                        if (n == 1 && withArg == null) withArg = m;
                    }
                return withArg;
            });
        }

        internal static bool Has(Object b, string name) => Find(b.GetType(), name) != null;

        internal static object Call(Object b, string name, object arg = null)
        {
            var m = Find(b.GetType(), name);
            if (m == null) return null;
            try
            {
                var ps = m.GetParameters();
                return m.Invoke(b, ps.Length == 0 ? null : new[] { arg ?? (ps[0].ParameterType.IsValueType ? Activator.CreateInstance(ps[0].ParameterType) : null) });
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, b); }
            catch (Exception e) { Debug.LogException(e, b); }
            return null;
        }

        internal static void ComponentAdded(Component c)
        {
            if (s_SceneLoading > 0) return;
            if (c is Behaviour b) AwakeAndEnable(b);
        }

        internal static void AwakeAndEnable(Behaviour b)
        {
            if (b.m_Destroyed || !b.gameObject.LifecycleActive) return;
            if (!b.m_Awoken)
            {
                b.m_Awoken = true;
                PlayerLoopRunner.Register(b);
                Call(b, "Awake");
                if (b.m_Destroyed || !b.gameObject.LifecycleActive) return;
            }
            if (b.enabled && !b.m_EnableCalled)
            {
                b.m_EnableCalled = true;
                Call(b, "OnEnable");
            }
        }

        internal static List<Behaviour> Collect(GameObject go, bool onlyActiveSelf)
        {
            var list = new List<Behaviour>();
            void Walk(GameObject g)
            {
                foreach (var c in g.m_Components) if (c is Behaviour b) list.Add(b);
                foreach (Transform child in g.transform.ChildrenSnapshot())
                    if (!onlyActiveSelf || child.gameObject.activeSelf) Walk(child.gameObject);
            }
            Walk(go);
            return list;
        }

        internal static void Activate(GameObject go)
        {
            if (s_SceneLoading > 0) return;
            foreach (var b in Collect(go, true)) AwakeAndEnable(b);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var b in Collect(go, true))
            {
                if (b is MonoBehaviour mb) PlayerLoopRunner.StopCoroutines(mb, c => true);
                if (b.m_EnableCalled)
                {
                    b.m_EnableCalled = false;
                    Call(b, "OnDisable");
                }
            }
        }

        internal static void Enable(Behaviour b)
        {
            if (!b.m_Awoken) AwakeAndEnable(b);
            else if (!b.m_EnableCalled)
            {
                b.m_EnableCalled = true;
                Call(b, "OnEnable");
            }
        }

        internal static void Disable(Behaviour b)
        {
            if (!b.m_EnableCalled) return;
            b.m_EnableCalled = false;
            Call(b, "OnDisable");
        }

        internal static void BehaviourDestroyed(Behaviour b)
        {
            if (b.m_EnableCalled)
            {
                b.m_EnableCalled = false;
                Call(b, "OnDisable");
            }
            if (b is MonoBehaviour mb)
            {
                PlayerLoopRunner.StopCoroutines(mb, c => true);
                PlayerLoopRunner.CancelInvokes(mb, null);
                mb.CancelDestroyToken();
            }
            if (b.m_Awoken) Call(b, "OnDestroy");
        }

        internal static int ExecutionOrder(Type t)
        {
            var a = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
            return a?.order ?? 0;
        }
    }
}
