using DG.Tweening;
using UnityEngine.Playables;

namespace Gameplay.Animations.Playables.Internal
{
    /// <summary>
    /// Tweens a value from 0 to 1 over the given duration with an in-out ease,
    /// handing each step to a caller-supplied apply step (writing playable
    /// weights, most often).
    ///
    /// It guards on the graph being valid so an apply step captured from
    /// stale state becomes a no-op instead of a crash; OnComplete still runs
    /// so any bookkeeping the caller hung off the done-callback happens.
    /// </summary>
    internal static class PlayableTween
    {
        public static Tween To(PlayableGraph graph, float duration, System.Action<float> apply, System.Action onComplete)
        {
            // Local holder for the tweened value; each call gets its own captured copy.
            float value = 0f;
            return DOTween.To(() => value,
                              x => { value = x; if (graph.IsValid()) apply(x); },
                              1f, duration)
                .SetEase(Ease.InOutQuad)
                .OnComplete(() => onComplete?.Invoke());
        }
    }
}
