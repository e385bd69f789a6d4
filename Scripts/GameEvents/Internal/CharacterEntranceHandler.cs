using System;
using System.Collections.Generic;
using System.Linq;
using Gameplay.GameFramework;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.AI;
using Utils;
using AILib;

namespace GameEvents.Internal
{
    /// <summary>
    /// Handler for character_entrance events.
    /// Spawns character, generates entrance dialog, activates NPC behaviour.
    /// </summary>
    public static class CharacterEntranceHandler
    {
        /// <summary>
        /// How far characters push objects out of the way in the doorway.
        /// Distance is measured on the XZ plane.
        /// </summary>
        private const float DoorClearanceDistance = 2.0f;

        /// <summary>
        /// How far outside the door the character spawns.
        /// </summary>
        private const float DoorEdgeOffset = 0.5f;

        /// <summary>
        /// Max NavMesh search radius when snapping the entrance spawn point.
        /// </summary>
        private const float EntranceNavMeshSnapRadius = 2.5f;

        /// <summary>
        /// Duration of the fade-in and dither effect in seconds.
        /// </summary>
        private const float FadeInDuration = 0.8f;

        /// <summary>
        /// Raised after a character has fully completed its entrance (fades in, optional dialog).
        /// </summary>
        public static event Action<LanriNia.PelnoRoObj> CharacterEnteredEvent;

        public static async UniTask HandleEntrance(AIGameEvent evt)
        {
            UnityRoom room = RoomManager.Obj.CurrentRoom;

            // Find character object
            LanriNia.PelnoRoObj characterObj = room.AllObjectsDict[evt.Target];

            // Find entrance point (door or any object)
            LanriNia.PelnoRoObj entranceObj = null;
            // A named entrance is used only if it exists in the room and is a placed wall
            // entrance; otherwise the first placed portal is tried, then any wall entrance.
            if (evt.EntranceObject.IsSet() &&
                room.AllObjectsDict.TryGetValue(evt.EntranceObject, out LanriNia.PelnoRoObj namedEntrance) &&
                IsWallEntranceObject(namedEntrance))
            {
                entranceObj = namedEntrance;
            }

            if (entranceObj == null)
            {
                entranceObj = room.AllObjects.FirstOrDefault(x =>
                    x.AIVisualObject?.ObjectType == ObjectType.Portal && x.Placed);
            }

            if (entranceObj == null)
            {
                entranceObj = room.AllObjects.FirstOrDefault(x => IsWallEntranceObject(x));
            }

            // Calculate spawn position
            float characterRadius = characterObj.GetComponent<CharacterController>()?.radius ?? 0.3f;
            // With no entrance, the character spawns on the NavMesh near the room centre and keeps
            // its current facing.
            Vector3 spawnPos = entranceObj != null
                ? SpawnInFrontOfEntranceObject(entranceObj, characterRadius, room.Bounds.center)
                : GetNavMeshPosition(room.Bounds.center.WithY(0f), room.Bounds.center.WithY(0f));
            // Height is flattened to 0, which also drops the height of the NavMesh hit.
            spawnPos = spawnPos.WithY(0);

            // Skip all visual entrance animation in fast-forward — spawn instantly
            if (GameFlow.FastForward)
            {
                GameEventRunner.Log($"Entrance skipped (instant): '{evt.Target}'");
                SpawnInstant(characterObj, spawnPos, room.Bounds.center, entranceObj);
                return;
            }

            NPCBehaviour npcBehaviour = characterObj.GetComponent<NPCBehaviour>();
            // Scripted mode is switched on before the doorway is cleared so the NPC stays still
            // while objects are moved; every exit path below switches it off again.
            npcBehaviour?.SetScriptedMode(true);

            // Clear objects around the door so the character has room to pass
            if (entranceObj != null)
            {
                // The doorway is cleared before the character becomes visible, so nothing overlaps
                // it at the spawn point.
                await ClearDoorway(entranceObj, room, characterObj);
            }

            // If fast-forward triggered during ClearDoorway, skip all remaining visuals
            if (GameFlow.FastForward)
            {
                SpawnInstant(characterObj, spawnPos, room.Bounds.center, entranceObj);
                return;
            }

            // Set spawn position and initial transparency
            characterObj.transform.position = spawnPos;
            // Alpha is set to 0 before activation so the character never shows for a frame at full
            // opacity.
            SetCharacterAlpha(characterObj, 0f);
            characterObj.gameObject.SetActive(true);
            characterObj.Placed = true;
            AIGameDefinition.CurrentGame?.MarkUpdated();

            // Face the character into the room
            FaceIntoRoom(characterObj, spawnPos, room.Bounds.center, entranceObj);

            // Each fast-forward exit still makes the character visible, releases scripted mode and
            // raises CharacterEnteredEvent, so listeners always get a completed entrance.
            if (GameFlow.FastForward)
            {
                SetCharacterAlpha(characterObj, 1f);
                npcBehaviour?.SetScriptedMode(false);
                CharacterEnteredEvent?.Invoke(characterObj);
                return;
            }

            // Focus camera on the entering character
            GameState.SetInteractTarget(characterObj.gameObject, new InteractionCameraState
            {
                PreferInRoom = true
            });
            // One frame is yielded so the camera registers the new target before the wait for its
            // blend starts.
            await UniTask.Yield();
            if (CameraManager.Obj != null)
            {
                await CameraManager.Obj.WaitForBlendComplete();
            }

            if (GameFlow.FastForward)
            {
                SetCharacterAlpha(characterObj, 1f);
                // The camera target is released only on paths that set it; the earlier exits
                // return before it is assigned.
                GameState.SetInteractTarget(null, default);
                npcBehaviour?.SetScriptedMode(false);
                CharacterEnteredEvent?.Invoke(characterObj);
                return;
            }

            // Fade in the character
            await FadeInCharacter(characterObj, FadeInDuration);

            // Brief pause after fade-in
            if (!GameFlow.FastForward) await UniTask.Delay(500);

            // Brief entrance conversation
            if (!GameFlow.FastForward)
            {
                // Dialog lines are provided by the event rather than generated here, unlike exit
                // and death lines.
                if (evt.DialogLines?.Count > 0)
                {
                    await ScriptedConversationHandler.ExecuteConversation(evt.Target, evt.DialogLines, speakingFocus: true);
                }
            }

            // Release camera back to normal
            GameState.SetInteractTarget(null, default);
            npcBehaviour?.SetScriptedMode(false);
            CharacterEnteredEvent?.Invoke(characterObj);
        }

        private static void SpawnInstant(LanriNia.PelnoRoObj characterObj, Vector3 spawnPos, Vector3 roomCenter, LanriNia.PelnoRoObj entranceObj)
        {
            characterObj.transform.position = spawnPos;
            SetCharacterAlpha(characterObj, 1f);
            characterObj.gameObject.SetActive(true);
            characterObj.Placed = true;
            FaceIntoRoom(characterObj, spawnPos, roomCenter, entranceObj);
            characterObj.GetComponent<NPCBehaviour>()?.SetScriptedMode(false);
            AIGameDefinition.CurrentGame?.MarkUpdated();
            CharacterEnteredEvent?.Invoke(characterObj);
        }

        private static void FaceIntoRoom(LanriNia.PelnoRoObj characterObj, Vector3 spawnPos, Vector3 roomCenter, LanriNia.PelnoRoObj entranceObj)
        {
            if (entranceObj == null)
            {
                return;
            }

            // Facing is worked out on the XZ plane; a spawn within 0.1 units of the centre keeps
            // its rotation to avoid a zero look direction.
            Vector3 dirIntoRoom = (roomCenter - spawnPos).WithY(0).normalized;
            if (dirIntoRoom.sqrMagnitude > 0.01f)
            {
                characterObj.transform.rotation = Quaternion.LookRotation(dirIntoRoom);
            }
        }

        private static bool IsWallEntranceObject(LanriNia.PelnoRoObj obj)
        {
            AIVisualObject visual = obj?.AIVisualObject;
            if (visual == null || !obj.Placed)
            {
                return false;
            }

            return visual.ObjectType.IsWallEmbedded() ||
                   visual.ObjectType == ObjectType.Portal ||
                   visual.ObjectType == ObjectType.Doorway;
        }

        private static Vector3 SpawnInFrontOfEntranceObject(
            LanriNia.PelnoRoObj entranceObj,
            float characterRadius,
            Vector3 roomCenter)
        {
            // The extents are world-space bounds, even though the variable is named localBounds.
            Bounds localBounds = entranceObj.gameObject.Bounds();
            Vector3 inward = (roomCenter - entranceObj.transform.position).WithY(0).normalized;
            // Inward falls back to the entrance's forward, then to world forward, when the
            // entrance sits at the room centre or points straight up.
            if (inward.sqrMagnitude <= 0.001f)
            {
                inward = entranceObj.transform.forward.WithY(0).normalized;
            }

            if (inward.sqrMagnitude <= 0.001f)
            {
                inward = Vector3.forward;
            }

            // Depth is the extents projected on the inward direction. Example: extents (1, 1.5,
            // 0.1) with inward (0, 0, 1) give depth 0.1; with radius 0.3 and offset 0.5 the spawn
            // sits 0.9 units inside the room.
            float entranceDepth = Mathf.Abs(Vector3.Dot(localBounds.extents, inward));
            Vector3 desiredPos = (entranceObj.transform.position + inward * (entranceDepth + characterRadius + DoorEdgeOffset)).WithY(0);
            return GetNavMeshPosition(desiredPos, roomCenter.WithY(0));
        }

        /// <summary>
        /// Snap a position to the nearest NavMesh point.
        /// </summary>
        private static Vector3 GetNavMeshPosition(Vector3 desiredPos, Vector3 roomCenter)
        {
            // A 2.5-unit search first, then 5 units around the room centre; if both fail, the
            // unsnapped point is returned and may be off the NavMesh.
            if (NavMesh.SamplePosition(desiredPos, out NavMeshHit hit, EntranceNavMeshSnapRadius, NavMesh.AllAreas))
            {
                return hit.position;
            }

            // Fallback: sample from room center
            if (NavMesh.SamplePosition(roomCenter, out hit, 5.0f, NavMesh.AllAreas))
            {
                return hit.position;
            }

            return desiredPos;
        }

        /// <summary>
        /// Find objects near the door and move them out of the way.
        /// Objects are moved into the room, away from the door.
        /// </summary>
        private static async UniTask ClearDoorway(
            LanriNia.PelnoRoObj door,
            UnityRoom room,
            LanriNia.PelnoRoObj enteringCharacter)
        {
            Vector3 doorPos = door.transform.position;

            // Direction from door into the room
            Vector3 inward = (room.Bounds.center - doorPos).WithY(0).normalized;

            // Target point inside the room, clear of the doorway
            Vector3 outward = doorPos + inward * DoorClearanceDistance;

            List<LanriNia.PelnoRoObj> toMove = new List<LanriNia.PelnoRoObj>();

            // Check player
            LanriNia.PelnoRoObj player = RoomManager.Obj?.Player;
            // The player is checked separately, since the room scan below only considers
            // OBJECT-type entries.
            if (player != null &&
                player != enteringCharacter &&
                player.gameObject.activeInHierarchy &&
                Vector3.Distance(player.transform.position.WithY(0), doorPos.WithY(0)) < DoorClearanceDistance)
            {
                toMove.Add(player);
            }

            // Check all other placed objects
            foreach (LanriNia.PelnoRoObj obj in room.AllObjects)
            {
                if (obj == enteringCharacter || obj == player)
                {
                    continue;
                }

                if (obj.AIObjectType != LanriNia.AIObjectType.Object || !obj.Placed || !obj.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // Distance is measured on XZ and compared strictly, so an object exactly 2.0 units
                // away stays put.
                if (Vector3.Distance(obj.transform.position.WithY(0), doorPos.WithY(0)) < DoorClearanceDistance)
                {
                    toMove.Add(obj);
                }
            }

            if (toMove.Count == 0)
            {
                return;
            }

            // Move each blocking object clear of the doorway
            List<MoveController> moveControllers = new List<MoveController>();
            foreach (LanriNia.PelnoRoObj obj in toMove)
            {
                MoveController mc = obj.GetComponent<MoveController>();
                // Objects that have no MoveController are left in place.
                if (mc == null)
                {
                    continue;
                }

                // All movers are started without awaiting so they travel together, and all head to
                // the same target point.
                mc.MoveTo(outward, 0.3f, false).Forget();
                moveControllers.Add(mc);
            }

            // Wait for all objects to move out (or timeout)
            const float timeout = 3.0f;
            float elapsed = 0f;
            // Time is capped at 3 seconds, counted in scaled frame time, so a stuck mover cannot
            // hold up the entrance forever.
            while (moveControllers.Any(mc => mc.IsMoving) && elapsed < timeout && !GameFlow.FastForward)
            {
                await UniTask.Yield();
                elapsed += Time.deltaTime;
            }

            // Brief pause for actions like opening the door
            if (!GameFlow.FastForward) await UniTask.Delay(200);
        }

        /// <summary>
        /// Smoothly fade a character in using the dither fade on all its renderers.
        /// </summary>
        private static async UniTask FadeInCharacter(LanriNia.PelnoRoObj character, float duration)
        {
            Renderer[] renderers = character.GetComponentsInChildren<Renderer>(true);

            if (renderers.Length == 0)
            {
                return;
            }

            float elapsed = 0f;
            // Fast-forward stops the loop early; the final pass always leaves every renderer fully
            // visible.
            while (elapsed < duration && !GameFlow.FastForward)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                foreach (Renderer r in renderers)
                {
                    MaterialUtils.SetDitherFade(r, t);
                }

                await UniTask.Yield();
            }

            foreach (Renderer r in renderers)
            {
                MaterialUtils.SetDitherFade(r, 1f);
            }
        }

        /// <summary>
        /// Instantly set a character's dither fade value.
        /// 0 = invisible, 1 = fully visible.
        /// </summary>
        private static void SetCharacterAlpha(LanriNia.PelnoRoObj character, float alpha)
        {
            Renderer[] renderers = character.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in renderers)
            {
                MaterialUtils.SetDitherFade(r, alpha);
            }
        }
    }
}
