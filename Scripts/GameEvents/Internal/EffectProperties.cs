using UnityEngine;

namespace GameEvents.Internal
{
    /// <summary>
    /// Component attached to all effect prefabs to save their properties for lookup and spawning.
    /// </summary>
    public class EffectProperties : MonoBehaviour
    {
        /// <summary>
        /// Center or Bottom of the target's bounds.
        /// </summary>
        [Tooltip("Where to spawn the effect relative to the target object's bounds.")]
        public PlacementMode Placement = PlacementMode.Center;

        /// <summary>
        /// Leave false for looping effects that are removed explicitly.
        /// </summary>
        [Tooltip("If true, effect auto-cleans up after particle system finishes (for one-shot effects like explosions).")]
        public bool AutoCleanup = false;

        /// <summary>
        /// When false the prefab keeps its authored scale whatever the target's size.
        /// </summary>
        [Tooltip("If true, scale effect to match target object bounds. If false, use prefab's original scale.")]
        public bool ScaleToTarget = true;

        public enum PlacementMode
        {
            Center,
            Bottom
        }
    }
}
