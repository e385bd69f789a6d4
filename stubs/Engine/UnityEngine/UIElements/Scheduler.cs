// Stand-in for UI Toolkit (UnityEngine.UIElements): element schedulers, run by the player loop while the element is in a panel.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Execute on an element's scheduler creates a ScheduledItem that starts at once and joins a
    /// static list, and the first item hooks Tick to PlayerLoopRunner.BetweenFrames. Each frame,
    /// Tick copies the list and skips items whose element has no panel or whose delay has not
    /// passed. It pauses items that reach their Until or ForDuration limit and runs the rest,
    /// pausing one-shot items before their action runs.
    /// </summary>
    public struct TimerState
    {
        public long start { get; set; }
        public long now { get; set; }
        public long deltaTime => now - start;
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
        IVisualElementScheduledItem ForDuration(long durationMs);
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    internal sealed class VisualElementScheduler : IVisualElementScheduler
    {
        private readonly VisualElement m_Element;
        internal VisualElementScheduler(VisualElement element) { m_Element = element; }

        public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent) => ScheduledItem.Start(m_Element, timerUpdateEvent);
        public IVisualElementScheduledItem Execute(Action updateEvent) => ScheduledItem.Start(m_Element, _ => updateEvent());
    }

    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        private static readonly List<ScheduledItem> s_Items = new List<ScheduledItem>();
        private static bool s_Hooked;

        private readonly Action<TimerState> m_Action;
        private long m_StartMs;
        private long m_DelayMs;
        private long m_IntervalMs = -1;
        private long m_DurationMs = -1;
        private long m_LastRun;
        private Func<bool> m_Until;
        private bool m_RanOnce;

        public VisualElement element { get; }
        public bool isActive { get; private set; }

        private ScheduledItem(VisualElement element, Action<TimerState> action)
        {
            this.element = element;
            m_Action = action;
        }

        internal static ScheduledItem Start(VisualElement element, Action<TimerState> action)
        {
            var item = new ScheduledItem(element, action);
            item.Resume();
            return item;
        }

        private static long NowMs => (long)(Time.realtimeSinceStartupAsDouble * 1000.0);

        public void Resume()
        {
            if (isActive) return;
            isActive = true;
            m_StartMs = NowMs;
            m_LastRun = m_StartMs;
            m_RanOnce = false;
            lock (s_Items)
            {
                s_Items.Add(this);
                if (!s_Hooked)
                {
                    s_Hooked = true;
                    PlayerLoopRunner.BetweenFrames += Tick;
                }
            }
        }

        public void Pause()
        {
            isActive = false;
            lock (s_Items) s_Items.Remove(this);
        }

        public void ExecuteLater(long delayMs)
        {
            m_DelayMs = delayMs;
            if (!isActive) Resume();
            else { m_StartMs = NowMs; m_RanOnce = false; }
        }

        public IVisualElementScheduledItem StartingIn(long delayMs) { m_DelayMs = delayMs; m_StartMs = NowMs; return this; }
        public IVisualElementScheduledItem Every(long intervalMs) { m_IntervalMs = Math.Max(0, intervalMs); return this; }
        public IVisualElementScheduledItem Until(Func<bool> stopCondition) { m_Until = stopCondition; return this; }
        public IVisualElementScheduledItem ForDuration(long durationMs) { m_DurationMs = durationMs; return this; }

        /// <summary>Runs due items of elements that are in a panel (one pass a frame).</summary>
        internal static void Tick()
        {
            ScheduledItem[] items;
            lock (s_Items) items = s_Items.ToArray();
            long now = NowMs;
            foreach (var item in items)
            {
                if (!item.isActive || item.element.panel == null) continue;
                if (now - item.m_StartMs < item.m_DelayMs) continue;
                if (item.m_Until != null && item.m_Until()) { item.Pause(); continue; }
                if (item.m_DurationMs >= 0 && now - item.m_StartMs - item.m_DelayMs > item.m_DurationMs) { item.Pause(); continue; }
                if (item.m_RanOnce && (item.m_IntervalMs < 0 || now - item.m_LastRun < item.m_IntervalMs)) continue;

                var state = new TimerState { start = item.m_LastRun, now = now };
                item.m_LastRun = now;
                item.m_RanOnce = true;
                if (item.m_IntervalMs < 0) item.Pause();
                try { item.m_Action(state); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
