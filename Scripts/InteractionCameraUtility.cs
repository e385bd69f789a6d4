using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>Framing maths for the interaction camera.</summary>
public static class InteractionCameraUtility
{
    /// <summary>The box around all the objects (renderers, else their positions) and its centre.</summary>
    public static (Vector3, Bounds) CombineBounds(IEnumerable<GameObject> objects)
    {
        Bounds? combined = null;
        foreach (var go in objects.Where(o => o != null))
        {
            var b = go.Bounds();
            if (b.size == Vector3.zero) b = new Bounds(go.transform.position, Vector3.one * 0.1f);
            if (combined == null) combined = b;
            else { var c = combined.Value; c.Encapsulate(b); combined = c; }
        }
        var result = combined ?? new Bounds(Vector3.zero, Vector3.zero);
        return (result.center, result);
    }

    /// <summary>
    /// How far from the box's centre a camera looking back along <paramref name="direction"/> must be
    /// for the whole box to fit its view (vertical field of view in degrees, width/height aspect).
    /// </summary>
    public static float CalculateDistanceToFitBounds(Bounds bounds, Vector3 direction, float fovDegrees, float aspectRatio)
    {
        var dir = direction.sqrMagnitude > 1e-6f ? direction.normalized : Vector3.back;
        var rot = Quaternion.LookRotation(-dir);
        var right = rot * Vector3.right;
        var up = rot * Vector3.up;
        float halfW = 0f, halfH = 0f, depth = 0f;
        foreach (var c in bounds.GetBoundsCorners())
        {
            var d = c - bounds.center;
            halfW = Mathf.Max(halfW, Mathf.Abs(Vector3.Dot(d, right)));
            halfH = Mathf.Max(halfH, Mathf.Abs(Vector3.Dot(d, up)));
            depth = Mathf.Max(depth, Vector3.Dot(d, dir));
        }
        float vHalf = Mathf.Max(1f, fovDegrees) * 0.5f * Mathf.Deg2Rad;
        float hHalf = Mathf.Atan(Mathf.Tan(vHalf) * Mathf.Max(0.1f, aspectRatio));
        float dist = Mathf.Max(halfH / Mathf.Tan(vHalf), halfW / Mathf.Tan(hHalf));
        return dist + depth;
    }
}
