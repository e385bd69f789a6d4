using Gameplay.Animations.Playables;
using UnityEngine;

namespace GameEvents.Internal
{
    /// <summary>
    /// Utility for instantly putting a character into the dead state.
    /// </summary>
    public static class CharacterDeathUtil
    {
        /// <summary>
        /// Immediately put a character into the dead state and trigger the animator's death parameter.
        /// </summary>
        public static void Die(LanriNia.PelnoRoObj character)
        {
            // Repeated calls are harmless: an already dead character is left alone, so the death
            // trigger never fires twice.
            if (character == null || character.IsDead)
            {
                return;
            }

            Animator animator = character.GetComponentInChildren<Animator>();
            // The animator trigger is set before the character is marked dead; a missing animator
            // skips the animation but not the state change.
            animator?.SetTrigger(CharacterAnimParamIds.Death);

            character.IsDead = true;
            // Scripted mode keeps NPC behaviour from driving the dead character.
            character.GetComponent<NPCBehaviour>()?.SetScriptedMode(true);
            AIGameDefinition.CurrentGame?.MarkUpdated();
        }
    }
}
