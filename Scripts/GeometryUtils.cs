using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 2D polygon helpers for floor outlines (XZ as Vector2). Polygons are closed rings of vertices
/// in either winding.
/// </summary>
public static class GeometryUtils
{
    /// <summary>
    /// Shoelace area; positive for counter-clockwise rings.
    /// </summary>
    private static float SignedArea(Vector2[] polygon)
    {
        float sum = 0f;
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            sum += polygon[j].x * polygon[i].y - polygon[i].x * polygon[j].y;
        return sum * 0.5f;
    }

    /// <summary>
    /// Enclosed area, whatever the winding.
    /// </summary>
    public static float Area(Vector2[] polygon)
    {
        if (polygon == null || polygon.Length < 3) return 0f;
        return Mathf.Abs(SignedArea(polygon));
    }

    private static Vector2 Centroid(Vector2[] polygon)
    {
        float a = SignedArea(polygon);
        if (Mathf.Abs(a) < 1e-6f)
        {
            var avg = Vector2.zero;
            foreach (var p in polygon) avg += p;
            return avg / polygon.Length;
        }
        float cx = 0f, cy = 0f;
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
        {
            float cross = polygon[j].x * polygon[i].y - polygon[i].x * polygon[j].y;
            cx += (polygon[j].x + polygon[i].x) * cross;
            cy += (polygon[j].y + polygon[i].y) * cross;
        }
        return new Vector2(cx, cy) / (6f * a);
    }

    /// <summary>
    /// Uniformly scales the polygon about its centroid so that it encloses targetArea.
    /// </summary>
    public static Vector2[] ScalePolygonToArea(Vector2[] polygon, float targetArea)
    {
        float area = Area(polygon);
        if (area <= 0f || targetArea <= 0f) return polygon;
        float scale = Mathf.Sqrt(targetArea / area);
        var c = Centroid(polygon);
        var result = new Vector2[polygon.Length];
        for (int i = 0; i < polygon.Length; i++)
            result[i] = c + (polygon[i] - c) * scale;
        return result;
    }

    /// <summary>
    /// Even-odd ray test; points exactly on an edge may land on either side.
    /// </summary>
    public static bool PointInPolygon(Vector2 point, Vector2[] polygon)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
        {
            var a = polygon[i];
            var b = polygon[j];
            if ((a.y > point.y) != (b.y > point.y) &&
                point.x < (b.x - a.x) * (point.y - a.y) / (b.y - a.y) + a.x)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Shortest distance from the point to any edge of the polygon.
    /// </summary>
    public static float DistanceToPolygonEdge(Vector2 point, Vector2[] polygon)
    {
        float best = float.MaxValue;
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            best = Mathf.Min(best, DistanceToSegment(point, polygon[j], polygon[i]));
        return best;
    }

    private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        float len2 = ab.sqrMagnitude;
        float t = len2 > 0f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2) : 0f;
        return Vector2.Distance(p, a + ab * t);
    }

    /// <summary>
    /// Moves every edge outward by distance (inward when negative), joining neighbours at their
    /// mitred corner.
    /// </summary>
    public static Vector2[] OffsetPolygon(Vector2[] polygon, float distance)
    {
        int n = polygon.Length;
        // Outward normal of edge (a→b) is the right-hand perpendicular for counter-clockwise rings.
        float sign = SignedArea(polygon) >= 0f ? 1f : -1f;
        var result = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            var prev = polygon[(i + n - 1) % n];
            var cur = polygon[i];
            var next = polygon[(i + 1) % n];
            var n1 = OutwardNormal(prev, cur, sign);
            var n2 = OutwardNormal(cur, next, sign);
            var bisector = n1 + n2;
            float cos = Vector2.Dot(bisector.normalized, n1);
            if (bisector.sqrMagnitude < 1e-10f || cos < 1e-3f)
                result[i] = cur + n1 * distance;
            else
                result[i] = cur + bisector.normalized * (distance / cos);
        }
        return result;
    }

    private static Vector2 OutwardNormal(Vector2 a, Vector2 b, float sign)
    {
        var d = (b - a).normalized;
        return new Vector2(d.y, -d.x) * sign;
    }

    /// <summary>
    /// Half-planes (nx, nz, d, 0) of a convex ring: a point p is inside when nx*p.x + nz*p.y &lt;= d
    /// for every plane. The normals point outward whatever the winding.
    /// </summary>
    public static Vector4[] ConvexHalfPlanes(Vector2[] convex)
    {
        float sign = SignedArea(convex) >= 0f ? 1f : -1f;
        var planes = new Vector4[convex.Length];
        for (int i = 0; i < convex.Length; i++)
        {
            var a = convex[i];
            var b = convex[(i + 1) % convex.Length];
            var nrm = OutwardNormal(a, b, sign);
            planes[i] = new Vector4(nrm.x, nrm.y, Vector2.Dot(nrm, a), 0f);
        }
        return planes;
    }

    /// <summary>
    /// Splits a simple polygon into convex pieces: ear-clipping triangulation, then neighbouring
    /// pieces are merged while the union stays convex (Hertel-Mehlhorn).
    /// </summary>
    public static List<Vector2[]> ConvexDecomposition(Vector2[] polygon)
    {
        var ring = new List<Vector2>(polygon);
        if (SignedArea(polygon) < 0f) ring.Reverse();

        var pieces = new List<List<Vector2>>();
        foreach (var tri in Triangulate(ring))
            pieces.Add(tri);

        bool merged = true;
        while (merged)
        {
            merged = false;
            for (int i = 0; i < pieces.Count && !merged; i++)
            {
                for (int j = i + 1; j < pieces.Count && !merged; j++)
                {
                    var union = TryMerge(pieces[i], pieces[j]);
                    if (union == null || !IsConvex(union)) continue;
                    pieces[i] = union;
                    pieces.RemoveAt(j);
                    merged = true;
                }
            }
        }

        var result = new List<Vector2[]>(pieces.Count);
        foreach (var p in pieces) result.Add(p.ToArray());
        return result;
    }

    private static List<List<Vector2>> Triangulate(List<Vector2> ccw)
    {
        var triangles = new List<List<Vector2>>();
        var verts = new List<Vector2>(ccw);
        int guard = verts.Count * verts.Count;
        while (verts.Count > 3 && guard-- > 0)
        {
            bool clipped = false;
            for (int i = 0; i < verts.Count; i++)
            {
                var a = verts[(i + verts.Count - 1) % verts.Count];
                var b = verts[i];
                var c = verts[(i + 1) % verts.Count];
                if (Cross(b - a, c - b) <= 1e-7f) continue;
                bool containsOther = false;
                foreach (var p in verts)
                {
                    if (p == a || p == b || p == c) continue;
                    if (InTriangle(p, a, b, c)) { containsOther = true; break; }
                }
                if (containsOther) continue;
                triangles.Add(new List<Vector2> { a, b, c });
                verts.RemoveAt(i);
                clipped = true;
                break;
            }
            if (!clipped) break;
        }
        if (verts.Count >= 3) triangles.Add(verts);
        return triangles;
    }

    private static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

    private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        return Cross(b - a, p - a) >= 0f && Cross(c - b, p - b) >= 0f && Cross(a - c, p - c) >= 0f;
    }

    /// <summary>
    /// Joins two counter-clockwise pieces that share an edge; null when they share none.
    /// </summary>
    private static List<Vector2> TryMerge(List<Vector2> p, List<Vector2> q)
    {
        for (int i = 0; i < p.Count; i++)
        {
            var a = p[i];
            var b = p[(i + 1) % p.Count];
            for (int j = 0; j < q.Count; j++)
            {
                if (q[j] != b || q[(j + 1) % q.Count] != a) continue;
                var union = new List<Vector2>();
                for (int k = 0; k < p.Count; k++) union.Add(p[(i + 1 + k) % p.Count]);
                for (int k = 2; k < q.Count; k++) union.Add(q[(j + k) % q.Count]);
                return union;
            }
        }
        return null;
    }

    private static bool IsConvex(List<Vector2> ccw)
    {
        for (int i = 0; i < ccw.Count; i++)
        {
            var a = ccw[i];
            var b = ccw[(i + 1) % ccw.Count];
            var c = ccw[(i + 2) % ccw.Count];
            if (Cross(b - a, c - b) < -1e-6f) return false;
        }
        return true;
    }
}
