using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// World-space bounds of objects measured from their renderers, and bounds arithmetic.
/// </summary>
public static class BoundsUtils
{
    /// <summary>
    /// World bounds of every active renderer under the object. Without renderers the colliders are
    /// used; with neither, a zero-size box at the object's position.
    /// </summary>
    public static UnityEngine.Bounds Bounds(this GameObject obj)
    {
        bool found = false;
        var result = new UnityEngine.Bounds(obj.transform.position, Vector3.zero);
        foreach (var r in obj.GetComponentsInChildren<Renderer>())
        {
            if (!r.enabled || r is ParticleSystemRenderer) continue;
            if (!found) result = r.bounds;
            else result.Encapsulate(r.bounds);
            found = true;
        }
        if (found) return result;

        foreach (var c in obj.GetComponentsInChildren<Collider>())
        {
            if (!c.enabled) continue;
            if (!found) result = c.bounds;
            else result.Encapsulate(c.bounds);
            found = true;
        }
        return result;
    }

    public static UnityEngine.Bounds Bounds(this Component component) => component.gameObject.Bounds();

    /// <summary>
    /// Bounds measured with the root at the origin, unrotated and unscaled, so the size is the
    /// object's own size along its local axes. The transform is restored afterwards.
    /// </summary>
    public static UnityEngine.Bounds BoundsAtIdentityTransform(GameObject obj)
    {
        var t = obj.transform;
        var pos = t.position;
        var rot = t.rotation;
        var scale = t.localScale;
        t.position = Vector3.zero;
        t.rotation = Quaternion.identity;
        t.localScale = Vector3.one;
        try
        {
            return Bounds(obj);
        }
        finally
        {
            t.localScale = scale;
            t.rotation = rot;
            t.position = pos;
        }
    }

    /// <summary>
    /// Floor area covered in XZ.
    /// </summary>
    public static float Footprint(this UnityEngine.Bounds bounds) => bounds.size.x * bounds.size.z;

    /// <summary>
    /// Horizontal radius: the larger XZ half-extent.
    /// </summary>
    public static float GetBoundingRadius(GameObject obj)
    {
        var b = Bounds(obj);
        return Mathf.Max(b.extents.x, b.extents.z);
    }

    /// <summary>
    /// Height of the bounds' top above the ground, never negative.
    /// </summary>
    public static float GroundClampedHeight(UnityEngine.Bounds bounds, float groundY) => Mathf.Max(0f, bounds.max.y - groundY);

    /// <summary>
    /// Centers of the cells of a cellSize grid laid over the bounds in XZ, at the bounds' center
    /// height. Partial cells at the far edges are left out.
    /// </summary>
    public static IEnumerable<Vector3> XZGridCenters(this UnityEngine.Bounds bounds, float cellSize)
    {
        int nx = Mathf.FloorToInt(bounds.size.x / cellSize);
        int nz = Mathf.FloorToInt(bounds.size.z / cellSize);
        for (int ix = 0; ix < nx; ix++)
        {
            for (int iz = 0; iz < nz; iz++)
            {
                yield return new Vector3(
                    bounds.min.x + (ix + 0.5f) * cellSize,
                    bounds.center.y,
                    bounds.min.z + (iz + 0.5f) * cellSize);
            }
        }
    }

    /// <summary>
    /// World bounds of the skinned mesh in its current pose, from the baked vertices rather than
    /// the renderer's loose bounds.
    /// </summary>
    public static UnityEngine.Bounds GetTightBoundsWorld(this SkinnedMeshRenderer renderer)
    {
        var mesh = new Mesh();
        renderer.BakeMesh(mesh);
        var vertices = mesh.vertices;
        Object.Destroy(mesh);
        if (vertices == null || vertices.Length == 0)
            return renderer.bounds;

        // BakeMesh keeps the renderer's scale out, so only position and rotation are applied.
        var t = renderer.transform;
        var matrix = Matrix4x4.TRS(t.position, t.rotation, Vector3.one);
        var result = new UnityEngine.Bounds(matrix.MultiplyPoint3x4(vertices[0]), Vector3.zero);
        for (int i = 1; i < vertices.Length; i++)
            result.Encapsulate(matrix.MultiplyPoint3x4(vertices[i]));
        return result;
    }

    /// <summary>
    /// Top center of the object's bounds, where labels above it are anchored.
    /// </summary>
    public static Vector3 GetStaticTopPosition(GameObject obj)
    {
        var b = Bounds(obj);
        return new Vector3(b.center.x, b.max.y, b.center.z);
    }
}
