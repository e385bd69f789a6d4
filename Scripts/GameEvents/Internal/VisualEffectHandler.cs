/*
 * Spawns particle effect prefabs on room objects and tracks which effects each object carries.
 * Prefabs are loaded once per effect type from Resources and cached. An applied effect is parented
 * to its target and recorded both in the target's ActiveEffectsTracker and in the name-keyed
 * ActiveEffects registry, which the AI layer reads through a delegate installed before the first
 * scene loads. An effect ends through a removal event, through its ParticleSystem finishing when
 * AutoCleanup is set, or through an expiry timer; each of these destroys it through
 * DestroyEffectGameObject and removes both records. A separate one-shot effect plays at an
 * object's bounds without being parented.
 */
using System;
using System.Collections.Generic;
using LanriNia;
using Cysharp.Threading.Tasks;
using UnityEngine;
using AILib;

namespace GameEvents.Internal
{
    /// <summary>
    /// Spawns and manages spatial visual effect Prefabs attached to PelnoRoObjects.
    /// </summary>
    public static class VisualEffectHandler
    {
        public const float DestroyObjectEffectDurationSeconds = 3f;

        /// <summary>
        /// Maps each object name to the effect types currently on it; RemoveFromRegistry drops a
        /// name once its set is empty.
        /// </summary>
        public static readonly Dictionary<string, HashSet<VisualEffectType>> ActiveEffects = new();

        static readonly Dictionary<VisualEffectType, GameObject> prefabCache = new();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Initialize()
        {
            // Runs before the first scene loads, so the AI side can query active effects from the
            // start.
            AIGameDefinition.GetActiveEffectsFunc = GetActiveEffectsList;
        }

        static List<(string targetName, VisualEffectType effectType)> GetActiveEffectsList()
        {
            // Flattens the registry into name/type pairs, one for each effect, so an object
            // carrying two effects yields two pairs.
            var list = new List<(string targetName, VisualEffectType effectType)>();
            foreach (var kvp in ActiveEffects)
                foreach (var effectType in kvp.Value)
                    list.Add((kvp.Key, effectType));
            return list;
        }

        static GameObject GetPrefab(VisualEffectType effectType)
        {
            if (effectType == VisualEffectType.None)
                return null;

            if (prefabCache.TryGetValue(effectType, out var cached))
                return cached;

            // The name of the enum value is the resource path, so each type needs a prefab named
            // after it under Resources/Effects. A failed load is not cached and is tried again on
            // the next call.
            var prefab = Resources.Load<GameObject>($"Effects/{effectType}");
            if (prefab == null)
            {
                Debug.LogError($"[VisualEffectHandler] Missing effect prefab: Resources/Effects/{effectType}");
                return null;
            }

            prefabCache[effectType] = prefab;
            return prefab;
        }

        /// <summary>
        /// Plays a temporary visual effect on a destroyed object before it despawns.
        /// Effect is fire-and-forget; the GameObject lives beyond the parent's destruction.
        /// </summary>
        public static async UniTask PlayTemporaryDestroyEffect(VisualEffectType effectType, Bounds bounds)
        {
            if (effectType == VisualEffectType.None) return;
            if (GameFlow.IsHalted) return;

            var prefab = GetPrefab(effectType);
            if (prefab == null) return;

            var props = prefab.GetComponent<EffectProperties>();
            // Bottom placement puts the effect at the floor of the bounds, centered in X and Z;
            // otherwise it sits at the center of the bounds.
            Vector3 spawnPos = props != null && props.Placement == EffectProperties.PlacementMode.Bottom
                ? new Vector3(bounds.center.x, bounds.min.y, bounds.center.z)
                : bounds.center;

            // The effect has no parent, so it outlives the destroyed object.
            var instance = UnityEngine.Object.Instantiate(prefab, spawnPos, prefab.transform.rotation);

            if (props == null || props.ScaleToTarget)
            {
                // Scales by the larger horizontal extent, e.g. bounds of 2 × 1 × 3 multiply the
                // prefab's scale by 3; near-zero bounds keep the prefab's scale.
                var sizeXZ = Mathf.Max(bounds.size.x, bounds.size.z);
                if (sizeXZ > 0.001f)
                    instance.transform.localScale = prefab.transform.localScale * sizeXZ;
            }

            if (GameFlow.FastForward)
            {
                DestroyEffectGameObject(instance);
                return;
            }

            // Let the particle system play for a moment, then auto-destroy
            var deadline = Time.time + DestroyObjectEffectDurationSeconds;
            while (Time.time < deadline)
            {
                if (GameFlow.FastForward)
                    break;
                await UniTask.Yield();
            }

            DestroyEffectGameObject(instance);
        }

        /// <summary>
        /// Handles an ApplyEffect environmental action.
        /// Instantiates the effect prefab as a child of the target object and tracks it.
        /// </summary>
        public static async UniTask HandleApplyEffect(AIGameEvent evt)
        {
            if (GameFlow.IsHalted) return;

            var room = RoomManager.Obj.CurrentRoom;
            // Targets are looked up by name in the current room only, and an unknown name does
            // nothing.
            if (!room.AllObjectsDict.TryGetValue(evt.Target, out var target))
                return;

            var tracker = target.gameObject.GetOrAddComponent<ActiveEffectsTracker>();

            // If already active, skip duplicate apply
            if (tracker.ActiveEffects.ContainsKey(evt.EffectType))
                return;

            var prefab = GetPrefab(evt.EffectType);
            if (prefab == null) return;

            var props = prefab.GetComponent<EffectProperties>();

            // Compute spawn position: XZ center of bounds, Y per placement
            var bounds = target.GetComponentInChildren<Renderer>()?.bounds
                         ?? new Bounds(target.transform.position, Vector3.one);

            Vector3 spawnPos = props != null && props.Placement == EffectProperties.PlacementMode.Bottom
                ? new Vector3(bounds.center.x, bounds.min.y, bounds.center.z)
                : bounds.center;

            // Parenting to the target makes the effect follow the object and be destroyed with it.
            var instance = UnityEngine.Object.Instantiate(prefab, spawnPos, prefab.transform.rotation, target.transform);

            if (props == null || props.ScaleToTarget)
            {
                var sizeXZ = Mathf.Max(bounds.size.x, bounds.size.z);
                instance.transform.localScale = prefab.transform.localScale * sizeXZ;
            }

            // Destroy any existing effect of the same type before adding new one
            if (tracker.ActiveEffects.TryGetValue(evt.EffectType, out var existing) && existing != null)
                UnityEngine.Object.Destroy(existing);

            // The tracker holds the instance so it can be removed later, and the static registry
            // holds the name for the AI query.
            tracker.ActiveEffects[evt.EffectType] = instance;
            if (!ActiveEffects.TryGetValue(evt.Target, out var effectSet))
                ActiveEffects[evt.Target] = effectSet = new HashSet<VisualEffectType>();
            effectSet.Add(evt.EffectType);

            // If AutoCleanup, monitor the ParticleSystem and despawn when it finishes
            if (props != null && props.AutoCleanup)
            {
                var ps = instance.GetComponent<ParticleSystem>();
                if (ps != null)
                {
                    if (!GameFlow.FastForward)
                    {
                        // The wait ends only when the particle system stops playing or
                        // fast-forward turns on, so an AutoCleanup effect needs a system that
                        // stops by itself.
                        await UniTask.WaitUntil(() => !ps.isPlaying || GameFlow.FastForward);
                    }

                    // Guard against target being destroyed during the await
                    if (tracker.ActiveEffects.TryGetValue(evt.EffectType, out var child) && child != null)
                        DestroyEffectGameObject(child);
                    tracker.ActiveEffects.Remove(evt.EffectType);
                    RemoveFromRegistry(evt.Target, evt.EffectType);
                    return;
                }
            }

            // Fire-and-forget expiry timer if AI specifies a duration
            if (evt.EffectDurationSeconds > 0f)
            {
                // If AutoCleanup is handling the effect through its ParticleSystem, skip the timer
                if (props == null || !props.AutoCleanup || instance.GetComponent<ParticleSystem>() == null)
                    RunEffectExpiry(evt.Target, evt.EffectType, evt.EffectDurationSeconds).Forget();
            }
        }

        /// <summary>
        /// Handles a RemoveEffect environmental action - destroys the effect GameObject immediately.
        /// </summary>
        public static UniTask HandleRemoveEffect(AIGameEvent evt)
        {
            var room = RoomManager.Obj.CurrentRoom;
            if (!room.AllObjectsDict.TryGetValue(evt.Target, out var target))
                return UniTask.CompletedTask;

            // GetComponent is used rather than GetOrAdd, so a remove on an object that never had
            // an effect adds nothing to it.
            var tracker = target.GetComponent<ActiveEffectsTracker>();
            if (tracker == null) return UniTask.CompletedTask;

            if (!tracker.ActiveEffects.TryGetValue(evt.EffectType, out var instance))
                return UniTask.CompletedTask;

            if (instance != null)
                DestroyEffectGameObject(instance);
            // The entry is dropped even when its instance is already destroyed, which keeps the
            // tracker and the registry in step.
            tracker.ActiveEffects.Remove(evt.EffectType);
            RemoveFromRegistry(evt.Target, evt.EffectType);

            return UniTask.CompletedTask;
        }

        static void DestroyEffectGameObject(GameObject instance)
        {
            if (instance == null) return;
            var ps = instance.GetComponent<ParticleSystem>();
            if (ps != null)
            {
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                // Wait for the duration plus the longest particle lifetime,
                // so existing particles can fade out before the object is destroyed.
                UnityEngine.Object.Destroy(instance, ps.main.duration + ps.main.startLifetime.constantMax);
            }
            else
            {
                UnityEngine.Object.Destroy(instance);
            }
        }

        static async UniTaskVoid RunEffectExpiry(string targetName, VisualEffectType effectType, float seconds)
        {
            if (seconds <= 0f) return;
            // Holds the instance tracked when the timer starts; only that exact instance is
            // removed later, so an effect removed and applied again during the wait is not cut
            // short by the old timer.
            GameObject expected = null;
            var startRoom = RoomManager.Obj.CurrentRoom;
            if (startRoom != null && startRoom.AllObjectsDict.TryGetValue(targetName, out var startTarget))
            {
                var startTracker = startTarget.GetComponent<ActiveEffectsTracker>();
                if (startTracker != null)
                    startTracker.ActiveEffects.TryGetValue(effectType, out expected);
            }
            // With fast-forward on, the expiry completes in the same call with no wait.
            if (!GameFlow.FastForward)
            {
                var deadline = Time.time + seconds;
                while (Time.time < deadline)
                {
                    if (GameFlow.FastForward)
                        break;
                    await UniTask.Yield();
                }
            }

            // Guard: scene may have reset or target may no longer exist
            var room = RoomManager.Obj.CurrentRoom;
            if (room == null || !room.AllObjectsDict.TryGetValue(targetName, out var target))
                return;

            var tracker = target.GetComponent<ActiveEffectsTracker>();
            if (tracker == null || !tracker.ActiveEffects.TryGetValue(effectType, out var instance)
                || !ReferenceEquals(instance, expected))
                return;

            DestroyEffectGameObject(instance);
            tracker.ActiveEffects.Remove(effectType);
            RemoveFromRegistry(targetName, effectType);
        }

        static void RemoveFromRegistry(string objectName, VisualEffectType effectType)
        {
            if (!ActiveEffects.TryGetValue(objectName, out var set))
                return;
            set.Remove(effectType);
            if (set.Count == 0)
                ActiveEffects.Remove(objectName);
        }
    }
}
