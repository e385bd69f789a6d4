using UnityEngine;

namespace LanriNia.Internal.RuleBased
{
    internal static class WallObjectScooper
    {
        private const float ScoopMargin = 0.25f;

        /// <summary>
        /// Lifts a wall-mounted item so its bottom sits ScoopMargin above the floor piece's top.
        /// Embedded items and fixtures never move.
        /// </summary>
        public static bool TryScoop(
            global::LanriNia.PelnoRoObj wallObj,
            Bounds floorObjBounds,
            global::UnityRoom room)
        {
            if (wallObj?.AIVisualObject == null) return false;
            if (wallObj.AIVisualObject.ObjectMounting != ObjectMounting.OnWall) return false;
            if (wallObj.AIVisualObject.ObjectType.IsWallEmbedded()) return false;
            if (wallObj.AIVisualObject.ObjectType.IsFixture()) return false;

            Bounds wallBounds = wallObj.gameObject.Bounds();

            // First filter: must overlap the floor object in XZ — otherwise we have nothing to clear.
            if (!BoundsOverlapXZ(wallBounds, floorObjBounds)) return false;

            // Scoop fires whenever the floor object's clearance region (top + ScoopMargin)
            // crosses into the wall's Y range at all — TouchesFloor, or rising above the floor.
            // The required shift will be a few millimetres when they're barely touching, or
            // ScoopMargin + delta when the object stands on top of the wall.
            float desiredWallBottom = floorObjBounds.max.y + ScoopMargin;
            // Already clear by the margin, so nothing to do.
            if (wallBounds.min.y >= desiredWallBottom) return false;

            // Keeps the item's height. For a floor top at 1.0, the bottom moves to 1.25, and an
            // item 0.4 tall gets its centre at 1.45.
            float newWallCenterY = desiredWallBottom + wallBounds.extents.y;
            // A lift that would push the top past the room height is refused and the item stays
            // put.
            if (newWallCenterY + wallBounds.extents.y > room.Dimensions.y)
            {
                FloorPlacementDebug.ScoopFailed(wallObj, wallBounds, floorObjBounds);
                return false;
            }

            float shift = newWallCenterY - wallBounds.center.y;
            Bounds before = wallBounds;
            wallObj.transform.position = wallObj.transform.position.WithY(wallObj.transform.position.y + shift);
            Physics.SyncTransforms();
            FloorPlacementDebug.ScoopSuccess(wallObj, before, floorObjBounds, shift, ScoopMargin);
            return true;
        }

        public static bool BoundsOverlapXZ(Bounds a, Bounds b)
        {
            // Strict comparisons, so boxes that only touch faces do not count as overlapping.
            return a.min.x < b.max.x && a.max.x > b.min.x
                && a.min.z < b.max.z && a.max.z > b.min.z;
        }

        public static bool BoundsOverlapY(Bounds a, Bounds b)
        {
            return a.min.y < b.max.y && a.max.y > b.min.y;
        }
    }
}
