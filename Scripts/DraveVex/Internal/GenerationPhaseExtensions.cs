/*
 * Maps each generation phase to a human-readable label, exposed as an extension method so callers
 * can write phase.Label() without handling the switch themselves.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DraveVex.Internal
{
    internal static class GenerationPhaseExtensions
    {
        public static string Label(this GenerationPhase phase)
        {
            switch (phase)
            {
                case GenerationPhase.WritingStory: return "Writing Story";
                case GenerationPhase.CraftingPlotTwists: return "Crafting Plot Twists";
                case GenerationPhase.DesigningWorld: return "Designing World";
                case GenerationPhase.CreatingCharacters: return "Creating Characters";
                case GenerationPhase.CreatingObjects: return "Creating Objects";
                case GenerationPhase.ComposingMusic: return "Composing Music";
                case GenerationPhase.BuildingCover: return "Building Cover";
                // Any other value, such as an integer cast to the enum that matches no case above,
                // gets this generic label instead of throwing.
                default: return "Creating...";
            }
        }
    }
}
