// Stand-in for DOTween (DG.Tweening): tweens and sequences advanced once a frame by the player loop (scaled or unscaled
// time), with the easing curves, loops, delays and callbacks the game uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();
    public delegate void TweenCallback<in T>(T value);
    public delegate float EaseFunction(float time, float duration, float overshootOrAmplitude, float period);

    public enum Ease
    {
        Unset = 0, Linear = 1, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic,
        InQuart, OutQuart, InOutQuart, InQuint, OutQuint, InOutQuint, InExpo, OutExpo, InOutExpo, InCirc, OutCirc, InOutCirc,
        InElastic, OutElastic, InOutElastic, InBack, OutBack, InOutBack, InBounce, OutBounce, InOutBounce, Flash, InFlash,
        OutFlash, InOutFlash, INTERNAL_Zero, INTERNAL_Custom
    }
    public enum LoopType { Restart = 0, Yoyo = 1, Incremental = 2 }
    public enum UpdateType { Normal = 0, Late = 1, Fixed = 2, Manual = 3 }
    public enum RotateMode { Fast = 0, FastBeyond360 = 1, WorldAxisAdd = 2, LocalAxisAdd = 3 }
    public enum AutoPlay { None = 0, AutoPlaySequences = 1, AutoPlayTweeners = 2, All = 3 }
    public enum LogBehaviour { Default = 0, Verbose = 1, ErrorsOnly = 2 }

    public static class EaseCurves
    {
        public static float Evaluate(Ease ease, float t, float overshoot = 1.70158f, AnimationCurve curve = null)
        {
            if (curve != null) return curve.Evaluate(t);
            const float PI = Mathf.PI;
            switch (ease)
            {
                // Unset always eases as OutQuad here. DOTween resolves Unset to the current
                // defaultEaseType, so the two differ once defaultEaseType is changed.
                case Ease.Unset: case Ease.OutQuad: return -t * (t - 2f);
                case Ease.Linear: return t;
                case Ease.InSine: return 1f - Mathf.Cos(t * PI / 2f);
                case Ease.OutSine: return Mathf.Sin(t * PI / 2f);
                case Ease.InOutSine: return -0.5f * (Mathf.Cos(PI * t) - 1f);
                case Ease.InQuad: return t * t;
                case Ease.InOutQuad: return t < 0.5f ? 2f * t * t : -1f + (4f - 2f * t) * t;
                case Ease.InCubic: return t * t * t;
                case Ease.OutCubic: { float u = t - 1f; return u * u * u + 1f; }
                case Ease.InOutCubic: return t < 0.5f ? 4f * t * t * t : (t - 1f) * (2f * t - 2f) * (2f * t - 2f) + 1f;
                case Ease.InQuart: return t * t * t * t;
                case Ease.OutQuart: { float u = t - 1f; return 1f - u * u * u * u; }
                case Ease.InOutQuart: { if (t < 0.5f) return 8f * t * t * t * t; float u = t - 1f; return 1f - 8f * u * u * u * u; }
                case Ease.InQuint: return t * t * t * t * t;
                case Ease.OutQuint: { float u = t - 1f; return 1f + u * u * u * u * u; }
                case Ease.InOutQuint: { if (t < 0.5f) return 16f * t * t * t * t * t; float u = t - 1f; return 1f + 16f * u * u * u * u * u; }
                case Ease.InExpo: return t == 0f ? 0f : Mathf.Pow(2f, 10f * (t - 1f));
                case Ease.OutExpo: return t == 1f ? 1f : 1f - Mathf.Pow(2f, -10f * t);
                case Ease.InOutExpo: if (t == 0f || t == 1f) return t; return t < 0.5f ? 0.5f * Mathf.Pow(2f, 20f * t - 10f) : 1f - 0.5f * Mathf.Pow(2f, -20f * t + 10f);
                case Ease.InCirc: return 1f - Mathf.Sqrt(1f - t * t);
                case Ease.OutCirc: { float u = t - 1f; return Mathf.Sqrt(1f - u * u); }
                case Ease.InOutCirc: return t < 0.5f ? 0.5f * (1f - Mathf.Sqrt(1f - 4f * t * t)) : 0.5f * (Mathf.Sqrt(1f - (2f * t - 2f) * (2f * t - 2f)) + 1f);
                // The elastic curves use a fixed amplitude and period and ignore the overshoot
                // argument, unlike DOTween, where the amplitude and period given to SetEase shape
                // them.
                case Ease.InElastic: if (t == 0f || t == 1f) return t; return -Mathf.Pow(2f, 10f * t - 10f) * Mathf.Sin((t * 10f - 10.75f) * (2f * PI / 3f));
                case Ease.OutElastic: if (t == 0f || t == 1f) return t; return Mathf.Pow(2f, -10f * t) * Mathf.Sin((t * 10f - 0.75f) * (2f * PI / 3f)) + 1f;
                case Ease.InOutElastic: if (t == 0f || t == 1f) return t; return t < 0.5f ? -(Mathf.Pow(2f, 20f * t - 10f) * Mathf.Sin((20f * t - 11.125f) * (2f * PI / 4.5f))) / 2f : Mathf.Pow(2f, -20f * t + 10f) * Mathf.Sin((20f * t - 11.125f) * (2f * PI / 4.5f)) / 2f + 1f;
                case Ease.InBack: return t * t * ((overshoot + 1f) * t - overshoot);
                case Ease.OutBack: { float u = t - 1f; return u * u * ((overshoot + 1f) * u + overshoot) + 1f; }
                case Ease.InOutBack: { float s = overshoot * 1.525f; return t < 0.5f ? (2f * t) * (2f * t) * ((s + 1f) * 2f * t - s) / 2f : ((2f * t - 2f) * (2f * t - 2f) * ((s + 1f) * (t * 2f - 2f) + s) + 2f) / 2f; }
                case Ease.InBounce: return 1f - OutBounce(1f - t);
                case Ease.OutBounce: return OutBounce(t);
                case Ease.InOutBounce: return t < 0.5f ? (1f - OutBounce(1f - 2f * t)) / 2f : (1f + OutBounce(2f * t - 1f)) / 2f;
                // The flash eases are linear in this stub, whereas DOTween's flash eases swing the
                // value back and forth a number of times set by the overshoot argument.
                case Ease.Flash: case Ease.InFlash: case Ease.OutFlash: case Ease.InOutFlash: return t;
                case Ease.INTERNAL_Zero: return 1f;
                default: return t;
            }
        }
        private static float OutBounce(float t)
        {
            if (t < 1f / 2.75f) return 7.5625f * t * t;
            if (t < 2f / 2.75f) { t -= 1.5f / 2.75f; return 7.5625f * t * t + 0.75f; }
            if (t < 2.5f / 2.75f) { t -= 2.25f / 2.75f; return 7.5625f * t * t + 0.9375f; }
            t -= 2.625f / 2.75f; return 7.5625f * t * t + 0.984375f;
        }
    }

    public abstract partial class Tween
    {
        internal float m_Duration;
        internal float m_Delay;
        internal float m_Position;
        internal float m_DelayElapsed;
        internal int m_Loops = 1;
        internal int m_CompletedLoops;
        internal LoopType m_LoopType = LoopType.Restart;
        internal Ease m_Ease = DOTween.defaultEaseType;
        internal float m_Overshoot = 1.70158f;
        internal AnimationCurve m_Curve;
        internal bool m_Playing = true;
        internal bool m_Active = true;
        internal bool m_Complete;
        internal bool m_Started;
        internal bool m_Unscaled;
        internal bool m_Relative;
        internal bool m_IsFrom;
        internal bool m_AutoKill = true;
        internal Sequence m_Parent;

        public object target { get; set; }
        public object id { get; set; }
        public string stringId { get; set; }
        public int intId { get; set; } = -999;
        public float timeScale { get; set; } = 1f;
        /// <summary>
        /// Advance stores this but never reads it, so setting it does not run the tween in reverse
        /// as it does in DOTween.
        /// </summary>
        public bool isBackwards { get; set; }
        public bool active => m_Active;
        public TweenCallback onComplete, onKill, onPlay, onPause, onRewind, onStart, onStepComplete, onUpdate;

        public float Duration(bool includeLoops = true) => includeLoops && m_Loops > 0 ? m_Duration * m_Loops : m_Duration;
        public float Elapsed(bool includeLoops = true) => includeLoops ? m_CompletedLoops * m_Duration + m_Position : m_Position;
        public float ElapsedPercentage(bool includeLoops = true) => Duration(includeLoops) <= 0 ? 1f : Elapsed(includeLoops) / Duration(includeLoops);
        public int CompletedLoops() => m_CompletedLoops;
        public int Loops() => m_Loops;
        public float Delay() => m_Delay;
        public bool IsActive() => m_Active;
        public bool IsPlaying() => m_Active && m_Playing && !m_Complete;
        public bool IsComplete() => m_Complete;
        public bool IsInitialized() => m_Started;
        public bool IsBackwards() => isBackwards;

        /// <summary>Applies the tween's state at local time <paramref name="t"/> (0..duration) within the current loop.</summary>
        internal abstract void Apply(float t, bool yoyoBack);
        internal virtual void Startup() { }

        internal float EasedFraction(float t)
        {
            if (m_Duration <= 0f) return 1f;
            return EaseCurves.Evaluate(m_Ease, Mathf.Clamp01(t / m_Duration), m_Overshoot, m_Curve);
        }

        internal void EnsureStarted()
        {
            if (m_Started) return;
            m_Started = true;
            Startup();
            onStart?.Invoke();
            onPlay?.Invoke();
        }

        /// <summary>Advances by dt seconds; returns false once the tween is finished or killed.</summary>
        internal bool Advance(float dt)
        {
            if (!m_Active) return false;
            if (!m_Playing || m_Complete) return m_Active;
            dt *= timeScale;
            if (m_DelayElapsed < m_Delay)
            {
                m_DelayElapsed += dt;
                if (m_DelayElapsed < m_Delay) return true;
                dt = m_DelayElapsed - m_Delay;
            }
            EnsureStarted();
            m_Position += dt;
            while (true)
            {
                bool back = m_LoopType == LoopType.Yoyo && (m_CompletedLoops % 2 == 1);
                if (m_Position < m_Duration)
                {
                    Apply(m_Position, back);
                    onUpdate?.Invoke();
                    return true;
                }
                Apply(m_Duration, back);
                onUpdate?.Invoke();
                m_CompletedLoops++;
                onStepComplete?.Invoke();
                if (m_Loops >= 0 && m_CompletedLoops >= m_Loops)
                {
                    FinishNow();
                    return m_Active;
                }
                m_Position -= m_Duration;
                if (m_Duration <= 0f) m_Position = 0f;
                LoopRestart();
            }
        }

        internal virtual void LoopRestart() { }

        internal void FinishNow()
        {
            m_Complete = true;
            m_Position = m_Duration;
            onComplete?.Invoke();
            if (m_AutoKill && m_Parent == null) KillInternal(false);
        }

        internal void KillInternal(bool complete)
        {
            if (!m_Active) return;
            if (complete && !m_Complete)
            {
                EnsureStarted();
                bool back = m_LoopType == LoopType.Yoyo && m_Loops > 0 && (m_Loops % 2 == 0);
                Apply(back ? 0f : m_Duration, false);
                m_Complete = true;
                onComplete?.Invoke();
            }
            m_Active = false;
            onKill?.Invoke();
            DOTween.Unregister(this);
        }
    }

    public abstract partial class Tweener : Tween
    {
        public abstract Tweener ChangeEndValue(object newEndValue, bool snapStartValue = false);
        public abstract Tweener ChangeStartValue(object newStartValue, float newDuration = -1);
    }

    /// <summary>A value tween between a start read at startup and an end value.</summary>
    public sealed partial class TweenerCore<T> : Tweener
    {
        private readonly Func<T> m_Getter;
        private readonly Action<T> m_Setter;
        private readonly Func<T, T, float, T> m_Lerp;
        private readonly Func<T, T, T> m_Add;
        private T m_Start, m_End, m_ChangeBase;
        private bool m_StartSet;

        internal TweenerCore(Func<T> getter, Action<T> setter, T endValue, float duration, Func<T, T, float, T> lerp, Func<T, T, T> add = null)
        {
            m_Getter = getter; m_Setter = setter; m_End = endValue; m_Duration = duration; m_Lerp = lerp; m_Add = add;
        }

        public T startValue => m_Start;
        public T endValue => m_End;

        internal override void Startup()
        {
            if (!m_StartSet) { m_Start = m_Getter(); m_StartSet = true; }
            if (m_Relative && m_Add != null) m_End = m_Add(m_Start, m_End);
            if (m_IsFrom) { (m_Start, m_End) = (m_End, m_Start); }
            m_ChangeBase = m_Start;
        }

        internal override void Apply(float t, bool yoyoBack)
        {
            float f = EasedFraction(yoyoBack ? m_Duration - t : t);
            // The catch applies whatever DOTween.useSafeMode says: a setter that throws for a
            // missing or null reference kills the tween, while DOTween lets such errors through
            // when safe mode is off.
            try { m_Setter(m_Lerp(m_Start, m_End, f)); }
            catch (MissingReferenceException) { KillInternal(false); }
            catch (NullReferenceException) { KillInternal(false); }
        }

        public override Tweener ChangeEndValue(object newEndValue, bool snapStartValue = false)
        {
            m_End = (T)newEndValue;
            if (snapStartValue) { m_Start = m_Getter(); m_StartSet = true; }
            return this;
        }
        public override Tweener ChangeStartValue(object newStartValue, float newDuration = -1)
        {
            m_Start = (T)newStartValue; m_StartSet = true;
            if (newDuration > 0) m_Duration = newDuration;
            return this;
        }

        internal void SetFrom(bool isRelative) { m_IsFrom = true; if (isRelative) m_Relative = true; }
        internal void SetFromValue(T from) { m_Start = from; m_StartSet = true; }
    }

    internal sealed class CallbackTween : Tween
    {
        private readonly TweenCallback m_Callback;
        public CallbackTween(TweenCallback callback) { m_Callback = callback; m_Duration = 0f; }
        internal override void Apply(float t, bool yoyoBack) { }
        internal void Fire() => m_Callback?.Invoke();
    }

    internal sealed class IntervalTween : Tween
    {
        public IntervalTween(float d) { m_Duration = d; }
        internal override void Apply(float t, bool yoyoBack) { }
    }

    public sealed partial class Sequence : Tween
    {
        private sealed class Entry { public float At; public Tween Tween; public bool Fired; }
        private readonly List<Entry> m_Entries = new List<Entry>();
        private float m_LastAppendStart;

        internal Sequence() { m_Ease = Ease.Linear; }

        internal Sequence Add(Tween t, float at)
        {
            if (t == null) return this;
            DOTween.Unregister(t);
            t.m_Parent = this;
            m_Entries.Add(new Entry { At = at, Tween = t });
            m_Duration = Math.Max(m_Duration, at + t.m_Delay + t.Duration(true));
            return this;
        }
        internal void AddAppend(Tween t) { m_LastAppendStart = m_Duration; Add(t, m_Duration); }
        internal void AddJoin(Tween t) => Add(t, m_LastAppendStart);
        internal void AddPrepend(Tween t)
        {
            float shift = t.m_Delay + t.Duration(true);
            foreach (var e in m_Entries) e.At += shift;
            m_Duration += shift;
            m_LastAppendStart = 0f;
            Add(t, 0f);
        }
        internal void AddInterval(float interval) { m_LastAppendStart = m_Duration; m_Duration += interval; }
        internal void AddCallback(TweenCallback cb, float? at)
        {
            var c = new CallbackTween(cb);
            Add(c, at ?? m_Duration);
        }

        internal override void Apply(float t, bool yoyoBack)
        {
            // The sequence's own ease is never applied, because t goes straight to the children.
            // In DOTween, SetEase on a sequence eases its whole timeline.
            float time = yoyoBack ? m_Duration - t : t;
            foreach (var e in m_Entries.OrderBy(e => e.At))
            {
                var tw = e.Tween;
                if (!tw.m_Active) continue;
                float local = time - e.At;
                if (local < 0f) continue;
                if (tw is CallbackTween cb)
                {
                    if (!e.Fired) { e.Fired = true; cb.Fire(); }
                    continue;
                }
                tw.EnsureStarted();
                float inner = local - tw.m_Delay;
                if (inner < 0f) continue;
                float total = tw.Duration(true);
                if (tw.m_Loops < 0 || inner < total)
                {
                    int loop = tw.m_Duration > 0 ? (int)(inner / tw.m_Duration) : 0;
                    float within = tw.m_Duration > 0 ? inner - loop * tw.m_Duration : 0f;
                    tw.m_CompletedLoops = loop;
                    tw.m_Position = within;
                    tw.Apply(within, tw.m_LoopType == LoopType.Yoyo && loop % 2 == 1);
                    tw.onUpdate?.Invoke();
                }
                else if (!tw.m_Complete)
                {
                    tw.Apply(tw.m_Duration, tw.m_LoopType == LoopType.Yoyo && tw.m_Loops % 2 == 0);
                    tw.m_CompletedLoops = tw.m_Loops;
                    tw.onUpdate?.Invoke();
                    tw.m_Complete = true;
                    tw.onComplete?.Invoke();
                }
            }
        }

        internal override void LoopRestart()
        {
            foreach (var e in m_Entries)
            {
                e.Fired = false;
                e.Tween.m_Complete = false;
                e.Tween.m_CompletedLoops = 0;
                e.Tween.m_Position = 0;
            }
        }

        internal void KillChildren(bool complete)
        {
            foreach (var e in m_Entries) { e.Tween.m_Parent = null; e.Tween.KillInternal(complete); }
        }

        internal bool Contains(Func<Tween, bool> match) => m_Entries.Any(e => match(e.Tween) || (e.Tween is Sequence s && s.Contains(match)));
    }

    public static partial class DOTween
    {
        private static readonly List<Tween> s_Active = new List<Tween>();
        private static bool s_Hooked;

        public static Ease defaultEaseType { get; set; } = Ease.OutQuad;
        public static bool defaultAutoKill { get; set; } = true;
        public static LoopType defaultLoopType { get; set; } = LoopType.Restart;
        public static bool defaultRecyclable { get; set; }
        public static float timeScale { get; set; } = 1f;
        public static bool useSafeMode { get; set; } = true;
        public static LogBehaviour logBehaviour { get; set; }
        public static int TotalActiveTweens() { lock (s_Active) return s_Active.Count; }
        public static int TotalPlayingTweens() { lock (s_Active) return s_Active.Count(t => t.IsPlaying()); }

        /// <summary>
        /// The arguments are ignored and nothing is set up, unlike DOTween.Init, which applies
        /// recycling, safe mode and log behaviour. Here the registry hooks itself to the player
        /// loop on the first Register instead.
        /// </summary>
        public static IDOTweenInit Init(bool? recycleAllByDefault = null, bool? useSafeMode = null, LogBehaviour? logBehaviour = null) => new DOTweenSettings();
        /// <summary>
        /// This does nothing, since this stub keeps no pools to size.
        /// </summary>
        public static void SetTweensCapacity(int tweenersCapacity, int sequencesCapacity) { }
        /// <summary>
        /// This only empties the registry. The tweens stop advancing, but IsActive stays true and
        /// destroy is ignored, whereas DOTween.Clear kills every tween and resets its pools.
        /// </summary>
        public static void Clear(bool destroy = false) { lock (s_Active) s_Active.Clear(); }

        internal static T Register<T>(T tween) where T : Tween
        {
            tween.m_AutoKill = defaultAutoKill;
            lock (s_Active) s_Active.Add(tween);
            if (!s_Hooked)
            {
                s_Hooked = true;
                PlayerLoopRunner.AddPoller(Tick);
            }
            return tween;
        }

        internal static void Unregister(Tween t) { lock (s_Active) s_Active.Remove(t); }

        private static bool Tick()
        {
            Tween[] snapshot;
            lock (s_Active) snapshot = s_Active.ToArray();
            foreach (var t in snapshot)
            {
                if (t.m_Parent != null) continue;
                float dt = (t.m_Unscaled ? Time.unscaledDeltaTime : Time.deltaTime) * timeScale;
                bool keep;
                try { keep = t.Advance(dt); }
                catch (Exception e) { Debug.LogException(e); keep = false; }
                if (!keep || !t.m_Active) Unregister(t);
            }
            return true;
        }

        /// <summary>Advances every tween by dt seconds (for tests and manual updates).</summary>
        public static void ManualUpdate(float deltaTime, float unscaledDeltaTime)
        {
            // Every root tween advances here, whereas DOTween's ManualUpdate only moves tweens set
            // to UpdateType.Manual.
            Tween[] snapshot;
            lock (s_Active) snapshot = s_Active.ToArray();
            foreach (var t in snapshot)
                if (t.m_Parent == null && !t.Advance(t.m_Unscaled ? unscaledDeltaTime : deltaTime)) Unregister(t);
        }

        private static IEnumerable<Tween> Matching(object targetOrId)
        {
            lock (s_Active) return s_Active.Where(t => Equals(t.target, targetOrId) || Equals(t.id, targetOrId) || (t is Sequence s && targetOrId != null && s.Contains(c => Equals(c.target, targetOrId)))).ToList();
        }

        public static TweenerCore<float> To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration) => Register(new TweenerCore<float>(() => getter(), v => setter(v), endValue, duration, Mathf.LerpUnclamped, (a, b) => a + b));
        public static TweenerCore<double> To(DOGetter<double> getter, DOSetter<double> setter, double endValue, float duration) => Register(new TweenerCore<double>(() => getter(), v => setter(v), endValue, duration, (a, b, t) => a + (b - a) * t, (a, b) => a + b));
        public static TweenerCore<int> To(DOGetter<int> getter, DOSetter<int> setter, int endValue, float duration) => Register(new TweenerCore<int>(() => getter(), v => setter(v), endValue, duration, (a, b, t) => (int)Math.Round(a + (b - a) * t), (a, b) => a + b));
        public static TweenerCore<Vector2> To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration) => Register(new TweenerCore<Vector2>(() => getter(), v => setter(v), endValue, duration, Vector2.LerpUnclamped, (a, b) => a + b));
        public static TweenerCore<Vector3> To(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration) => Register(new TweenerCore<Vector3>(() => getter(), v => setter(v), endValue, duration, Vector3.LerpUnclamped, (a, b) => a + b));
        public static TweenerCore<Vector4> To(DOGetter<Vector4> getter, DOSetter<Vector4> setter, Vector4 endValue, float duration) => Register(new TweenerCore<Vector4>(() => getter(), v => setter(v), endValue, duration, (a, b, t) => a + (b - a) * t, (a, b) => a + b));
        public static TweenerCore<Quaternion> To(DOGetter<Quaternion> getter, DOSetter<Quaternion> setter, Vector3 endValue, float duration) => Register(new TweenerCore<Quaternion>(() => getter(), v => setter(v), Quaternion.Euler(endValue), duration, Quaternion.SlerpUnclamped));
        public static TweenerCore<Color> To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration) => Register(new TweenerCore<Color>(() => getter(), v => setter(v), endValue, duration, Color.LerpUnclamped, (a, b) => a + b));
        public static TweenerCore<Color> ToAlpha(DOGetter<Color> getter, DOSetter<Color> setter, float endValue, float duration) =>
            Register(new TweenerCore<Color>(() => getter(), v => setter(v), default, duration, (a, b, t) => new Color(a.r, a.g, a.b, Mathf.LerpUnclamped(a.a, b.a, t))).ChangeEndWithAlpha(getter, endValue));
        public static Tweener To(DOSetter<float> setter, float startValue, float endValue, float duration)
        {
            var t = Register(new TweenerCore<float>(() => startValue, v => setter(v), endValue, duration, Mathf.LerpUnclamped));
            t.SetFromValue(startValue);
            return t;
        }

        public static Sequence Sequence() => Register(new Sequence());
        public static Sequence Sequence(object target) { var s = Sequence(); s.target = target; return s; }

        public static int Kill(object targetOrId, bool complete = false)
        {
            int n = 0;
            foreach (var t in Matching(targetOrId)) { t.KillInternal(complete); n++; }
            return n;
        }
        public static int KillAll(bool complete = false)
        {
            Tween[] all; lock (s_Active) all = s_Active.ToArray();
            foreach (var t in all) t.KillInternal(complete);
            return all.Length;
        }
        /// <summary>
        /// Completing here always kills the tween, even when autoKill is off. withCallbacks is
        /// ignored and onComplete is always called. DOTween's Complete leaves a tween without
        /// autoKill alive.
        /// </summary>
        public static int Complete(object targetOrId, bool withCallbacks = false) => Kill(targetOrId, true);
        public static int CompleteAll(bool withCallbacks = false) => KillAll(true);
        /// <summary>
        /// Pausing and playing only flip the flag: onPause and onPlay are not called, and the count
        /// includes tweens already in that state. DOTween calls those callbacks and counts only the
        /// tweens it changed.
        /// </summary>
        public static int Pause(object targetOrId) { int n = 0; foreach (var t in Matching(targetOrId)) { t.m_Playing = false; n++; } return n; }
        public static int Play(object targetOrId) { int n = 0; foreach (var t in Matching(targetOrId)) { t.m_Playing = true; n++; } return n; }
        public static int PauseAll() { lock (s_Active) foreach (var t in s_Active) t.m_Playing = false; return TotalActiveTweens(); }
        public static int PlayAll() { lock (s_Active) foreach (var t in s_Active) t.m_Playing = true; return TotalActiveTweens(); }
        public static bool IsTweening(object targetOrId, bool alsoCheckIfIsPlaying = false) => Matching(targetOrId).Any(t => !alsoCheckIfIsPlaying || t.IsPlaying());
        public static List<Tween> TweensByTarget(object target, bool playingOnly = false) => Matching(target).Where(t => !playingOnly || t.IsPlaying()).ToList();
        /// <summary>
        /// Ids and targets are matched alike, so this can return tweens whose target equals the id,
        /// unlike DOTween's TweensById, which matches ids only.
        /// </summary>
        public static List<Tween> TweensById(object id, bool playingOnly = false) => TweensByTarget(id, playingOnly);
    }

    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);

    public interface IDOTweenInit { IDOTweenInit SetCapacity(int tweenersCapacity, int sequencesCapacity); }
    internal sealed class DOTweenSettings : IDOTweenInit { public IDOTweenInit SetCapacity(int a, int b) => this; }

    public static partial class DOVirtual
    {
        public static Tweener Float(float from, float to, float duration, TweenCallback<float> onVirtualUpdate)
        {
            float value = from;
            var t = DOTween.To(() => value, v => { value = v; onVirtualUpdate?.Invoke(v); }, to, duration);
            t.SetFromValue(from);
            return t;
        }
        public static Tweener Int(int from, int to, float duration, TweenCallback<int> onVirtualUpdate)
        {
            int value = from;
            return DOTween.To(() => value, v => { value = v; onVirtualUpdate?.Invoke(v); }, to, duration);
        }
        public static Tweener Vector3(Vector3 from, Vector3 to, float duration, TweenCallback<Vector3> onVirtualUpdate)
        {
            var value = from;
            return DOTween.To(() => value, v => { value = v; onVirtualUpdate?.Invoke(v); }, to, duration);
        }
        public static Tweener Color(Color from, Color to, float duration, TweenCallback<Color> onVirtualUpdate)
        {
            var value = from;
            return DOTween.To(() => value, v => { value = v; onVirtualUpdate?.Invoke(v); }, to, duration);
        }
        public static float EasedValue(float from, float to, float lifetimePercentage, Ease easeType) => Mathf.LerpUnclamped(from, to, EaseCurves.Evaluate(easeType, lifetimePercentage));
        public static float EasedValue(float from, float to, float lifetimePercentage, Ease easeType, float overshoot) => Mathf.LerpUnclamped(from, to, EaseCurves.Evaluate(easeType, lifetimePercentage, overshoot));
        public static float EasedValue(float from, float to, float lifetimePercentage, AnimationCurve easeCurve) => Mathf.LerpUnclamped(from, to, easeCurve.Evaluate(lifetimePercentage));
        public static Tween DelayedCall(float delay, TweenCallback callback, bool ignoreTimeScale = true)
        {
            var s = DOTween.Sequence();
            s.AppendInterval(delay).AppendCallback(callback);
            s.SetUpdate(ignoreTimeScale);
            return s;
        }
    }

    internal static class TweenerCoreAlpha
    {
        internal static TweenerCore<Color> ChangeEndWithAlpha(this TweenerCore<Color> t, DOGetter<Color> getter, float alpha)
        {
            var c = getter();
            c.a = alpha;
            t.ChangeEndValue(c);
            return t;
        }
    }
}
