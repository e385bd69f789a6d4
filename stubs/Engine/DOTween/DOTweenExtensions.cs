// Stand-in for DOTween's extension methods (DG.Tweening): settings (ease, loops, delay, callbacks, update mode),
// control (Kill, Complete, Play, Pause…), sequences, awaiting, and the shortcut tweens on engine objects.
using System;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    /// <summary>
    /// Mimics DOTween's fluent API. The setting methods write fields on the Tween and return it for
    /// chaining. The control methods move that state directly. The awaiting helpers poll the tween
    /// each frame through PlayerLoopRunner until it stops being active or completes. The shortcut
    /// methods build getter and setter tweens through DOTween.To and record the engine object as
    /// the target, so that DOTween.Kill(target) can find them.
    /// </summary>
    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.m_Ease = ease; t.m_Curve = null; return t; }
        public static T SetEase<T>(this T t, Ease ease, float overshoot) where T : Tween { t.m_Ease = ease; t.m_Overshoot = overshoot; t.m_Curve = null; return t; }
        /// <summary>
        /// Unlike DOTween, which stores amplitude and period for elastic eases, this stub ignores
        /// both arguments and leaves any earlier AnimationCurve in place.
        /// </summary>
        public static T SetEase<T>(this T t, Ease ease, float amplitude, float period) where T : Tween { t.m_Ease = ease; return t; }
        public static T SetEase<T>(this T t, AnimationCurve curve) where T : Tween { t.m_Curve = curve; return t; }
        public static T SetLoops<T>(this T t, int loops) where T : Tween { t.m_Loops = loops == 0 ? 1 : loops; return t; }
        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween { t.m_Loops = loops == 0 ? 1 : loops; t.m_LoopType = loopType; return t; }
        public static T SetDelay<T>(this T t, float delay) where T : Tween { t.m_Delay = delay; return t; }
        /// <summary>
        /// DOTween prepends an interval on a Sequence when asPrependedIntervalIfSequence is true;
        /// this stub ignores that flag and always uses a plain delay.
        /// </summary>
        public static T SetDelay<T>(this T t, float delay, bool asPrependedIntervalIfSequence) where T : Tween { t.m_Delay = delay; return t; }
        public static T SetAutoKill<T>(this T t) where T : Tween { t.m_AutoKill = true; return t; }
        public static T SetAutoKill<T>(this T t, bool autoKillOnCompletion) where T : Tween { t.m_AutoKill = autoKillOnCompletion; return t; }
        public static T SetId<T>(this T t, object id) where T : Tween { t.id = id; return t; }
        public static T SetId<T>(this T t, string stringId) where T : Tween { t.id = stringId; t.stringId = stringId; return t; }
        public static T SetId<T>(this T t, int intId) where T : Tween { t.id = intId; t.intId = intId; return t; }
        public static T SetTarget<T>(this T t, object target) where T : Tween { t.target = target; return t; }
        public static T SetLink<T>(this T t, GameObject gameObject) where T : Tween
        {
            if (gameObject != null)
                PlayerLoopRunner.AddPoller(() =>
                {
                    if (!t.m_Active) return false;
                    if (gameObject == null) { t.KillInternal(false); return false; }
                    return true;
                });
            return t;
        }
        /// <summary>
        /// The behaviour argument is ignored, so every link acts like DOTween's default
        /// KillOnDestroy; pause, restart, complete and rewind behaviours never happen here.
        /// </summary>
        public static T SetLink<T>(this T t, GameObject gameObject, LinkBehaviour behaviour) where T : Tween => t.SetLink(gameObject);
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { t.m_Unscaled = isIndependentUpdate; return t; }
        /// <summary>
        /// DOTween switches the tween to the given update loop; this stub ignores updateType and
        /// changes nothing.
        /// </summary>
        public static T SetUpdate<T>(this T t, UpdateType updateType) where T : Tween => t;
        public static T SetUpdate<T>(this T t, UpdateType updateType, bool isIndependentUpdate) where T : Tween { t.m_Unscaled = isIndependentUpdate; return t; }
        public static T SetRelative<T>(this T t) where T : Tween { t.m_Relative = true; return t; }
        public static T SetRelative<T>(this T t, bool isRelative) where T : Tween { t.m_Relative = isRelative; return t; }
        /// <summary>
        /// In DOTween these calls change recycling and make the duration act as a speed; here they
        /// are no-ops, so a speed-based tween still runs for its duration in seconds.
        /// </summary>
        public static T SetRecyclable<T>(this T t) where T : Tween => t;
        public static T SetRecyclable<T>(this T t, bool recyclable) where T : Tween => t;
        public static T SetSpeedBased<T>(this T t) where T : Tween => t;
        public static T SetSpeedBased<T>(this T t, bool isSpeedBased) where T : Tween => t;
        public static T SetInverted<T>(this T t) where T : Tween { t.isBackwards = true; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
        public static T OnKill<T>(this T t, TweenCallback action) where T : Tween { t.onKill = action; return t; }
        public static T OnPlay<T>(this T t, TweenCallback action) where T : Tween { t.onPlay = action; return t; }
        public static T OnPause<T>(this T t, TweenCallback action) where T : Tween { t.onPause = action; return t; }
        public static T OnStart<T>(this T t, TweenCallback action) where T : Tween { t.onStart = action; return t; }
        public static T OnRewind<T>(this T t, TweenCallback action) where T : Tween { t.onRewind = action; return t; }
        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween { t.onUpdate = action; return t; }
        public static T OnStepComplete<T>(this T t, TweenCallback action) where T : Tween { t.onStepComplete = action; return t; }
        public static T From<T>(this T t) where T : Tweener { MarkFrom(t, false); return t; }
        public static T From<T>(this T t, bool isRelative) where T : Tweener { MarkFrom(t, isRelative); return t; }
        /// <summary>
        /// setImmediately and isRelative are ignored here, while DOTween applies the from value at
        /// once by default and can treat it as relative.
        /// </summary>
        public static TweenerCore<float> From(this TweenerCore<float> t, float fromValue, bool setImmediately = true, bool isRelative = false) { t.SetFromValue(fromValue); return t; }
        public static TweenerCore<Vector3> From(this TweenerCore<Vector3> t, Vector3 fromValue, bool setImmediately = true, bool isRelative = false) { t.SetFromValue(fromValue); return t; }
        public static TweenerCore<Color> From(this TweenerCore<Color> t, Color fromValue, bool setImmediately = true, bool isRelative = false) { t.SetFromValue(fromValue); return t; }
        private static void MarkFrom(Tweener t, bool relative)
        {
            // A tweener of any other value type falls through without being marked, whereas
            // DOTween supports From on all tweener types.
            switch (t)
            {
                case TweenerCore<float> f: f.SetFrom(relative); break;
                case TweenerCore<Vector3> v: v.SetFrom(relative); break;
                case TweenerCore<Vector2> v2: v2.SetFrom(relative); break;
                case TweenerCore<Color> c: c.SetFrom(relative); break;
                case TweenerCore<Quaternion> q: q.SetFrom(relative); break;
            }
        }

        public static Sequence Append(this Sequence s, Tween t) { s.AddAppend(t); return s; }
        public static Sequence Prepend(this Sequence s, Tween t) { s.AddPrepend(t); return s; }
        public static Sequence Join(this Sequence s, Tween t) { s.AddJoin(t); return s; }
        public static Sequence Insert(this Sequence s, float atPosition, Tween t) { s.Add(t, atPosition); return s; }
        public static Sequence AppendInterval(this Sequence s, float interval) { s.AddInterval(interval); return s; }
        public static Sequence PrependInterval(this Sequence s, float interval) { s.AddPrepend(new IntervalTween(interval)); return s; }
        public static Sequence AppendCallback(this Sequence s, TweenCallback callback) { s.AddCallback(callback, null); return s; }
        public static Sequence PrependCallback(this Sequence s, TweenCallback callback) { s.AddCallback(callback, 0f); return s; }
        public static Sequence InsertCallback(this Sequence s, float atPosition, TweenCallback callback) { s.AddCallback(callback, atPosition); return s; }
    }

    public enum LinkBehaviour { PauseOnDisable = 0, PauseOnDisablePlayOnEnable = 1, PauseOnDisableRestartOnEnable = 2, PlayOnEnable = 3, RestartOnEnable = 4, KillOnDisable = 5, KillOnDestroy = 6, CompleteOnDisable = 7, CompleteAndKillOnDisable = 8, RewindOnDisable = 9, RewindAndKillOnDisable = 10 }

    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false)
        {
            if (t == null) return;
            if (t is Sequence s) { if (complete) s.KillInternal(true); s.KillChildren(false); }
            t.KillInternal(complete);
        }
        public static void Complete(this Tween t) => Complete(t, false);
        public static void Complete(this Tween t, bool withCallbacks)
        {
            if (t == null || !t.m_Active || t.m_Complete) return;
            t.EnsureStarted();
            t.Advance(float.MaxValue / 4f);
        }
        public static T Play<T>(this T t) where T : Tween { if (t != null) { t.m_Playing = true; } return t; }
        public static T Pause<T>(this T t) where T : Tween { if (t != null && t.m_Playing) { t.m_Playing = false; t.onPause?.Invoke(); } return t; }
        public static void TogglePause(this Tween t) { if (t != null) t.m_Playing = !t.m_Playing; }
        public static void Restart(this Tween t, bool includeDelay = true, float changeDelayTo = -1)
        {
            if (t == null) return;
            if (changeDelayTo >= 0) t.m_Delay = changeDelayTo;
            t.m_DelayElapsed = includeDelay ? 0f : t.m_Delay;
            t.m_Position = 0f; t.m_CompletedLoops = 0; t.m_Complete = false; t.m_Playing = true;
            if (t.m_Started) t.Apply(0f, false);
        }
        public static void Rewind(this Tween t, bool includeDelay = true)
        {
            if (t == null) return;
            t.m_Position = 0f; t.m_CompletedLoops = 0; t.m_Complete = false; t.m_Playing = false;
            if (includeDelay) t.m_DelayElapsed = 0f;
            if (t.m_Started) t.Apply(0f, false);
            t.onRewind?.Invoke();
        }
        public static void Goto(this Tween t, float to, bool andPlay = false)
        {
            if (t == null) return;
            t.EnsureStarted();
            t.m_DelayElapsed = t.m_Delay;
            t.m_Position = 0f; t.m_CompletedLoops = 0; t.m_Complete = false;
            t.m_Playing = true;
            t.Advance(to);
            t.m_Playing = andPlay;
        }
        public static void PlayForward(this Tween t) => t?.Play();
        /// <summary>
        /// DOTween plays the tween in reverse; this stub only resumes it forward.
        /// </summary>
        public static void PlayBackwards(this Tween t) => t?.Play();
        /// <summary>
        /// DOTween plays the tween backwards smoothly to its start; this stub jumps to the start at
        /// once and pauses, as Rewind does.
        /// </summary>
        public static void SmoothRewind(this Tween t) => t?.Rewind();
        public static void ManualUpdate(this Tween t, float deltaTime, float unscaledDeltaTime) => t?.Advance(t.m_Unscaled ? unscaledDeltaTime : deltaTime);

        public static Task AsyncWaitForCompletion(this Tween t)
        {
            var tcs = new TaskCompletionSource<bool>();
            if (t == null || !t.m_Active || t.m_Complete) { tcs.TrySetResult(true); return tcs.Task; }
            PlayerLoopRunner.AddPoller(() =>
            {
                if (!t.m_Active || t.m_Complete) { tcs.TrySetResult(true); return false; }
                return true;
            });
            return tcs.Task;
        }
        public static Task AsyncWaitForKill(this Tween t)
        {
            var tcs = new TaskCompletionSource<bool>();
            PlayerLoopRunner.AddPoller(() =>
            {
                if (t == null || !t.m_Active) { tcs.TrySetResult(true); return false; }
                return true;
            });
            return tcs.Task;
        }
        public static CustomYieldInstruction WaitForCompletion(this Tween t) => new WaitUntil(() => t == null || !t.m_Active || t.m_Complete);
        public static CustomYieldInstruction WaitForKill(this Tween t) => new WaitUntil(() => t == null || !t.m_Active);
    }

    public static class DOTweenAsyncExtensions
    {
        public static UniTask ToUniTask(this Tween t, TweenCancelBehaviour cancelBehaviour = TweenCancelBehaviour.Kill, System.Threading.CancellationToken cancellationToken = default)
        {
            if (cancellationToken.CanBeCanceled)
                cancellationToken.Register(() => { if (cancelBehaviour != TweenCancelBehaviour.CancelAwait) t.Kill(cancelBehaviour == TweenCancelBehaviour.Complete); });
            return t.AsyncWaitForCompletion().AsUniTask();
        }
        public static UniTask.Awaiter GetAwaiter(this Tween t) => t.ToUniTask().GetAwaiter();
        public static UniTask WithCancellation(this Tween t, System.Threading.CancellationToken cancellationToken) => t.ToUniTask(TweenCancelBehaviour.Kill, cancellationToken);
    }

    public enum TweenCancelBehaviour { Kill = 0, KillWithCompleteCallback = 1, Complete = 2, CompleteWithSequenceCallback = 3, CancelAwait = 4, KillAndCancelAwait = 5 }

    public static class ShortcutExtensions
    {
        private static T Bind<T>(T t, object target) where T : Tween { t.target = target; return t; }

        /// <summary>
        /// The snapping argument is ignored here and in the other shortcuts, whereas DOTween rounds
        /// the values to whole numbers when it is true.
        /// </summary>
        public static TweenerCore<Vector3> DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) => Bind(DOTween.To(() => target.position, v => target.position = v, endValue, duration), target);
        public static TweenerCore<Vector3> DOMoveX(this Transform target, float endValue, float duration, bool snapping = false) => Bind(DOTween.To(() => target.position, v => target.position = v, target.position.WithAxis(0, endValue), duration), target);
        public static TweenerCore<Vector3> DOMoveY(this Transform target, float endValue, float duration, bool snapping = false) => Bind(DOTween.To(() => target.position, v => target.position = v, target.position.WithAxis(1, endValue), duration), target);
        public static TweenerCore<Vector3> DOMoveZ(this Transform target, float endValue, float duration, bool snapping = false) => Bind(DOTween.To(() => target.position, v => target.position = v, target.position.WithAxis(2, endValue), duration), target);
        public static TweenerCore<Vector3> DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) => Bind(DOTween.To(() => target.localPosition, v => target.localPosition = v, endValue, duration), target);
        public static TweenerCore<Vector3> DOLocalMoveX(this Transform target, float endValue, float duration, bool snapping = false) => Bind(DOTween.To(() => target.localPosition, v => target.localPosition = v, target.localPosition.WithAxis(0, endValue), duration), target);
        public static TweenerCore<Vector3> DOLocalMoveY(this Transform target, float endValue, float duration, bool snapping = false) => Bind(DOTween.To(() => target.localPosition, v => target.localPosition = v, target.localPosition.WithAxis(1, endValue), duration), target);
        public static TweenerCore<Vector3> DOLocalMoveZ(this Transform target, float endValue, float duration, bool snapping = false) => Bind(DOTween.To(() => target.localPosition, v => target.localPosition = v, target.localPosition.WithAxis(2, endValue), duration), target);
        public static TweenerCore<Vector3> DOScale(this Transform target, Vector3 endValue, float duration) => Bind(DOTween.To(() => target.localScale, v => target.localScale = v, endValue, duration), target);
        public static TweenerCore<Vector3> DOScale(this Transform target, float endValue, float duration) => target.DOScale(Vector3.one * endValue, duration);
        public static TweenerCore<Vector3> DOScaleX(this Transform target, float endValue, float duration) => Bind(DOTween.To(() => target.localScale, v => target.localScale = v, target.localScale.WithAxis(0, endValue), duration), target);
        public static TweenerCore<Vector3> DOScaleY(this Transform target, float endValue, float duration) => Bind(DOTween.To(() => target.localScale, v => target.localScale = v, target.localScale.WithAxis(1, endValue), duration), target);
        /// <summary>
        /// The RotateMode argument is ignored, so full turns beyond 360 degrees and additive
        /// rotation that DOTween offers are not reproduced.
        /// </summary>
        public static TweenerCore<Quaternion> DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast) => Bind(DOTween.To(() => target.rotation, v => target.rotation = v, endValue, duration), target);
        public static TweenerCore<Quaternion> DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast) => Bind(DOTween.To(() => target.localRotation, v => target.localRotation = v, endValue, duration), target);
        public static TweenerCore<Quaternion> DORotateQuaternion(this Transform target, Quaternion endValue, float duration) => Bind(DOTween.To(() => target.rotation, v => target.rotation = v, endValue.eulerAngles, duration), target);
        public static TweenerCore<Quaternion> DOLocalRotateQuaternion(this Transform target, Quaternion endValue, float duration) => Bind(DOTween.To(() => target.localRotation, v => target.localRotation = v, endValue.eulerAngles, duration), target);
        /// <summary>
        /// Elasticity is ignored, and the motion is a damped sine rather than DOTween's punch path.
        /// </summary>
        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
        {
            var start = target.localScale;
            return Bind(DOVirtual.Float(0f, 1f, duration, f => { if (target != null) target.localScale = start + punch * Mathf.Sin(f * Mathf.PI * Mathf.Max(1, vibrato) / 2f) * (1f - f); }), target);
        }
        public static Tweener DOShakePosition(this Transform target, float duration, float strength = 1f, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true)
        {
            var start = target.localPosition;
            return Bind(DOVirtual.Float(0f, 1f, duration, f => { if (target != null) target.localPosition = f >= 1f ? start : start + UnityEngine.Random.insideUnitSphere * strength * (fadeOut ? 1f - f : 1f); }), target);
        }
        public static TweenerCore<Vector2> DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false) => Bind(DOTween.To(() => target.anchoredPosition, v => target.anchoredPosition = v, endValue, duration), target);
        public static TweenerCore<Vector2> DOAnchorPosX(this RectTransform target, float endValue, float duration, bool snapping = false) => Bind(DOTween.To(() => target.anchoredPosition, v => target.anchoredPosition = v, new Vector2(endValue, target.anchoredPosition.y), duration), target);
        public static TweenerCore<Vector2> DOAnchorPosY(this RectTransform target, float endValue, float duration, bool snapping = false) => Bind(DOTween.To(() => target.anchoredPosition, v => target.anchoredPosition = v, new Vector2(target.anchoredPosition.x, endValue), duration), target);
        public static TweenerCore<Vector2> DOSizeDelta(this RectTransform target, Vector2 endValue, float duration, bool snapping = false) => Bind(DOTween.To(() => target.sizeDelta, v => target.sizeDelta = v, endValue, duration), target);

        public static TweenerCore<float> DOFade(this CanvasGroup target, float endValue, float duration) => Bind(DOTween.To(() => target.alpha, v => target.alpha = v, endValue, duration), target);
        public static TweenerCore<Color> DOFade(this Graphic target, float endValue, float duration) => Bind(DOTween.ToAlpha(() => target.color, v => target.color = v, endValue, duration), target);
        public static TweenerCore<Color> DOColor(this Graphic target, Color endValue, float duration) => Bind(DOTween.To(() => target.color, v => target.color = v, endValue, duration), target);
        public static TweenerCore<float> DOFillAmount(this Image target, float endValue, float duration) => Bind(DOTween.To(() => target.fillAmount, v => target.fillAmount = v, endValue, duration), target);
        public static TweenerCore<float> DOValue(this Slider target, float endValue, float duration, bool snapping = false) => Bind(DOTween.To(() => target.value, v => target.value = v, endValue, duration), target);
        public static TweenerCore<Color> DOFade(this Material target, float endValue, float duration) => Bind(DOTween.ToAlpha(() => target.color, v => target.color = v, endValue, duration), target);
        public static TweenerCore<Color> DOFade(this Material target, float endValue, string property, float duration) => Bind(DOTween.ToAlpha(() => target.GetColor(property), v => target.SetColor(property, v), endValue, duration), target);
        public static TweenerCore<Color> DOColor(this Material target, Color endValue, float duration) => Bind(DOTween.To(() => target.color, v => target.color = v, endValue, duration), target);
        public static TweenerCore<Color> DOColor(this Material target, Color endValue, string property, float duration) => Bind(DOTween.To(() => target.GetColor(property), v => target.SetColor(property, v), endValue, duration), target);
        public static TweenerCore<float> DOFloat(this Material target, float endValue, string property, float duration) => Bind(DOTween.To(() => target.GetFloat(property), v => target.SetFloat(property, v), endValue, duration), target);
        public static TweenerCore<float> DOFloat(this Material target, float endValue, int propertyID, float duration) => Bind(DOTween.To(() => target.GetFloat(propertyID), v => target.SetFloat(propertyID, v), endValue, duration), target);
        public static TweenerCore<float> DOFieldOfView(this Camera target, float endValue, float duration) => Bind(DOTween.To(() => target.fieldOfView, v => target.fieldOfView = v, endValue, duration), target);
        public static TweenerCore<float> DOOrthoSize(this Camera target, float endValue, float duration) => Bind(DOTween.To(() => target.orthographicSize, v => target.orthographicSize = v, endValue, duration), target);
        public static TweenerCore<Color> DOFade(this TMP_Text target, float endValue, float duration) => Bind(DOTween.ToAlpha(() => target.color, v => target.color = v, endValue, duration), target);
        public static TweenerCore<Color> DOColor(this TMP_Text target, Color endValue, float duration) => Bind(DOTween.To(() => target.color, v => target.color = v, endValue, duration), target);

        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);
        public static int DOKill(this Material target, bool complete = false) => DOTween.Kill(target, complete);
        public static int DOComplete(this Component target, bool withCallbacks = false) => DOTween.Complete(target, withCallbacks);
        public static int DOPause(this Component target) => DOTween.Pause(target);
        public static int DOPlay(this Component target) => DOTween.Play(target);

        private static Vector3 WithAxis(this Vector3 v, int axis, float value) { v[axis] = value; return v; }
    }
}
