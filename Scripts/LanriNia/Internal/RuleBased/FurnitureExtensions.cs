/*
 * Decides from the ObjectType on a furniture object's PelnoRoObj whether things may stand on it,
 * and if so moves an object onto its top face. TryPlaceOnSurface runs the type check first, then
 * walks the points from GetGridPositions(0) in order. The PlacementTracker holds occupancy per
 * furniture, and each success is recorded in it, so later calls see earlier objects.
 */
using LanriNia;
using System.Linq;
using UnityEngine;
using Utils;

namespace LanriNia.Internal.RuleBased
{
    public static class FurnitureExtensions
    {
        public static bool CanPlaceOnTopOf(this GameObject furniture)
        {
            // The null-conditional chain gives null when the component or its AIVisualObject is
            // missing, and the nullable overload then returns false.
            var objectType = furniture.GetComponent<global::LanriNia.PelnoRoObj>()?.AIVisualObject?.ObjectType;
            return objectType.CanPlaceOnTopOf();
        }

        private static bool CanPlaceOnTopOf(this ObjectType? objectType)
        {
            // A null type matches none of the patterns, so an object without a type is never a
            // surface.
            return objectType
                is ObjectType.Table
                or ObjectType.Desk
                or ObjectType.Bed
                or ObjectType.Counter
                or ObjectType.Shelf
                or ObjectType.Cabinet
                or ObjectType.Dresser
                or ObjectType.Nightstand;
        }

        public static bool TryPlaceOnSurface(this GameObject furniture, GameObject obj, PlacementTracker tracker)
        {
            if (CanPlaceOnTopOf(furniture) == false)
                return false;

            Bounds furnitureBounds = furniture.Bounds();
            Bounds objBounds = obj.Bounds();

            System.Collections.Generic.List<Vector3> positions = furnitureBounds.GetGridPositions(0);

            for (int i = 0; i < positions.Count; i++)
            {
                Vector3 pos = positions[i];
                // Y is the furniture's top, and obj's transform position, not its bounds bottom,
                // is set to this point on success.
                Vector3 newSustainedPosition = new Vector3(pos.x, furnitureBounds.max.y, pos.z);
                Bounds newObjBounds = new Bounds(newSustainedPosition, objBounds.size);
                // Only the center is tested, so an object wider than the furniture can still pass.
                bool fitsInFurniture = furnitureBounds.Contains(newObjBounds.center);
                bool noOverlap = tracker.CanPlaceOnSurface(furniture, newObjBounds);
                if (fitsInFurniture && noOverlap)
                {
                    obj.transform.position = newSustainedPosition;
                    // Recording the bounds makes later calls for the same furniture treat this
                    // spot as taken.
                    tracker.AddSurfaceObject(furniture, newObjBounds);
                    return true;
                }
            }

            // Reached when no grid point passes both tests, leaving obj where it was.
            return false;
        }
    }
}
