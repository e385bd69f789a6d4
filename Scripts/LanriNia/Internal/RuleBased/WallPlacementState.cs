using System.Collections.Generic;

namespace LanriNia.Internal.RuleBased
{
    /// <summary>
    /// Tracks placement state on walls - both open space and mutable objects per wall.
    /// </summary>
    public class WallPlacementState
    {
        /// <summary>
        /// Open/usable space on each wall (index -> list of FloatRanges).
        /// Restricts where objects can be placed.
        /// </summary>
        public Dictionary<int, List<FloatRange>> OpenSpaces;

        // Mutable object tracking
        // Nested dictionary: [ObjectType][WallIndex] -> [list of StartX positions]
        // Enables efficient counting of same-type objects per wall.
        public Dictionary<ObjectType, Dictionary<int, List<float>>> PlacedOnWalls;

        /// <summary>
        /// Both dictionaries are stored by reference, so changes made through this state are seen
        /// by whoever supplied them.
        /// </summary>
        public WallPlacementState(Dictionary<int, List<FloatRange>> openSpaces,
            Dictionary<ObjectType, Dictionary<int, List<float>>> placedOnWalls)
        {
            // No null check is done here. Readers must handle a null dictionary or a wall index
            // that has no entry.
            OpenSpaces = openSpaces;
            PlacedOnWalls = placedOnWalls;
        }
    }
}
