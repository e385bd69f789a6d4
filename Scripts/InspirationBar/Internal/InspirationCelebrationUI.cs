/*
 * Plays a level-up celebration in three independent parts: a two-stage scale punch on this
 * transform, a one-shot sound chosen by level, and a particle burst tinted and sized by level.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace InspirationBar.Internal
{
    /// <summary>
    /// Plays juicy animations when the inspiration level increases.
    /// </summary>
    public class InspirationCelebrationUI : MonoBehaviour
    {
        [SerializeField] private List<AudioClip> levelUpSounds;
        [SerializeField] private ParticleSystem levelUpParticles;
        [SerializeField] private float scalePunchAmount = 1.15f;
        [SerializeField] private float scalePunchDuration = 0.25f;

        public void PlayLevelUp(int level)
        {
            // Stops any punch still running from an earlier level-up, so the new punch restarts
            // instead of fighting it.
            transform.DOKill();
            // Each half takes half of scalePunchDuration. With the defaults the scale rises to
            // 1.15 over 0.125 s, then bounces back to 1 over 0.125 s.
            transform.DOScale(scalePunchAmount, scalePunchDuration * 0.5f)
                .SetEase(Ease.OutQuad)
                .OnComplete(() => transform.DOScale(1f, scalePunchDuration * 0.5f).SetEase(Ease.OutBounce));

            if (levelUpSounds != null && levelUpSounds.Count > 0)
            {
                // The modulo cycles through the clips; with three clips, level 4 plays clip 1.
                AudioClip clip = levelUpSounds[level % levelUpSounds.Count];
                if (clip != null)
                    Singleton<AudioManager>.Obj?.Sources.PlayOneShotFaded(clip, 1f, 0.5f);
            }

            if (levelUpParticles != null)
            {
                ParticleSystem.MainModule main = levelUpParticles.main;
                // Levels is indexed directly by level, so level must be a valid index. Particle
                // size grows 10% per level, so level 3 gives 1.3.
                main.startColor = InspirationLevelSystem.Levels[level].ProgressColor;
                main.startSizeMultiplier = 1f + level * 0.1f;
                levelUpParticles.Play();
            }
        }

        public void KillTweens() => transform.DOKill();
    }
}
