// Stand-in geometry for the physics queries: a collider is an oriented box (its local shape's box turned, scaled and moved by its
// transform); a non-convex mesh collider answers rays by its triangles, as the physics engine does.
using System;

namespace UnityEngine
{
    /// <summary>An oriented box: centre, three unit axes and the half size along each.</summary>
    internal readonly struct OrientedBox
    {
        public readonly Vector3 Center, X, Y, Z, Half;

        public OrientedBox(Vector3 center, Vector3 x, Vector3 y, Vector3 z, Vector3 half)
        {
            Center = center; X = x; Y = y; Z = z; Half = half;
        }

        public Vector3 Axis(int i) => i == 0 ? X : i == 1 ? Y : Z;

        public static OrientedBox FromLocal(Bounds local, Matrix4x4 m)
        {
            Vector3 cx = m.MultiplyVector(Vector3.right), cy = m.MultiplyVector(Vector3.up), cz = m.MultiplyVector(Vector3.forward);
            var half = new Vector3(local.extents.x * cx.magnitude, local.extents.y * cy.magnitude, local.extents.z * cz.magnitude);
            Vector3 x = Unit(cx, Vector3.Cross(cy, cz), Vector3.right), y = Unit(cy, Vector3.Cross(cz, x), Vector3.up);
            Vector3 z = Unit(cz, Vector3.Cross(x, y), Vector3.forward);
            return new OrientedBox(m.MultiplyPoint3x4(local.center), x, y, z, half);
        }

        public static OrientedBox FromQuery(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            if (orientation == default) orientation = Quaternion.identity;
            return new OrientedBox(center, orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward,
                new Vector3(Mathf.Abs(halfExtents.x), Mathf.Abs(halfExtents.y), Mathf.Abs(halfExtents.z)));
        }

        private static Vector3 Unit(Vector3 v, Vector3 fallback, Vector3 world)
        {
            if (v.sqrMagnitude > 1e-12f) return v.normalized;
            if (fallback.sqrMagnitude > 1e-12f) return fallback.normalized;
            return world;
        }

        public OrientedBox Grown(float r) => new OrientedBox(Center, X, Y, Z, Half + Vector3.one * r);

        public Vector3 ToLocal(Vector3 p)
        {
            var d = p - Center;
            return new Vector3(Vector3.Dot(d, X), Vector3.Dot(d, Y), Vector3.Dot(d, Z));
        }

        public bool Contains(Vector3 p, float tolerance = 0f)
        {
            var l = ToLocal(p);
            return Mathf.Abs(l.x) <= Half.x + tolerance && Mathf.Abs(l.y) <= Half.y + tolerance && Mathf.Abs(l.z) <= Half.z + tolerance;
        }

        public Vector3 ClosestPoint(Vector3 p)
        {
            var l = ToLocal(p);
            return Center + X * Mathf.Clamp(l.x, -Half.x, Half.x) + Y * Mathf.Clamp(l.y, -Half.y, Half.y) + Z * Mathf.Clamp(l.z, -Half.z, Half.z);
        }

        /// <summary>Separating-axis test; boxes that only touch (within <paramref name="skin"/>) do not overlap.</summary>
        public bool Penetrates(in OrientedBox o, float skin)
        {
            var t = o.Center - Center;
            Span<Vector3> axes = stackalloc Vector3[15];
            int n = 0;
            for (int i = 0; i < 3; i++) axes[n++] = Axis(i);
            for (int i = 0; i < 3; i++) axes[n++] = o.Axis(i);
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    var c = Vector3.Cross(Axis(i), o.Axis(j));
                    if (c.sqrMagnitude > 1e-8f) axes[n++] = c.normalized;
                }
            for (int k = 0; k < n; k++)
            {
                var l = axes[k];
                if (Mathf.Abs(Vector3.Dot(t, l)) >= Radius(l) + o.Radius(l) - skin) return false;
            }
            return true;
        }

        private float Radius(Vector3 l) => Half.x * Mathf.Abs(Vector3.Dot(X, l)) + Half.y * Mathf.Abs(Vector3.Dot(Y, l)) + Half.z * Mathf.Abs(Vector3.Dot(Z, l));

        /// <summary>Where a ray from outside enters the box (slabs in the box's frame), with the face's outward normal.</summary>
        public bool Raycast(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = -dir;
            var o = ToLocal(origin);
            var d = new Vector3(Vector3.Dot(dir, X), Vector3.Dot(dir, Y), Vector3.Dot(dir, Z));
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < -Half[i] || o[i] > Half[i]) return false;
                    continue;
                }
                float t1 = (-Half[i] - o[i]) / d[i], t2 = (Half[i] - o[i]) / d[i];
                float near = Mathf.Min(t1, t2), far = Mathf.Max(t1, t2);
                if (near > tMin) { tMin = near; axis = i; sign = d[i] > 0 ? -1f : 1f; }
                tMax = Mathf.Min(tMax, far);
                if (tMin > tMax) return false;
            }
            if (axis < 0 || tMin < 0f) return false;
            distance = tMin;
            normal = Axis(axis) * sign;
            return true;
        }
    }

    public partial class Collider
    {
        internal OrientedBox Box => OrientedBox.FromLocal(LocalBounds, transform.localToWorldMatrix);

        /// <summary>Ray against the collider's surface; a ray starting inside a solid shape does not hit it.</summary>
        internal virtual bool Cast(Vector3 origin, Vector3 dir, float radius, out float distance, out Vector3 normal)
        {
            // A sphere cast becomes a ray against the box grown by the radius on every axis, so
            // near edges and corners it reports hits earlier than Unity, whose sweep sees rounded
            // edges there.
            var box = radius > 0f ? Box.Grown(radius) : Box;
            return box.Raycast(origin, dir, out distance, out normal);
        }
    }

    public partial class MeshCollider
    {
        internal override bool Cast(Vector3 origin, Vector3 dir, float radius, out float distance, out Vector3 normal)
        {
            // With a sphere cast (radius above 0), a convex mesh or no mesh, this stub falls back
            // to the grown bounds box, unlike Unity, which sweeps the sphere against the mesh's
            // triangles or convex hull.
            if (convex || sharedMesh == null || radius > 0f) return base.Cast(origin, dir, radius, out distance, out normal);
            distance = float.MaxValue; normal = -dir;
            var m = transform.localToWorldMatrix;
            var v = sharedMesh.vertices;
            var tris = sharedMesh.triangles;
            bool found = false;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = m.MultiplyPoint3x4(v[tris[i]]), b = m.MultiplyPoint3x4(v[tris[i + 1]]), c = m.MultiplyPoint3x4(v[tris[i + 2]]);
                if (!RayTriangle(origin, dir, a, b, c, out float t) || t >= distance) continue;
                distance = t;
                var n = Vector3.Cross(b - a, c - a).normalized;
                normal = Vector3.Dot(n, dir) > 0 ? -n : n;
                found = true;
            }
            if (!found) distance = 0f;
            return found;
        }

        private static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Mathf.Abs(det) < 1e-9f) return false;
            float inv = 1f / det;
            var s = o - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < -1e-5f || u > 1f + 1e-5f) return false;
            var q = Vector3.Cross(s, e1);
            float w = Vector3.Dot(d, q) * inv;
            if (w < -1e-5f || u + w > 1f + 1e-5f) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f;
        }
    }
}
