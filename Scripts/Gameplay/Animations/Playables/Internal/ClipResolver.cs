using UnityEngine;

namespace Gameplay.Animations.Playables.Internal
{
    /// <summary>
    /// Picks a clip from an AnimationBank based on a state and a variant name.
    /// A named variant that doesn't exist resolves to null and is logged.
    /// </summary>
    internal static class ClipResolver
    {
        public static AnimationClip Resolve(AnimationBank bank, AnimState state, string variant, string owner)
        {
            // A null or empty variant means "no variant" and returns null without logging.
            if (bank == null || string.IsNullOrEmpty(variant)) return null;
            AnimationClip clip = bank.TryGetVariantClip(state, variant);
            // Only a variant name that was given but not found gets logged.
            if (clip == null)
                Debug.Log($"[CharacterAnimationPlayer] Variant '{variant}' not found for {state} on {owner}");
            return clip;
        }

        public static string RandomVariantName(AnimationBank bank, AnimState state)
        {
            if (bank is null) return null;
            var entry = bank.GetStateEntry(state);
            // Null when the state has no entry or when Random yields nothing.
            return entry == null ? null : entry.variants.Random()?.name;
        }
    }
}
