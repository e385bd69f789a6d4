/*
 * Places each room character that has a visual character. Ones marked to start outside are hidden
 * unless the intro is skipped; the rest take the free half-unit floor cell nearest a target, turn
 * toward an anchor and are marked placed. The target is 1.5 units in front of the
 * StandingNearObject object if that object is placed, else the room center at floor height.
 * Physics.SyncTransforms runs before and after each move so overlap tests see earlier placements,
 * and the agents of all collected characters, hidden ones included, then go to
 * NavMeshUtil.SetupCharacters.
 */
using System;
using System.Linq;
using Utils;
using LanriNia;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.AI;
using AILib;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace LanriNia.Internal
{
    /// <summary>
    /// Handles placement of characters in the room
    /// </summary>
    public static class CharacterPlacer
    {
        /// <summary>
        /// When set, each candidate box is drawn red if blocked or green if free, and the loop
        /// awaits DebugUtils.BreakAndWait before trying the next cell.
        /// </summary>
        static bool debug = false;

        public static async UniTask Apply(UnityRoom room)
        {
            Physics.SyncTransforms();
            
            var characters = room.AllObjects
                .Where(obj => obj.AIObjectType == AIObjectType.Character &&
                             obj.AIVisualCharacter != null)
                .ToList();

            var boundsFromCenterToF = new Bounds(Vector3.zero, new Vector3(0.25f, 1.5f, 0.25f));

            foreach (var character in characters)
            {
                // Hide characters that should start outside the room
                var story = character.AIStory as AIStoryCharacter;
                if (!GameConfig.Obj.SkipRoomIntro && story != null && !story.StartsInRoom)
                {
                    character.gameObject.SetActive(false);
                    character.Placed = false;
                    continue;
                }

                var visObj = character.AIVisualCharacter;

                var nearObject = room.AllObjectsDict.GetOrDefault(visObj.StandingNearObject);
                // An anchor that is not yet placed is dropped, so the target falls back to the
                // room center and the character faces the center too.
                if (nearObject != null && !nearObject.Placed)
                    nearObject = null;
                
                var desiredPosition = nearObject?.transform.position ?? room.Bounds.center.WithY(0);
                if (nearObject != null)
                    desiredPosition += nearObject.transform.forward * 1.5f; // Offset in front of the near object
                
                // Cells are sorted by distance to the target, so the first free cell found is the
                // closest one.
                var gridCenters = BoundsUtils.XZGridCenters(room.Bounds.Shrink(0.5f), 0.5f)
                    .OrderBy(x => Vector3.Distance(x, desiredPosition)).ToList();

                Vector3? emptyPosition = null;

                foreach (var gridCenter in gridCenters)
                {
                    var characterbounds = boundsFromCenterToF.WithPosition(gridCenter);
                    characterbounds = characterbounds.PushInsideBounds(room.Bounds);

                    var characterPos = characterbounds.center.WithY(0);
                    // The box is centered at floor level with half-extents 0.25, 1.5, 0.25. A hit
                    // blocks the cell unless it belongs to the character itself or its anchor, or
                    // to an object whose type can be walked on, or is tagged Wall, IgnorePlacement
                    // or DoorClearance.
                    var objectsInside = Physics.OverlapBox(characterPos, 
                        new Vector3(0.25f, 1.5f, 0.25f),
                        Quaternion.identity).FirstOrDefault(x => 
                        !x.gameObject.HasParentOrSelf(character.gameObject) &&
                        (nearObject == null || !x.gameObject.HasParentOrSelf(nearObject.gameObject)) &&
                        x.GetComponentInParent<PelnoRoObj>()?.AIVisualObject?.ObjectType.CanWalkOn() != true && 
                        !x.CompareTag("Wall") && 
                        !x.CompareTag("IgnorePlacement") && 
                        !x.CompareTag("DoorClearance"));
                        
                    if (debug)
                    {
                        ShapeDebugViewer.LogBounds(new Bounds(characterPos, new Vector3(0.25f, 1.5f, 0.25f)),
                            objectsInside != null ? Color.red : Color.green, character.name, Quaternion.identity);

                        await DebugUtils.BreakAndWait();
                    }
                    
                    if (objectsInside == null)
                    {
                        emptyPosition = characterPos;
                        break;
                    }
                }
                
                // If every cell is blocked, a cell is picked with the shared fixed-seed generator
                // from RoomPlacementRandom rather than UnityEngine.Random.
                if (emptyPosition == null)
                    emptyPosition = gridCenters.PickRandom(RoomPlacementRandom.Rng);

                character.transform.position = emptyPosition.Value + new Vector3(0, 0, 0);

                var directionToLookAt = (nearObject?.transform.position ?? room.Bounds.center) - emptyPosition.Value;
                directionToLookAt = directionToLookAt.WithY(0);
                // A horizontal offset under 0.1 units (squared 0.01) leaves the rotation
                // unchanged, since a near-zero vector gives no usable look direction.
                if (directionToLookAt.sqrMagnitude > 0.01f)
                    character.transform.rotation = Quaternion.LookRotation(directionToLookAt.normalized);
                character.GetComponent<PelnoRoObj>().Placed = true;
                
                Physics.SyncTransforms();
                
                if (debug)
                    ShapeDebugViewer.Clear();
            }

            Utils.NavMeshUtil.SetupCharacters(characters.Select(c => c.GetComponent<NavMeshAgent>()).ToList(), 10);
        }
    }
}
