using UnityEngine;
using UnityEngine.Animations;

namespace Gameplay.Animations.Playables
{
    /// <summary>
    /// Wraps parameter set calls for characters' playable animator controller.
    /// </summary>
    public readonly struct CharacterAnimatorParams
    {
        private readonly AnimatorControllerPlayable playable;

        public CharacterAnimatorParams(AnimatorControllerPlayable playable)
        {
            this.playable = playable;
        }

        public void SetBool(int id, bool value) => playable.SetBool(id, value);
        public void SetInteger(int id, int value) => playable.SetInteger(id, value);
        public void SetFloat(int id, float value) => playable.SetFloat(id, value);
        public void SetTrigger(int id) => playable.SetTrigger(id);

        public bool GetBool(int id) => playable.GetBool(id);
        public float GetFloat(int id) => playable.GetFloat(id);
        public AnimatorStateInfo GetCurrentStateInfo(int layer) => playable.GetCurrentAnimatorStateInfo(layer);
        public bool IsInTransition(int layer) => playable.IsInTransition(layer);

        /// <summary>
        /// Moves the parameter toward target by deltaTime / dampTime of the remaining gap,
        /// or all the way when dampTime is zero or less.
        /// </summary>
        public void SmoothSetFloat(int id, float target, float dampTime, float deltaTime)
        {
            float value = playable.GetFloat(id);
            // Framerate-dependent step: with dampTime 0.2 and deltaTime 0.05 it closes a quarter
            // of the gap each call.
            float k = dampTime <= 0f ? 1f : Mathf.Clamp01(deltaTime / dampTime);
            playable.SetFloat(id, value + (target - value) * k);
        }

        /// <summary>
        /// Decays the parameter toward target at `speed` units/sec.
        /// Snaps exact once `|value - target| < threshold` to kill sub-epsilon tails.
        /// </summary>
        public bool DecayFloat(int id, float target, float speed, float threshold = 0.01f)
        {
            float value = playable.GetFloat(id);
            // Returns true once the value has settled on target, so callers can stop calling.
            if (Mathf.Abs(value - target) < threshold)
            {
                playable.SetFloat(id, target);
                return true;
            }
            // Reads the global Time.deltaTime, so it only gives the right rate when called once
            // per frame from Update.
            playable.SetFloat(id, Mathf.MoveTowards(value, target, speed * Time.deltaTime));
            return false;
        }
    }
}
