/*
 * Describes a scene as a room name plus lists of item, character and furnishing IDs. Each field
 * carries a Description attribute whose text sets its counts and ID format. The lists are also
 * marked with TreatAsID. The class stores plain public fields and runs no code of its own.
 */
using System.Collections.Generic;
using System.ComponentModel;
using PelnoRo;

namespace LanriNia
{
    public class AICast
    {
        [Description("The name of the room the game is set in")]
        public string RoomName;

        /// <summary>
        /// The count limits and lowercase-underscore ID format here are only described in text;
        /// nothing in this class checks or enforces them.
        /// </summary>
        [Description("List of the carriable items in the scene. Typically 5-10 items is ideal, max 15. Only include items directly relevant to the story - quality over quantity. Each name must be a simple ID: all lowercase, underscores instead of spaces (e.g. 'plasma_cutter', 'emergency_repair_kit').")]
        [TreatAsID]
        public List<string> ItemsInScene;

        [Description("List of the characters in the scene. Typically 1-3 characters is ideal, max 4. Each entry must be a single individual character - never a group, pack, flock, pair, or collection. Bad examples: 'group_of_cats', 'the_bandits', 'wolf_pack'. Good examples: 'orange_tabby_cat', 'bandit_leader', 'grey_wolf'. Each name must be a simple ID: all lowercase, underscores instead of spaces.")]
        [TreatAsID]
        public List<string> CharactersInScene;

        /// <summary>
        /// This text is a const because attribute arguments must be compile-time constants, which
        /// lets Furnishings use it in its Description attribute.
        /// </summary>
        public const string FurnishingsDescription = "List of the indoor objects, furnishings, and decorations placed in the scene. Typically 8-12 items is ideal, max 15. Each entry must be a single individual object (or a stack/collection of objects is permitted if it's not seating, no sets of chair!) - never a set, pair, collection, or group. Bad examples: 'set of chairs', 'pair of lamps', 'dining set'. Good examples: 'wooden_chair', 'brass_lamp', 'oil_painting'. Objects will be duplicated to form a set later.\nAlso, do not include the room itself, or other structures that have room inside them (like chambers, houses, closets, etc). This list is only for objects strictly within the room.\nEach name must be a simple ID: all lowercase, underscores instead of spaces.";

        [Description(FurnishingsDescription)]
        [TreatAsID]
        public List<string> Furnishings;
    }
}
