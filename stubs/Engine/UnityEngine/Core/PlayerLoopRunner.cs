// Stand-in for Unity's player loop: runs frames (Start, Update, coroutines, LateUpdate, end of frame, destroys) at a fixed rate.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class PlayerLoopRunner
    {
        private static readonly List<Behaviour> s_Behaviours = new List<Behaviour>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
        private static readonly List<(Object obj, float due)> s_Destroys = new List<(Object, float)>();
        private static readonly ConcurrentQueue<Func<bool>> s_NewPollers = new ConcurrentQueue<Func<bool>>();
        private static readonly List<Func<bool>> s_Pollers = new List<Func<bool>>();
        private static readonly ConcurrentQueue<Func<bool>> s_NewEndOfFramePollers = new ConcurrentQueue<Func<bool>>();
        private static readonly List<Func<bool>> s_EndOfFramePollers = new List<Func<bool>>();
        private static readonly Stopwatch s_FrameClock = new Stopwatch();
        private static double s_LastFrameAt;
        private static bool s_OrderDirty;
        private static int s_MainThreadId = -1;

        public static MainThreadSynchronizationContext Context { get; } = new MainThreadSynchronizationContext();
        /// <summary>True from BindMainThread (the start, or a test's first Step) until Detach: frame-based waits (UniTask.Yield, Delay…) are served by the loop.</summary>
        public static bool IsActive { get; private set; }
        public static bool IsMainThread => Thread.CurrentThread.ManagedThreadId == s_MainThreadId;
        public static int MainThreadId => s_MainThreadId;
        /// <summary>Frames per second when <see cref="Application.targetFrameRate"/> is not set.</summary>
        public static int DefaultFrameRate { get; set; } = 60;
        /// <summary>Called between frames on the main thread (the host console hooks in here).</summary>
        public static event Action BetweenFrames;

        private sealed class InvokeEntry
        {
            public MonoBehaviour Owner; public string Name; public MethodInfo Method; public float Due; public float Repeat; public bool Dead;
        }

        /// <summary>Makes the calling thread the main thread and installs the loop's SynchronizationContext on it.</summary>
        public static void BindMainThread()
        {
            s_MainThreadId = Thread.CurrentThread.ManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(Context);
            IsActive = true;
        }

        /// <summary>Runs frames in real time at the target rate until Application.Quit; then runs the quit sequence.</summary>
        public static int Run()
        {
            var previous = SynchronizationContext.Current;
            Application.ResetQuit();
            BindMainThread();
            s_FrameClock.Restart();
            s_LastFrameAt = 0;
            while (!Application.s_QuitRequested)
            {
                double now = s_FrameClock.Elapsed.TotalSeconds;
                int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : DefaultFrameRate;
                double next = s_LastFrameAt + 1.0 / fps;
                if (now < next)
                {
                    Context.WaitForWork(TimeSpan.FromSeconds(Math.Min(next - now, 0.05)));
                    continue;
                }
                float dt = Time.frameCount == 0 ? 1f / fps : (float)(now - s_LastFrameAt);
                s_LastFrameAt = now;
                Frame(dt);
                RunBetweenFrames();
            }
            Shutdown();
            Detach(previous);
            return Application.s_ExitCode;
        }

        /// <summary>Ends frame service: new waits no longer go to the loop, and the calling thread gets <paramref name="restore"/> back as its
        /// context. Waits already pending stay and resume when frames run again, as the engine's loop never drops them (a static
        /// queue's forever loop, a playing video).</summary>
        public static void Detach(SynchronizationContext restore = null)
        {
            IsActive = false;
            if (SynchronizationContext.Current == Context) SynchronizationContext.SetSynchronizationContext(restore);
        }

        /// <summary>Runs the given number of frames at once with a fixed delta time (tests and scripted runs).</summary>
        public static void Step(int frames = 1, float deltaTime = 1f / 60f)
        {
            if (s_MainThreadId != Thread.CurrentThread.ManagedThreadId || SynchronizationContext.Current != Context) BindMainThread();
            Application.ResetQuit();
            IsActive = true;
            for (int i = 0; i < frames && !Application.s_QuitRequested; i++)
            {
                Frame(deltaTime);
                RunBetweenFrames();
            }
        }

        /// <summary>Sends OnApplicationFocus(focus) to every live script (Application.focusChanged too).</summary>
        public static void SetFocus(bool focus)
        {
            Application.RaiseFocus(focus);
            foreach (var b in s_Behaviours.ToList()) if (!b.m_Destroyed && b.m_Awoken) Lifecycle.Call(b, "OnApplicationFocus", focus);
        }

        /// <summary>Sends OnApplicationPause(paused) to every live script.</summary>
        public static void SetPause(bool paused)
        {
            foreach (var b in s_Behaviours.ToList()) if (!b.m_Destroyed && b.m_Awoken) Lifecycle.Call(b, "OnApplicationPause", paused);
        }

        /// <summary>Runs the quit sequence: OnApplicationQuit, Application.quitting, OnDisable on every script, then destroys every
        /// object (OnDestroy), as the player unloads its scenes.</summary>
        public static void Shutdown()
        {
            foreach (var b in s_Behaviours.ToList()) if (!b.m_Destroyed) Lifecycle.Call(b, "OnApplicationQuit");
            Application.RaiseQuitting();
            var roots = GameObject.AllSceneObjects().Where(g => g.transform.parent == null).ToList();
            foreach (var go in roots) if (go.LifecycleActive) Lifecycle.Deactivate(go);
            foreach (var go in roots) go.DestroyNow();
            Context.Drain();
            PlayerPrefs.Save();
        }

        private static void RunBetweenFrames()
        {
            try { BetweenFrames?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        private static void Frame(float realDelta)
        {
            float clamped = Math.Min(realDelta, Time.maximumDeltaTime);
            Time.frameCount++;
            Time.unscaledDeltaTime = realDelta;
            Time.unscaledTime += realDelta;
            Time.deltaTime = clamped * Time.timeScale;
            Time.time += Time.deltaTime;
            Input.BeginFrame();

            Context.Drain();
            FixedSteps();
            SortIfDirty();

            foreach (var b in s_Behaviours.ToList())
            {
                if (b.m_Destroyed || b.m_Started || !b.m_EnableCalled) continue;
                b.m_Started = true;
                var r = Lifecycle.Call(b, "Start");
                if (r is IEnumerator e && b is MonoBehaviour mb && !mb.m_Destroyed && mb.gameObject.activeInHierarchy) StartCoroutine(mb, e, "Start");
            }
            CallAll("Update");
            RunPollers(s_NewPollers, s_Pollers);
            Context.Drain();
            RunCoroutines(false);
            RunInvokes();
            Animator.RootMotionPass();
            CallAll("LateUpdate");
            GuiPass();
            Context.Drain();
            RunCoroutines(true);
            RunPollers(s_NewEndOfFramePollers, s_EndOfFramePollers);
            RunDestroys();
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
        }

        private static void FixedSteps()
        {
            int steps = 0;
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time && steps < 10)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                CallAll("FixedUpdate");
                Time.inFixedTimeStep = false;
                steps++;
            }
            if (steps == 10) Time.fixedTime = Time.time;
        }

        /// <summary>OnGUI once a frame, each script's drawing kept for the host's `ui`/`click` (ImGuiSource).</summary>
        private static void GuiPass()
        {
            foreach (var b in s_Behaviours.ToList())
                if (!b.m_Destroyed && b.m_Started && b.m_EnableCalled && Lifecycle.Has(b, "OnGUI")) ImGuiSource.Run(b, () => Lifecycle.Call(b, "OnGUI"));
            ImGuiSource.Prune(b => !b.m_Destroyed && b.m_EnableCalled);
        }

        private static void CallAll(string message)
        {
            foreach (var b in s_Behaviours.ToList())
                if (!b.m_Destroyed && b.m_Started && b.m_EnableCalled && Lifecycle.Has(b, message)) Lifecycle.Call(b, message);
        }

        private static void RunPollers(ConcurrentQueue<Func<bool>> incoming, List<Func<bool>> list)
        {
            while (incoming.TryDequeue(out var p)) list.Add(p);
            var snapshot = list.ToList();
            list.Clear();
            foreach (var p in snapshot)
            {
                bool keep;
                try { keep = p(); }
                catch (Exception e) { Debug.LogException(e); keep = false; }
                if (keep) list.Add(p);
            }
        }

        private static void RunCoroutines(bool endOfFrame)
        {
            foreach (var c in s_Coroutines.ToList())
                if (c.IsReady(endOfFrame)) c.Advance();
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        private static void RunInvokes()
        {
            foreach (var inv in s_Invokes.ToList())
            {
                if (inv.Dead) continue;
                if (inv.Owner.m_Destroyed) { inv.Dead = true; continue; }
                if (Time.time < inv.Due) continue;
                if (inv.Repeat > 0) inv.Due += inv.Repeat; else inv.Dead = true;
                try { inv.Method.Invoke(inv.Owner, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, inv.Owner); }
            }
            s_Invokes.RemoveAll(i => i.Dead);
        }

        private static void RunDestroys()
        {
            if (s_Destroys.Count == 0) return;
            var due = s_Destroys.Where(d => d.due <= Time.time).ToList();
            s_Destroys.RemoveAll(d => d.due <= Time.time);
            foreach (var d in due) d.obj.DestroyNow();
        }

        private static void SortIfDirty()
        {
            if (!s_OrderDirty) return;
            s_OrderDirty = false;
            var sorted = s_Behaviours.Select((b, i) => (b, i)).OrderBy(x => Lifecycle.ExecutionOrder(x.b.GetType())).ThenBy(x => x.i).Select(x => x.b).ToList();
            s_Behaviours.Clear();
            s_Behaviours.AddRange(sorted);
        }

        // ---- internal API used by the object model ----
        internal static void Register(Behaviour b) { s_Behaviours.Add(b); s_OrderDirty = true; }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (obj.m_DestroyPending && delay > 0) return;
            obj.m_DestroyPending = true;
            s_Destroys.Add((obj, Time.time + Math.Max(0, delay)));
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            var c = new Coroutine(owner, routine) { m_MethodName = methodName };
            s_Coroutines.Add(c);
            c.Advance();
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> match)
        {
            foreach (var c in s_Coroutines) if (c.m_Owner == (object)owner && match(c)) c.m_Done = true;
        }

        internal static void AddInvoke(MonoBehaviour owner, string name, MethodInfo m, float time, float repeat) =>
            s_Invokes.Add(new InvokeEntry { Owner = owner, Name = name, Method = m, Due = Time.time + time, Repeat = repeat });

        internal static void CancelInvokes(MonoBehaviour owner, string name)
        {
            foreach (var i in s_Invokes) if (i.Owner == (object)owner && (name == null || i.Name == name)) i.Dead = true;
        }

        internal static bool IsInvoking(MonoBehaviour owner, string name) =>
            s_Invokes.Any(i => !i.Dead && i.Owner == (object)owner && (name == null || i.Name == name));

        // ---- public API for stand-ins (UniTask, tweens, web requests) ----
        /// <summary>Calls <paramref name="poll"/> once a frame after Update on the main thread until it returns false. Thread-safe.</summary>
        public static void AddPoller(Func<bool> poll) => s_NewPollers.Enqueue(poll);
        /// <summary>Like <see cref="AddPoller"/> but at the end of the frame.</summary>
        public static void AddEndOfFramePoller(Func<bool> poll) => s_NewEndOfFramePollers.Enqueue(poll);
        /// <summary>Runs the action on the main thread: now if called there, else at the next drain of the loop's queue.</summary>
        public static void RunOnMainThread(Action action)
        {
            if (IsMainThread || s_MainThreadId == -1) action();
            else Context.Post(_ => action(), null);
        }
        /// <summary>Starts a coroutine not owned by any MonoBehaviour (it is stopped only by finishing).</summary>
        public static Coroutine StartCoroutine(IEnumerator routine) => StartCoroutine(null, routine, null);
    }
}
