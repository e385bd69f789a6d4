/*
 * Caches Animator.StringToHash ids for the character controller's parameters once, so callers pass
 * ints instead of hashing strings on every call.
 */
using UnityEngine;

namespace Gameplay.Animations.Playables
{
    /// <summary>
    /// Stable animator parameter hashes shared across Gameplay.
    /// </summary>
    public static class CharacterAnimParamIds
    {
        public static readonly int Walking = Animator.StringToHash("Walking");
        public static readonly int Forward = Animator.StringToHash("Forward");
        public static readonly int Turn = Animator.StringToHash("Turn");
        public static readonly int SpeedMultiplier = Animator.StringToHash("SpeedMultiplier");
        public static readonly int Sitting = Animator.StringToHash("Sitting");
        /// <summary>
        /// The field is Death, but the hashed name is Died, so the controller parameter has to be
        /// named Died.
        /// </summary>
        public static readonly int Death = Animator.StringToHash("Died");
    }
}
