// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent listener lists (runtime listeners only).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    public enum PersistentListenerMode { EventDefined = 0, Void = 1, Object = 2, Int = 3, Float = 4, String = 5, Bool = 6 }
    public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }

    [Serializable]
    public abstract class UnityEventBase
    {
        /// <summary>
        /// There are no persistent listeners here: the count is always 0, the name is empty, the
        /// target is null and state changes are ignored, whereas Unity reports the listeners set up
        /// in the Inspector.
        /// </summary>
        public int GetPersistentEventCount() => 0;
        public string GetPersistentMethodName(int index) => "";
        public Object GetPersistentTarget(int index) => null;
        public void SetPersistentListenerState(int index, UnityEventCallState state) { }
        public abstract void RemoveAllListeners();
    }

    [Serializable]
    public abstract class UnityEventBase<TDelegate> : UnityEventBase where TDelegate : Delegate
    {
        private readonly List<TDelegate> m_Calls = new List<TDelegate>();
        public void AddListener(TDelegate call) { if (call != null) m_Calls.Add(call); }
        public void RemoveListener(TDelegate call) { int i = m_Calls.LastIndexOf(call); if (i >= 0) m_Calls.RemoveAt(i); }
        public override void RemoveAllListeners() => m_Calls.Clear();
        public int ListenerCount => m_Calls.Count;
        protected void InvokeAll(Action<TDelegate> invoke)
        {
            foreach (var c in m_Calls.ToArray())
            {
                try { invoke(c); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    [Serializable] public class UnityEvent : UnityEventBase<UnityAction> { public void Invoke() => InvokeAll(c => c()); }
    [Serializable] public class UnityEvent<T0> : UnityEventBase<UnityAction<T0>> { public void Invoke(T0 a) => InvokeAll(c => c(a)); }
    [Serializable] public class UnityEvent<T0, T1> : UnityEventBase<UnityAction<T0, T1>> { public void Invoke(T0 a, T1 b) => InvokeAll(c => c(a, b)); }
    [Serializable] public class UnityEvent<T0, T1, T2> : UnityEventBase<UnityAction<T0, T1, T2>> { public void Invoke(T0 a, T1 b, T2 c2) => InvokeAll(c => c(a, b, c2)); }
    [Serializable] public class UnityEvent<T0, T1, T2, T3> : UnityEventBase<UnityAction<T0, T1, T2, T3>> { public void Invoke(T0 a, T1 b, T2 c2, T3 d) => InvokeAll(c => c(a, b, c2, d)); }
}
