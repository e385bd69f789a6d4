/*
 * Spawns, tracks and removes room-wide effects in whichever room RoomManager reports as current.
 * HandleApplyEffect either hands the effect to a component on the room (blackout, party lights),
 * spawns a flood volume that rises over time, or spawns a prefab loaded from Resources. Loaded
 * prefabs are placed at the floor or ceiling and their particle shape is stretched to the room.
 * Each applied effect is recorded twice: in the room's ActiveRoomEffectsTracker keyed by type, and
 * in the static ActiveEffects set, which AIGameDefinition reads through a hook registered before
 * scene load. HandleRemoveEffect undoes whichever branch was taken and clears both records.
 */
using System.Collections.Generic;
using UnityEngine;
using Cysharp.Threading.Tasks;
using AILib;

namespace GameEvents.Internal
{
    /// <summary>
    /// Manages the lifecycle of room atmospheric effects like fog, smoke, and flood.
    /// Tracks active effects per room and handles their instantiation and destruction.
    /// </summary>
    public static class RoomEffectHandler
    {
        /// <summary>
        /// Tracks all currently active room effect types.
        /// </summary>
        public static readonly HashSet<RoomEffectType> ActiveEffects = new HashSet<RoomEffectType>();
        
        /// <summary>
        /// Only successful loads are cached, so a missing prefab is loaded again and logged again
        /// on every request.
        /// </summary>
        private static readonly Dictionary<RoomEffectType, GameObject> prefabCache = new Dictionary<RoomEffectType, GameObject>();

        /// <summary>
        /// Runs once before the first scene loads, so the hook exists before any event or AI query
        /// can reach it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Initialize()
        {
            // Hook up the field provider so AIGameDefinition can populate ActiveRoomEffects automatically
            AIGameDefinition.GetActiveRoomEffectsFunc = GetActiveEffectsList;
        }

        /// <summary>
        /// The set has one entry per type, however many rooms carry that effect.
        /// </summary>
        private static List<RoomEffectType> GetActiveEffectsList()
        {
            // Returns a fresh list, so changes made by the caller never reach the set.
            return new List<RoomEffectType>(ActiveEffects);
        }

        /// <summary>
        /// Smoothly animates the water volume rising in a room.
        /// </summary>
        private static async UniTask LerpFloodHeight(Transform transform, float startY, float endY, float duration)
        {
            float elapsed = 0f;
            // The loop also stops once the flood object is destroyed, since a destroyed Transform
            // compares equal to null.
            while (elapsed < duration && transform != null)
            {
                elapsed += Time.deltaTime;
                // On the last frame t can pass 1, but Mathf.Lerp clamps it. For example, with
                // duration 3 and elapsed 3.02, t is about 1.007 and pos.y is endY.
                float t = elapsed / duration;
                var pos = transform.position;
                pos.y = Mathf.Lerp(startY, endY, t);
                transform.position = pos;
                await UniTask.Yield();
            }
            // Snaps to the exact end height, which also covers a duration of zero or less, where
            // the loop never runs.
            if (transform != null)
            {
                var pos = transform.position;
                pos.y = endY;
                transform.position = pos;
            }
        }


        private static GameObject GetPrefab(RoomEffectType effectType)
        {
            // None never has a prefab, so it returns null without logging.
            if (effectType == RoomEffectType.None) return null;

            if (prefabCache.TryGetValue(effectType, out GameObject prefab)) return prefab;

            // The path is the enum name under RoomEffects, so Flood loads
            // Resources/RoomEffects/Flood.
            prefab = Resources.Load<GameObject>($"RoomEffects/{effectType}");
            if (prefab == null)
            {
                Debug.LogError($"[RoomEffectHandler] Missing effect prefab: Resources/RoomEffects/{effectType}");
                return null;
            }

            prefabCache[effectType] = prefab;
            return prefab;
        }

        /// <summary>
        /// Handles a "RoomEffect" event. Spawns a prefab defined by effectType in the current room.
        /// </summary>
        public static async UniTask HandleApplyEffect(AIGameEvent evt)
        {
            // Only apply events are dropped while halted; HandleRemoveEffect has no such check.
            if (GameFlow.IsHalted) return;

            RoomEffectType effectType = evt.RoomEffectType;

            var room = Singleton<RoomManager>.Obj.CurrentRoom;
            if (room == null) return;

            // The tracker is added the first time any effect is applied to a room.
            var tracker = UnityUtils.GetOrAddComponent<ActiveRoomEffectsTracker>(room.gameObject);

            // Prevent stacking of the exact same effect
            if (tracker.ActiveEffects.ContainsKey(effectType)) return;

            // Blackout and party lights have no prefab. Their tracker entry holds the room's own
            // gameObject, so HandleRemoveEffect must catch these types before its destroy path.
            if (effectType == RoomEffectType.PowerBlackout)
            {
                var handler = UnityUtils.GetOrAddComponent<BlackoutEffectHandler>(room.gameObject);
                handler.ApplyBlackout();

                // Track it so we don't stack it later
                tracker.ActiveEffects[effectType] = room.gameObject;
                ActiveEffects.Add(effectType);
                return;
            }

            if (effectType == RoomEffectType.PartyLights)
            {
                var handler = UnityUtils.GetOrAddComponent<PartyLightsEffectHandler>(room.gameObject);
                handler.ApplyEffect(room.Bounds);

                tracker.ActiveEffects[effectType] = room.gameObject;
                ActiveEffects.Add(effectType);
                return;
            }

            // When no prefab loads, nothing is spawned or tracked.
            GameObject prefab = GetPrefab(effectType);
            if (prefab == null) return; // Prefab not found — skip effect

            // 1. Calculate spawn position based on prefab metadata and room bounds
            var properties = prefab.GetComponent<RoomEffectProperties>();
            Bounds roomBounds = room.Bounds;

            // Flood ignores RoomEffectProperties. It spawns at the centre of the floor and rises
            // 0.3 units over 3 seconds, and Forget lets this handler return without waiting for
            // the rise.
            if (effectType == RoomEffectType.Flood)
            {
                var floodPos = new Vector3(roomBounds.center.x, roomBounds.min.y, roomBounds.center.z);
                var floodEffect = UnityEngine.Object.Instantiate(prefab, floodPos, Quaternion.identity, room.transform);
                tracker.ActiveEffects[effectType] = floodEffect;
                ActiveEffects.Add(effectType);
                
                // Run the animation in the background
                LerpFloodHeight(floodEffect.transform, roomBounds.min.y, roomBounds.min.y + 0.3f, 3.0f).Forget();
                return;
            }

            // Only Floor places the effect at min.y. Ceiling, or a prefab with no properties, uses
            // max.y.
            float spawnY = (properties != null && properties.Placement == RoomEffectProperties.PlacementMode.Floor)
                ? roomBounds.min.y
                : roomBounds.max.y;

            Vector3 position = new Vector3(roomBounds.center.x, spawnY, roomBounds.center.z);

            // 2. Spawn and Parent the effect
            GameObject roomEffect = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity, room.transform);

            // 3. Scale the effect object's particle system to match the room bounds
            if (properties == null || properties.ScaleToRoom)
            {
                ParticleSystem ps = roomEffect.GetComponentInChildren<ParticleSystem>();
                if (ps != null)
                {
                    var shape = ps.shape;
                    Transform psTransform = ps.transform;

                    // The room's world X and Z extents are mapped into the emitter's local axes,
                    // and each local axis gets the sum of their absolute parts, so a rotated
                    // emitter still covers the room's footprint. For example, an unrotated emitter
                    // in a 10 by 6 room gets w 10, h 0 and d 6. InverseTransformDirection ignores
                    // scale, and room height is never used.
                    Vector3 worldXWidth = Vector3.right * roomBounds.size.x;
                    Vector3 worldZWidth = Vector3.forward * roomBounds.size.z;

                    float w = Mathf.Abs(psTransform.InverseTransformDirection(worldXWidth).x) + Mathf.Abs(psTransform.InverseTransformDirection(worldZWidth).x);
                    float h = Mathf.Abs(psTransform.InverseTransformDirection(worldXWidth).y) + Mathf.Abs(psTransform.InverseTransformDirection(worldZWidth).y);
                    float d = Mathf.Abs(psTransform.InverseTransformDirection(worldXWidth).z) + Mathf.Abs(psTransform.InverseTransformDirection(worldZWidth).z);

                    // An axis at 0.01 or less keeps the prefab's own shape scale, so in the
                    // example above the Y scale is unchanged.
                    shape.scale = new Vector3(w > 0.01f ? w : shape.scale.x, h > 0.01f ? h : shape.scale.y, d > 0.01f ? d : shape.scale.z);
                }
            }

            // 4. Replace previous instance if present
            if (tracker.ActiveEffects.TryGetValue(effectType, out GameObject existingEffect) && existingEffect != null)
            {
                Object.Destroy(existingEffect);
            }

            // 5. Track it
            tracker.ActiveEffects[effectType] = roomEffect;
            ActiveEffects.Add(effectType);

            // 6. Auto-cleanup for one-shot blooms/explosions
            if (properties != null && properties.AutoCleanup)
            {
                ParticleSystem ps = roomEffect.GetComponent<ParticleSystem>();
                if (ps != null)
                {
                    // During fast-forward there is no wait, and the instance is destroyed at once.
                    if (!GameFlow.FastForward)
                    {
                        // Wait until the particle system is done playing, or fast-forward
                        await UniTask.WaitUntil(() => !ps.isPlaying || GameFlow.FastForward);
                    }
                    
                    // Cleanup instance
                    if (tracker.ActiveEffects.TryGetValue(effectType, out GameObject activeEffect) && activeEffect != null)
                    {
                        Object.Destroy(activeEffect);
                    }
                    tracker.ActiveEffects.Remove(effectType);
                    ActiveEffects.Remove(effectType);
                }
                return;
            }
            
            // Standard looping effects (like fog or rain) remain until manually removed
        }

        /// <summary>
        /// All work is done synchronously and a completed task is returned. Unlike the apply path,
        /// a missing RoomManager object is tolerated here through ?.
        /// </summary>
        public static UniTask HandleRemoveEffect(AIGameEvent evt)
        {
            RoomEffectType effectType = evt.RoomEffectType;

            var currentRoom = Singleton<RoomManager>.Obj?.CurrentRoom;
            if (currentRoom == null) return UniTask.CompletedTask;

            var tracker = currentRoom.GetComponent<ActiveRoomEffectsTracker>();
            // A room without a tracker, or without this type recorded, is left untouched.
            if (tracker == null || !tracker.ActiveEffects.TryGetValue(effectType, out var roomEffect))
                return UniTask.CompletedTask;

            // Uses the room's handler component rather than destroying the tracked object, which
            // here is the room itself.
            if (effectType == RoomEffectType.PowerBlackout)
            {
                var handler = currentRoom.GetComponent<BlackoutEffectHandler>();
                if (handler != null) handler.RemoveBlackout();
                tracker.ActiveEffects.Remove(effectType);
                ActiveEffects.Remove(effectType);
                return UniTask.CompletedTask;
            }

            if (effectType == RoomEffectType.PartyLights)
            {
                var handler = currentRoom.GetComponent<PartyLightsEffectHandler>();
                if (handler != null) handler.RemoveEffect();
                tracker.ActiveEffects.Remove(effectType);
                ActiveEffects.Remove(effectType);
                return UniTask.CompletedTask;
            }

            // An instance that was already destroyed compares equal to null and goes straight to
            // clearing the records.
            if (roomEffect != null)
            {
                var ps = roomEffect.GetComponent<ParticleSystem>();
                if (ps != null)
                {
                    // Emission stops but live particles finish. The object is destroyed after
                    // duration plus the longest start lifetime, so a 5 second duration with 2
                    // second lifetime is destroyed 7 seconds later.
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    Object.Destroy(roomEffect, ps.main.duration + ps.main.startLifetime.constantMax);
                }
                else
                {
                    Object.Destroy(roomEffect);
                }
            }

            // Both records are cleared, even if the instance was already gone.
            tracker.ActiveEffects.Remove(effectType);
            ActiveEffects.Remove(effectType);

            return UniTask.CompletedTask;
        }
    }

    /// <summary>
    /// Marker component attached to room effect prefabs to provide spawning metadata.
    /// </summary>
    public class RoomEffectProperties : MonoBehaviour
    {
        /// <summary>
        /// Determines which boundary of the room the effect spawns against.
        /// </summary>
        public enum PlacementMode { Ceiling, Floor }

        /// <summary>
        /// Ceiling is the first enum value, so it is the default placement.
        /// </summary>
        [Tooltip("Where to spawn the effect relative to the room bounds.")]
        public PlacementMode Placement;

        /// <summary>
        /// Only takes effect when the prefab's root object has a ParticleSystem.
        /// </summary>
        [Tooltip("If true, effect auto-cleans up after particle system finishes (for one-shot effects).")]
        public bool AutoCleanup;

        /// <summary>
        /// A prefab with no RoomEffectProperties at all is scaled as if this were true.
        /// </summary>
        [Tooltip("If true, scale effect to match room bounds. If false, use prefab's original scale.")]
        public bool ScaleToRoom = true;
    }
}
