/*
 * Plays an open sound each time its GameObject is enabled in play mode. An optional one-time skip
 * covers panels that are already active at scene load, and an optional throttle guards against
 * rapid toggling. The clip and volume come from a per-component override clip, or else from the
 * assigned or shared ScreenOpenFXConfig. PlayOpenSoundManual makes the same choice and applies the
 * same throttle on demand.
 */
using UnityEngine;

namespace UI.ScreenFX
{
    /// <summary>
    /// UI Toolkit panel open SFX. Put on a MonoBehaviour whose OnEnable runs when that panel becomes active.
    /// One config: Resources/ScreenOpenFXConfig.
    /// </summary>
    public class ScreenOpenFX : MonoBehaviour
    {
        [Tooltip("Null uses ScreenOpenFXConfig.Default from Resources.")]
        [SerializeField] private ScreenOpenFXConfig configOverride;

        [Tooltip("If set, this clip plays instead of the config OpenSound.")]
        [SerializeField] private AudioClip openSoundOverride;

        [Tooltip("Volume when using Open Sound Override; ignored when override is null.")]
        [SerializeField, Range(0f, 1f)] private float overrideVolume = 0.55f;

        [Tooltip("Skip exactly one OnEnable. Use when this panel starts active at scene load so you do not hear SFX on startup; leave off when the panel starts inactive (first OnEnable is the real open).")]
        [SerializeField] private bool skipFirstEnable;

        [Tooltip("Ignore rapid enable/disable flicker (seconds). 0 = no throttle.")]
        [SerializeField] private float minSecondsBetweenPlays;

        /// <summary>
        /// Set once the first enable has been skipped and never reset, so every later enable
        /// reaches the play logic.
        /// </summary>
        private bool consumedInitialSkip;
        /// <summary>
        /// Starting far in the past lets the first play pass any throttle shorter than 999 seconds.
        /// </summary>
        private float lastPlayUnscaledTime = -999f;

        /// <summary>
        /// Falls back to the shared Resources config when no override is assigned.
        /// </summary>
        private ScreenOpenFXConfig Cfg => configOverride ?? ScreenOpenFXConfig.Default;

        /// <summary>Assign a per-panel config if you use more than one ScreenOpenFX in-scene.</summary>
        public void SetConfig(ScreenOpenFXConfig config) => configOverride = config;

        private void OnEnable()
        {
            if (!Application.isPlaying)
                return;

            if (skipFirstEnable && !consumedInitialSkip)
            {
                consumedInitialSkip = true;
                return;
            }

            var clip = openSoundOverride != null ? openSoundOverride : Cfg.OpenSound;
            if (clip == null)
                return;

            // Unscaled time keeps the throttle running while the game is paused. With a 0.5 s
            // limit, an open at 10.0 plays, one at 10.3 is dropped, and one at 10.6 plays.
            if (minSecondsBetweenPlays > 0f &&
                Time.unscaledTime - lastPlayUnscaledTime < minSecondsBetweenPlays)
                return;

            // The override volume applies only together with the override clip, so the clip and
            // its volume always come from the same source.
            float vol = openSoundOverride != null ? overrideVolume : Cfg.OpenVolume;
            // The timestamp updates only after the clip and throttle checks pass, so dropped opens
            // do not extend the throttle window.
            lastPlayUnscaledTime = Time.unscaledTime;
            AudioManager.Obj?.Sources?.PlayOneShotFaded(clip, vol, 0f);
        }

        /// <summary>Plays the open sound on demand, honouring the same throttle as OnEnable.</summary>
        public void PlayOpenSoundManual()
        {
            // Unlike OnEnable, this ignores skipFirstEnable and leaves that skip unconsumed.
            if (!Application.isPlaying)
                return;
            var clip = openSoundOverride != null ? openSoundOverride : Cfg.OpenSound;
            if (clip == null)
                return;
            if (minSecondsBetweenPlays > 0f &&
                Time.unscaledTime - lastPlayUnscaledTime < minSecondsBetweenPlays)
                return;
            lastPlayUnscaledTime = Time.unscaledTime;
            float vol = openSoundOverride != null ? overrideVolume : Cfg.OpenVolume;
            AudioManager.Obj?.Sources?.PlayOneShotFaded(clip, vol, 0f);
        }
    }
}
