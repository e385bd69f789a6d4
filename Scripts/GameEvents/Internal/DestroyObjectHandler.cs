using LanriNia;
using Cysharp.Threading.Tasks;
using UnityEngine;
using AILib;

namespace GameEvents.Internal
{
    public static class DestroyObjectHandler
    {
        public static async UniTask HandleDestroyObject(AIGameEvent evt)
        {
            // A target with no value ends the event with no effect.
            string objectId = evt.Target.GetValue();
            if (!objectId.IsSet())
                return;

            // Track this object as destroyed
            RuntimeDestroyedStoryObjects.Ids.Add(objectId);

            // Remove from changed objects
            ChangeStateHandler.ChangedObjects.Remove(objectId);

            // Search for object in current room
            var room = RoomManager.Obj.CurrentRoom;
            var player = RoomManager.Obj.Player;

            PelnoRoObj roomObj = null;

            // Check room first (if room exists)
            if (room && room.AllObjectsDict.TryGetValue(objectId, out roomObj))
            {
                // Play visual effect first from original position (only if active in hierarchy)
                if (roomObj.gameObject.activeInHierarchy && roomObj.Placed && evt.EffectType != VisualEffectType.None)
                {
                    // Falls back to a unit box at the object's position when it has no renderer.
                    Bounds bounds = roomObj.GetComponentInChildren<Renderer>()?.bounds ?? new Bounds(roomObj.transform.position, Vector3.one);
                    // The effect is awaited before removal so it plays from where the object still
                    // stands.
                    await VisualEffectHandler.PlayTemporaryDestroyEffect(evt.EffectType, bounds);
                }

                // Remove from player inventory as well
                if (player != null)
                {
                    // An object can sit both in the room and in the inventory, so it is removed
                    // from both.
                    bool wasInInventory = player.Inventory?.Contains(objectId) ?? false;
                    if (wasInInventory)
                        player.RemoveItem(objectId);
                }

                // Then remove room object and clean up from registry
                RemoveFromRoomAndRegistry(room, roomObj);

                // Mark game as updated
                AIGameDefinition.CurrentGame?.MarkUpdated(true);
                // The inventory branch below is skipped once the room copy has been handled.
                return;
            }

            // If not in room, check player inventory
            if (player != null)
            {
                bool wasInInventory = player.Inventory?.Contains(objectId) ?? false;
                if (wasInInventory)
                {
                    player.RemoveItem(objectId);

                    // Find the GameObject and destroy it
                    if (GameManager.Obj.NameToObject.TryGetValue(objectId, out var inventoryObj) && inventoryObj != null)
                    {
                        inventoryObj.Placed = false;
                        inventoryObj.gameObject.SetActive(false);
                        GameManager.Obj.UnregisterSceneObject(inventoryObj);
                        Object.Destroy(inventoryObj.gameObject);
                    }

                    AIGameDefinition.CurrentGame?.MarkUpdated(true);
                    return;
                }
            }
        }

        private static void RemoveFromRoomAndRegistry(UnityRoom room, PelnoRoObj obj)
        {
            // Remove from the room's object dictionary
            string objName = null;
            // Searched by value because the dictionary key may differ from the id used for lookup.
            foreach (var kvp in room.AllObjectsDict)
            {
                if (kvp.Value == obj)
                {
                    objName = kvp.Key;
                    break;
                }
            }
            if (objName != null)
                room.AllObjectsDict.Remove(objName);

            VisualEffectHandler.ActiveEffects.Remove(obj.Name);
            var tracker = obj.GetComponent<ActiveEffectsTracker>();
            if (tracker != null && tracker.ActiveEffects != null)
            {
                // Effects are copied before clearing so the tracker is empty before they are
                // destroyed.
                var effectsToDestroy = new System.Collections.Generic.List<GameObject>(tracker.ActiveEffects.Values);
                tracker.ActiveEffects.Clear();
                foreach (var effectGo in effectsToDestroy)
                {
                    if (effectGo != null)
                        Object.Destroy(effectGo);
                }
            }

            // Then remove from registry and destroy
            GameManager.Obj.UnregisterSceneObject(obj);
            Object.Destroy(obj.gameObject);
        }
    }
}
