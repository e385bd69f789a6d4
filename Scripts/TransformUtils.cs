using UnityEngine;

public static class TransformUtils
{
    /// <summary>
    /// True when obj is parent itself or lies anywhere under it.
    /// </summary>
    public static bool HasParentOrSelf(this GameObject obj, GameObject parent)
    {
        if (obj == null || parent == null) return false;
        return obj.transform.IsChildOf(parent.transform);
    }

    /// <summary>
    /// Yaw-only rotation that turns something standing at from towards target.
    /// </summary>
    public static Quaternion Face(Vector3 from, Vector3 target)
    {
        var dir = target - from;
        dir.y = 0f;
        return dir.sqrMagnitude < 1e-8f ? Quaternion.identity : Quaternion.LookRotation(dir, Vector3.up);
    }
}
