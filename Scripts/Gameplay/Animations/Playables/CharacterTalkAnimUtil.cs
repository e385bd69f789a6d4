/*
 * Forwards talk and listen requests to the CharacterAnimationPlayer on a character or its
 * children, and does nothing when either one is missing. The Component overloads pass on the
 * component's gameObject.
 */
using UnityEngine;

namespace Gameplay.Animations.Playables
{
    /// <summary>
    /// Talking and listening animation helpers shared by every character.
    /// </summary>
    public static class CharacterTalkAnimUtil
    {
        public static void SetTalking(this GameObject character, bool talking, string style = null)
        {
            if (character == null) return;

            var player = character.GetComponentInChildren<CharacterAnimationPlayer>();
            if (player == null) return;

            // StopTalking uses its default fade here, and a seated character moves into a
            // sitting-idle loop instead.
            if (talking) player.PlayTalking(style);
            else player.StopTalking();
        }

        public static void SetTalking(this Component character, bool talking, string style = null)
            => SetTalking(character == null ? null : character.gameObject, talking, style);

        public static void SetListening(GameObject character, bool listening, string variant = null)
        {
            if (character == null) return;

            var player = character.GetComponentInChildren<CharacterAnimationPlayer>();
            if (player == null) return;

            // Both calls do nothing unless the Sitting parameter is set, so a standing character
            // is left as it is.
            if (listening) player.PlayListening(variant);
            else player.StopListening();
        }

        public static void SetListening(Component character, bool listening, string variant = null)
            => SetListening(character == null ? null : character.gameObject, listening, variant);
    }
}
