using UnityEngine;
using Cysharp.Threading.Tasks;
using static GameConfig;
using Utils;

namespace LanriNia.Internal.RuleBased
{
    /// <summary>
    /// Shared state for one placement run; the two sets hold the objects already placed and those
    /// still waiting.
    /// </summary>
    internal class PlacementContext
    {
        public UnityRoom Room;
        public Sections Sections;
        public System.Collections.Generic.HashSet<PelnoRoObj> PlacedObjects;
        public System.Collections.Generic.HashSet<PelnoRoObj> ToPlaceObjects;
        /// <summary>
        /// Computed once, when the context is built, so later NavMesh checks have a baseline region
        /// count to compare against.
        /// </summary>
        public int CachedDisconnectedRegionCount;
        public bool RandomOrdering;
        /// <summary>
        /// Optional per-object gate run after collision and NavMesh checks. Return true to accept, false to reject.
        /// Set to null to skip. Appropriate for story-critical content that must remain reachable.
        /// </summary>
        public System.Func<PlacementContext, PelnoRoObj, UniTask<bool>> PostPlacementValidator;

        public PlacementContext(UnityRoom room, Sections sections,
            System.Collections.Generic.HashSet<PelnoRoObj> placedObjects,
            System.Collections.Generic.HashSet<PelnoRoObj> toPlaceObjects,
            bool randomOrdering = false)
        {
            Room = room;
            Sections = sections;
            PlacedObjects = placedObjects;
            ToPlaceObjects = toPlaceObjects;
            // Reads the NavMesh as it stands now, so the context should be built after the NavMesh
            // is ready.
            CachedDisconnectedRegionCount = NavMeshUtil.GetDisconnectedRegionCount();
            RandomOrdering = randomOrdering;
        }
    }
}
