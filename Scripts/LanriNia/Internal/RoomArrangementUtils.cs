/*
 * Places the room's child camera so it frames the player when one exists, otherwise centres it
 * across the wall width; character setup does nothing.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace LanriNia.Internal
{
    /// <summary>
    /// Room configuration methods (camera, character placement).
    /// </summary>
    public static class RoomArrangementUtils
    {
        public static void SetupCamera(UnityRoom room, UnityEngine.Vector3 wallDimensions)
        {
            var cam = room.GetComponentInChildren<Camera>().transform;
            // Falls back to wall-based placement when there is no room manager or no player.
            if (Singleton<RoomManager>.Obj?.Player != null)
            {
                var playerPos = Singleton<RoomManager>.Obj.Player.transform.position;
                var playerForward = Singleton<RoomManager>.Obj.Player.transform.forward;
                // Player at origin facing +z puts the camera at (0,1.5,3), looking back at
                // (0,0.5,0) toward the player's front.
                cam.position = playerPos + playerForward * 3f + Vector3.up * 1.5f;
                cam.LookAt(playerPos + Vector3.up * 0.5f);
            }
            else
            {
                // Wall width 6 gives local x 3, keeping the existing y and z.
                cam.localPosition = new Vector3(wallDimensions.x / 2, cam.localPosition.y, cam.localPosition.z);
                cam.localRotation = Quaternion.identity;
            }
        }

        public static void SetupCharacter(UnityRoom room)
        {
            // no-op
        }
    }
}
