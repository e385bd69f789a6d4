// Stand-in for Unity's main-thread SynchronizationContext: posted continuations run inside the player loop.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace UnityEngine
{
    public sealed class MainThreadSynchronizationContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback cb, object state)> m_Queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
        private readonly SemaphoreSlim m_Signal = new SemaphoreSlim(0);

        public override void Post(SendOrPostCallback d, object state)
        {
            m_Queue.Enqueue((d, state));
            m_Signal.Release();
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (PlayerLoopRunner.IsMainThread) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Exception error = null;
            Post(_ => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } }, null);
            done.Wait();
            if (error != null) throw new AggregateException(error);
        }

        public override SynchronizationContext CreateCopy() => this;

        internal bool HasWork => !m_Queue.IsEmpty;

        internal void WaitForWork(TimeSpan timeout)
        {
            if (timeout > TimeSpan.Zero) m_Signal.Wait(timeout);
        }

        internal void Drain()
        {
            int n = m_Queue.Count;
            for (int i = 0; i < n && m_Queue.TryDequeue(out var item); i++)
            {
                try { item.cb(item.state); }
                catch (Exception e) { Debug.LogException(e); }
            }
            while (m_Signal.CurrentCount > m_Queue.Count && m_Signal.Wait(0)) { }
        }
    }
}
