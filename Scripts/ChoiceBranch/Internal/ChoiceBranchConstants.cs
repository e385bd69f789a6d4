using UnityEngine;
using UnityEngine.UIElements;

namespace ChoiceBranch.Internal
{
    // Tint, alpha, and timing constants for the choice branch UI.
    internal static class ChoiceBranchConstants
    {
        // -- TIMING
        internal const float FadeDuration = 1f;                 // panel fade in/out

        /// <summary>
        /// The values below set reveal, pulse hold and selection pulse count and period in seconds.
        /// </summary>
        internal const float RevealDuration = 0.5f;
        internal const float PulseHoldDuration = 1.6f;
        internal const float SelectPulseCount = 2f;
        internal const float SelectPulsePeriod = 0.5f;

        // -- TINTS
        internal static readonly Color HeavyDarkTint = new Color(0f, 0f, 0f, 0.85f);   // non-selected zones
        /// <summary>
        /// Lighter darkening than HeavyDarkTint, for zones that are not chosen yet.
        /// </summary>
        internal static readonly Color DarkTint = new Color(0f, 0f, 0f, 0.6f);
        internal static readonly Color ClearTint = new Color(0f, 0f, 0f, 0f);          // clean selected state

        /// <summary>
        /// Brighten effect strength and opacity used on the selected zone.
        /// </summary>
        internal const float BrightenBoost = 1.6f;
        internal const float BrightenAlpha = 0.5f;

        // -- FEATHERS
        internal const float TightFeather = 0.04f;              // hard edges between choice zones

        // Sets the per-zone darken tint
        internal static void SetZoneTint(VisualElement zone, Color tint)
        {
            // Tint multiplies the zone's feather texture; alpha 0 leaves the zone without tint.
            zone.style.unityBackgroundImageTintColor = tint;
        }
    }
}
