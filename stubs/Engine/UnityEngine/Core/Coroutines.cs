// Stand-in for UnityEngine's coroutine types: YieldInstruction, the Wait* instructions, Coroutine and AsyncOperation.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private double m_WaitUntil = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0) m_WaitUntil = Time.realtimeSinceStartupAsDouble + waitTime;
                bool wait = Time.realtimeSinceStartupAsDouble < m_WaitUntil;
                if (!wait) m_WaitUntil = -1;
                return wait;
            }
        }
        public override void Reset() { m_WaitUntil = -1; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> m_Completed;
        private volatile bool m_IsDone;
        public bool isDone => m_IsDone;
        public float progress { get; protected internal set; }
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (m_IsDone) PlayerLoopRunner.RunOnMainThread(() => value(this));
                else lock (this) m_Completed += value;
            }
            remove { lock (this) m_Completed -= value; }
        }

        protected internal void SetDone()
        {
            if (m_IsDone) return;
            progress = 1f;
            m_IsDone = true;
            Action<AsyncOperation> handlers;
            lock (this) { handlers = m_Completed; m_Completed = null; }
            if (handlers != null) PlayerLoopRunner.RunOnMainThread(() => handlers(this));
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum WaitKind { NextFrame, ScaledTime, EndOfFrame, Predicate }
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal string m_MethodName;
        internal bool m_Done;
        internal WaitKind m_Kind;
        internal float m_WaitUntil;
        internal Func<bool> m_Ready;
        internal int m_SteppedFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator root)
        {
            m_Owner = owner;
            m_Root = root;
            m_Stack.Push(root);
        }

        internal bool IsReady(bool endOfFrame)
        {
            if (m_Done) return false;
            if (endOfFrame) return m_Kind == WaitKind.EndOfFrame;
            if (m_Kind == WaitKind.EndOfFrame || m_SteppedFrame == Time.frameCount) return false;
            switch (m_Kind)
            {
                case WaitKind.ScaledTime: return Time.time >= m_WaitUntil;
                case WaitKind.Predicate: return m_Ready();
                default: return true;
            }
        }

        internal void Advance()
        {
            m_SteppedFrame = Time.frameCount;
            while (!m_Done)
            {
                if (m_Owner is object && m_Owner.m_Destroyed) { m_Done = true; return; }
                var top = m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { m_Done = true; Debug.LogException(e, m_Owner); return; }
                if (!moved)
                {
                    m_Stack.Pop();
                    if (m_Stack.Count == 0) { m_Done = true; return; }
                    continue;
                }
                object y = top.Current;
                m_Ready = null;
                switch (y)
                {
                    case null: m_Kind = WaitKind.NextFrame; return;
                    case WaitForSeconds w: m_Kind = WaitKind.ScaledTime; m_WaitUntil = Time.time + w.m_Seconds; return;
                    case WaitForEndOfFrame _: m_Kind = WaitKind.EndOfFrame; return;
                    case Coroutine c: m_Kind = WaitKind.Predicate; m_Ready = () => c.m_Done; return;
                    case AsyncOperation op: m_Kind = WaitKind.Predicate; m_Ready = () => op.isDone; return;
                    // Here a yielded Task holds the coroutine until the task completes. Unity
                    // gives a Task no special handling: like any unrecognised object, it resumes
                    // the coroutine on the next frame.
                    case System.Threading.Tasks.Task t: m_Kind = WaitKind.Predicate; m_Ready = () => t.IsCompleted; return;
                    case IEnumerator nested: m_Stack.Push(nested); continue;
                    // A yielded WaitForFixedUpdate reaches this default, so it resumes on the next
                    // frame like a null yield. In Unity it resumes after the next FixedUpdate
                    // step.
                    default: m_Kind = WaitKind.NextFrame; return;
                }
            }
        }
    }
}
