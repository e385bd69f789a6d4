using System.Linq;
using UnityEngine;

/// <summary>Scene-object helpers for movement and fading.</summary>
public static class GameObjectExtensions
{
    /// <summary>True when one transform is the other or one of its ancestors (either way round).</summary>
    public static bool IsInSameHierarchy(this Transform a, Transform b) =>
        a != null && b != null && (a == b || a.IsChildOf(b) || b.IsChildOf(a));

    /// <summary>
    /// How far from the object's centre its body reaches on the floor plane: a character's capsule
    /// radius, otherwise half the smaller side of its footprint.
    /// </summary>
    public static float GetCollisionRadius(this GameObject obj)
    {
        if (obj == null) return 0f;
        var cc = obj.GetComponentInParent<CharacterController>() ?? obj.GetComponentInChildren<CharacterController>();
        if (cc != null) return cc.radius * Mathf.Max(cc.transform.lossyScale.x, cc.transform.lossyScale.z);
        var b = obj.Bounds();
        return Mathf.Max(0f, Mathf.Min(b.extents.x, b.extents.z));
    }

    /// <summary>
    /// Puts a new child named <paramref name="name"/> at <paramref name="localPosition"/> between the
    /// transform and all its current children; returns the new child.
    /// </summary>
    public static Transform InsertChildAndReparent(this Transform parent, string name, Vector3 localPosition)
    {
        var children = parent.Cast<Transform>().ToList();
        var inserted = new GameObject(name).transform;
        inserted.SetParent(parent, false);
        inserted.localPosition = localPosition;
        foreach (var child in children) child.SetParent(inserted, true);
        return inserted;
    }
}

public static class EnumerableItemExtensions
{
    /// <summary>A sequence holding just <paramref name="item"/>.</summary>
    public static System.Collections.Generic.IEnumerable<T> SingleItemAsEnumerable<T>(this T item)
    {
        yield return item;
    }
}
