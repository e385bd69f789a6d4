/*
 * Points the game's interaction target and the player's facing at story characters, and clears
 * both afterwards. Each setter sets the interact target first. Then, only when a room manager and
 * player exist, it turns the player through a FacingController added on demand.
 */
using System.Linq;
using LanriNia;
using Gameplay.GameFramework;
using UnityEngine;

namespace GameEvents.Internal
{
    public static class InteractionFocusUtil
    {
        // Set the InteractTarget and turn the player to face it.
        public static void SetInteractTargetAndFacing(PelnoRoObj target)
        {
            GameState.SetInteractTarget(target.gameObject, new InteractionCameraState { PreferInRoom = true });

            var roomManager = RoomManager.Obj;
            if (roomManager == null)
                return;
            var player = roomManager.Player;
            if (player == null)
                return;

            player.gameObject.GetOrAddComponent<FacingController>().Face(target.transform);
        }

        public static void SetInteractTargetAndFacingToFurthest(params PelnoRoObj[] characters)
        {
            var player = RoomManager.Obj?.Player;
            if (player == null)
                return;
            PelnoRoObj furthestRef = null;
            // Starts at 0, so a character standing exactly at the player's position is never
            // picked. Example: distances 2 and 5 pick the one at 5. Null or empty input sets
            // nothing.
            float maxDist = 0f;
            foreach (var character in characters)
            {
                if (character == null)
                    continue;
                var dist = Vector3.Distance(player.transform.position, character.transform.position);
                if (dist > maxDist)
                {
                    maxDist = dist;
                    furthestRef = character;
                }
            }

            if (furthestRef != null)
                SetInteractTargetAndFacing(furthestRef);
        }

        public static void SetInteractTargetAndFacingToMultiple(PelnoRoObj primary, params PelnoRoObj[] others)
        {
            if (primary == null)
                return;

            // Nulls and the primary itself are excluded, so the camera state lists only the other
            // participants.
            var relevantObjects = others
                .Where(o => o != null && o != primary)
                .Select(o => o.gameObject)
                .ToList();

            // Unlike SetInteractTargetAndFacing, this marks a conversation and does not set
            // PreferInRoom.
            GameState.SetInteractTarget(primary.gameObject, new InteractionCameraState
            {
                RelevantObjects = relevantObjects,
                InConversation = true,
            });

            var roomManager = RoomManager.Obj;
            if (roomManager == null)
                return;
            var player = roomManager.Player;
            if (player == null)
                return;

            player.gameObject.GetOrAddComponent<FacingController>().Face(primary.transform);
        }

        // Clear both facing and interact target
        public static void ClearInteractTargetAndFacing()
        {
            // Facing is cleared on both the player and the current target, because the target may
            // carry its own FacingController. This must happen before the target is dropped, while
            // it can still be read.
            var player = RoomManager.Obj?.Player;
            if (player != null)
                player.gameObject.GetComponent<FacingController>()?.Face(null);
            if (GameState.InteractTarget != null)
                GameState.InteractTarget.GetComponent<FacingController>()?.Face(null);
            GameState.SetInteractTarget(null);
        }
    }
}
