// Stand-in for DOTween's audio shortcuts: fades an AudioSource's volume with the player loop.
using UnityEngine;


namespace DG.Tweening
{
    public static class AudioShortcutExtensions
    {
        public static TweenerCore<float> DOFade(this AudioSource target, float endValue, float duration) =>
            DOTween.To(() => target.volume, v => target.volume = v, endValue, duration).SetTarget(target);

        public static TweenerCore<float> DOPitch(this AudioSource target, float endValue, float duration) =>
            DOTween.To(() => target.pitch, v => target.pitch = v, endValue, duration).SetTarget(target);
    }
}
