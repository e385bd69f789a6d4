/*
 * Counts how many targets cannot be seen from a camera position because some other collider is in
 * the way, so candidate camera spots can be compared. Each target gets one ray from the camera
 * toward the center of its bounds, cut off at that distance. The target counts as clear if the ray
 * hits nothing, or if it first hits the target itself, a Wall-tagged collider, or the player when
 * ignorePlayer is set.
 */
using System.Collections.Generic;
using UnityEngine;
using Utils;

namespace CameraSystem.Internal
{
    public static class CameraCandidateScorer
    {
        public static int CountOccluders(Vector3 cameraPos, List<GameObject> targets, bool ignorePlayer = false)
        {
            var occluders = 0;
            // Null when there is no RoomManager or no player; the null-conditional chain then
            // skips the player checks.
            var playerObj = Singleton<RoomManager>.Obj?.Player?.gameObject;
            foreach (var target in targets)
            {
                // The player is never scored as a target, even when ignorePlayer is false.
                if (target == playerObj) continue;

                var targetBounds = BoundsUtils.Bounds(target);
                var toTarget = targetBounds.center - cameraPos;
                var distance = toTarget.magnitude;

                if (!Physics.Raycast(cameraPos, toTarget.normalized, out var hit, distance,
                        LayerUtils.DefaultQueryLayers, QueryTriggerInteraction.Ignore))
                {
                    continue; // No hit = clear line of sight
                }

                var hitTarget = hit.collider.gameObject == target ||
                                hit.collider.transform.IsChildOf(target.transform);
                var hitWall = hit.collider.CompareTag("Wall");
                var hitPlayer = ignorePlayer && playerObj != null &&
                                (hit.collider.gameObject == playerObj ||
                                 hit.collider.transform.IsChildOf(playerObj.transform));

                if (!hitTarget && !hitWall && !hitPlayer)
                {
                    occluders++;
                }
            }
            return occluders;
        }

    }
}
