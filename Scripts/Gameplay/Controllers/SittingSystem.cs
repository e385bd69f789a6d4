using LanriNia;
using Cysharp.Threading.Tasks;
using Gameplay.Controllers.Internal.Sitting;
using UnityEngine;
using UnityEngine.AI;

namespace Gameplay.Controllers
{
    public static class SittingSystem
    {
        static SittingSystem()
        {
            // Seat data is cleared on every game exit, so no slot stays occupied into the next
            // session.
            GameManager.GameExitEvent.SubscribePermanent(ClearAllCache);
        }

        /// <summary>
        /// Attempts to occupy a sitting position on the given furniture.
        /// Returns SeatInfo on success, or null if no space is available or the furniture type is unsupported.
        /// </summary>
        public static SeatInfo? TryTakeSeat(
            GameObject furniture,
            ObjectType objectType,
            Component character,
            Vector3 characterPosition)
        {
            if (furniture == null || character == null)
            {
                return null;
            }

            PelnoRoObj furnitureDreamObj = furniture.GetComponentInParent<PelnoRoObj>();
            // Rejects furniture whose identity has no visual object or whose type differs from the
            // requested one; a null visual object never matches.
            if (furnitureDreamObj == null || furnitureDreamObj.AIVisualObject?.ObjectType != objectType)
            {
                return null;
            }

            // Seats are always keyed on the identity's root object, so hitting any child collider
            // of the same furniture shares one set of slots.
            GameObject rootFurniture = furnitureDreamObj.gameObject;
            SittingPositionCalculator.SittingResult? result =
                SittingPositionCalculator.FindSittingPosition(rootFurniture, objectType, character, characterPosition);

            if (result == null)
            {
                return null;
            }

            return new SeatInfo
            {
                furniture = rootFurniture,
                position = result.Value.position,
                lookDirection = result.Value.lookDirection,
                slotIndex = result.Value.slotIndex
            };
        }

        /// <summary>
        /// Releases a previously occupied seat.
        /// </summary>
        public static void ReleaseSeat(SeatInfo seatInfo, Component occupant)
        {
            // Silently ignores a destroyed furniture or missing occupant; the occupant is not
            // otherwise used, so any caller holding the SeatInfo can free the slot.
            if (seatInfo.furniture == null || occupant == null)
            {
                return;
            }

            // The slot index must come from the SeatInfo returned by TryTakeSeat for this same
            // root furniture.
            SittingPositionCalculator.ReleaseSlot(seatInfo.furniture, seatInfo.slotIndex);
        }

        /// <summary>
        /// Checks if a seat is currently available on the given furniture.
        /// </summary>
        public static bool HasAvailableSpace(GameObject furniture, ObjectType objectType)
        {
            if (furniture == null)
            {
                return false;
            }

            PelnoRoObj furnitureDreamObj = furniture.GetComponentInParent<PelnoRoObj>();
            if (furnitureDreamObj == null || furnitureDreamObj.AIVisualObject?.ObjectType != objectType)
            {
                return false;
            }

            // Only reports availability; it does not reserve, so a later TryTakeSeat can still
            // return null.
            return SittingPositionCalculator.HasSpaceFor(furnitureDreamObj.gameObject, objectType);
        }

        /// <summary>
        /// Clears all cached sitting data.
        /// </summary>
        public static void ClearAllCache()
        {
            SittingPositionCalculator.ClearAllCache();
        }
    }
}
