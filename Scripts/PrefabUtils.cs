/*
 * Moves components and child objects from one GameObject onto another by reflection.
 * CopyComponents and CopyComponent read from a temporary instantiated clone of the source, destroy
 * it in a finally block, and push public fields and writable properties through
 * CopyComponentValues, skipping the names in IgnoredPropertiesByType. NavMeshAgent is handled
 * separately: the target is deactivated while the agent is added, the agent is left disabled, and
 * the target is then reactivated. TransferComponentsAndChildren chains the component copy and the
 * child move, then destroys the source.
 */
using HighlightPlus;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;

public static class PrefabUtils
{
    /// <summary>
    /// Property names that CopyComponentValues skips, keyed by exact component type, so a subclass
    /// of a listed type matches no entry. Listing enabled for NavMeshAgent keeps the copy from
    /// overwriting the disabled state that CopyComponent sets first.
    /// </summary>
    static readonly Dictionary<Type, HashSet<string>> IgnoredPropertiesByType = new()
    {
        { typeof(Animator), new HashSet<string> {
            "playbackTime", "recorderStartTime", "recorderStopTime",
            "bodyPosition", "bodyRotation", "lookAtPosition", "lookAtWeight",
            "feetPivotActive", "leftFeetBottomHeight", "rightFeetBottomHeight",
            "speed", "angularSpeed", "isInitialized", "isHuman", "hasRootMotion",
            "humanScale", "isOptimizable", "isMatchingTarget", "isMatchingTargetActive",
            "isMatchingTargetActiveInHierarchy"
        }},
        { typeof(NavMeshAgent), new HashSet<string> {
            "destination", "isStopped", "path", "enabled"
        }},
        { typeof(AudioSource), new HashSet<string> {
            "rolloffFactor", "minVolume", "maxVolume"
        }},
    };

    /// <summary>
    /// skipTypes matches exact runtime types. A component already on the target is overwritten in
    /// place and a missing one is added, so several source components of one type all write into
    /// the first target component of that type.
    /// </summary>
    public static void CopyComponents(GameObject source, GameObject target, HashSet<Type> skipTypes = null)
    {
        var tempClone = UnityEngine.Object.Instantiate(source);
        try
        {
            Component[] sourceComponents = tempClone.GetComponents<Component>();
            NavMeshAgent sourceNavMeshAgent = null;

            foreach(var component in sourceComponents.NonNull())
            {
                // Every GameObject already has exactly one Transform, so it is never copied.
                if (component is Transform) continue;
                if (skipTypes?.Contains(component.GetType()) == true) continue;

                // The agent is held back until all other components are copied, then added in one
                // step below.
                if (component is NavMeshAgent agent)
                {
                    sourceNavMeshAgent = agent;
                    continue;
                }

                Component targetComponent = target.GetComponent(component.GetType());
                if (targetComponent == null)
                {
                    Component newComponent = target.AddComponent(component.GetType());
                    CopyComponentValues(component, newComponent);
                }
                else
                {
                    CopyComponentValues(component, targetComponent);
                }
            }

            // An agent is added only when the target has none; if the target already has one, the
            // source agent's values are not copied.
            if (sourceNavMeshAgent != null && target.GetComponent<NavMeshAgent>() == null)
            {
                target.SetActive(false);
                NavMeshAgent targetAgent = target.AddComponent<NavMeshAgent>();
                CopyComponentValues(sourceNavMeshAgent, targetAgent);
                targetAgent.enabled = false;
                target.SetActive(true);
            }
        }
        finally
        {
            // DestroyImmediate removes the clone at once rather than at the end of the frame, and
            // the finally block makes this happen even when copying throws.
            UnityEngine.Object.DestroyImmediate(tempClone);
        }

        // pick up any new renderers added by the component copy
        var effect = target.GetComponentInParent<HighlightEffect>();
        if (effect != null) effect.Refresh(true);
    }

    /// <summary>
    /// Children are gathered first because reparenting while enumerating source.transform would
    /// change the collection being enumerated. SetParent with false keeps each child's local
    /// position, rotation and scale, so its world placement follows the new parent.
    /// </summary>
    public static void CopyChildren(GameObject source, GameObject target)
    {
        var childrenToMove = new List<Transform>();
        foreach (Transform child in source.transform)
        {
            childrenToMove.Add(child);
        }

        foreach (var child in childrenToMove)
        {
            child.SetParent(target.transform, false);
        }
    }

    /// <summary>
    /// Components are copied before the children move, so the clone made inside CopyComponents
    /// still includes the children. The children are moved off the source so they survive its
    /// destruction, which Unity carries out at the end of the frame.
    /// </summary>
    public static GameObject TransferComponentsAndChildren(GameObject source, GameObject target)
    {
        CopyComponents(source, target);
        CopyChildren(source, target);
        UnityEngine.Object.Destroy(source);
        return target;
    }

    /// <summary>
    /// Copies a single component type and returns without changes when the source lacks it. For
    /// NavMeshAgent the target is deactivated only when a new agent is being added, and the agent
    /// is disabled before the values are copied.
    /// </summary>
    public static void CopyComponent(GameObject source, GameObject target, Type componentType)
    {
        var tempClone = UnityEngine.Object.Instantiate(source);
        try
        {
            var sourceComp = tempClone.GetComponent(componentType);
            if (!sourceComp) return;

            var isNavMeshAgent = componentType == typeof(NavMeshAgent);
            var targetLacksComponent = target.GetComponent(componentType) == null;
            if (isNavMeshAgent && targetLacksComponent) target.SetActive(false);

            var targetComp = target.GetOrAddComponent(componentType);

            if (isNavMeshAgent)
            {
                ((NavMeshAgent)targetComp).enabled = false;
                if (targetLacksComponent) target.SetActive(true);
            }

            CopyComponentValues(sourceComp, targetComp);
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(tempClone);
        }
    }

    /// <summary>
    /// Copies public instance fields, then public properties that are readable and writable, take
    /// no index parameters and are not named name. When the two types differ, an error is logged
    /// and nothing is copied.
    /// </summary>
    private static void CopyComponentValues(Component source, Component target)
    {
        if (source.GetType() != target.GetType())
        {
            Debug.LogError($"Cannot copy component values: types don't match ({source.GetType()} vs {target.GetType()})");
            return;
        }

        var type = source.GetType();
        foreach (var field in type.GetFields())
        {
            if (field.IsStatic) continue;

            var value = field.GetValue(source);
            field.SetValue(target, value);
        }

        foreach (var property in type.GetProperties())
        {
            if (!property.CanRead || !property.CanWrite ||
                property.GetIndexParameters().Length > 0 ||
                property.Name == "name" ||
                ShouldIgnoreProperty(source.GetType(), property.Name))
                continue;

            var value = property.GetValue(source);
            property.SetValue(target, value);
        }
    }

    private static bool ShouldIgnoreProperty(Type componentType, string propertyName)
    {
        return IgnoredPropertiesByType.TryGetValue(componentType, out var ignored) &&
               ignored.Contains(propertyName);
    }
}
