/*
 * Traces an outer outline by casting rays at evenly spaced angles from one interior origin. For
 * each ray it keeps the furthest distance at which the ray leaves any triangle of the object's
 * dominant connected piece. The triangles come from RadialRaySilhouetteConnectivity.Analyze with
 * precision 40; only those whose keys are all in the winning component are kept, and each is
 * rewound counter-clockwise. The origin is chosen from their area-weighted centroid. Each
 * ray-triangle test clips the ray's parameter range against the triangle's three edge half-planes.
 * A ray that finds no exit ahead of the origin adds no point.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CSG.Internal
{
    /// <summary>
    /// Trigonometric ray sweep: <c>resolution</c> evenly spaced rays around an interior
    /// origin, each hitting the furthest triangle of the welded XY-projected triangle soup.
    /// </summary>
    internal static class RadialRaySilhouetteUtils
    {
        /// <summary>
        /// Caches the centroid, which is used both for the area-weighted centre and for the
        /// fallback origin.
        /// </summary>
        private readonly struct Tri2
        {
            public readonly Vector2 A;
            public readonly Vector2 B;
            public readonly Vector2 C;
            public readonly float Area;
            public readonly Vector2 Centroid;

            public Tri2(Vector2 a, Vector2 b, Vector2 c, float area)
            {
                A = a;
                B = b;
                C = c;
                Area = area;
                Centroid = (a + b + c) / 3f;
            }
        }
        internal static List<Vector2> GetOuterBoundary(GameObject sourceObject, int resolution)
        {
            if (sourceObject == null || resolution < 3) return null;

            var tris = CollectConnectedProjectedTriangles(sourceObject, out Vector2 origin);
            if (tris.Count == 0) return null;

            // With resolution 360, step is 2π/360, so ray i points i degrees counter-clockwise
            // from +X.
            float step = Mathf.PI * 2f / resolution;
            var points = new List<Vector2>(resolution);

            using (LanriNia.Internal.RoomGenTimer.Scope(
                $"RadialRay ray-sweep ({tris.Count} tris × {resolution})"))
            for (int i = 0; i < resolution; i++)
            {
                float angle = i * step;
                var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));

                // Only the furthest exit across all triangles is kept; entry distances are
                // ignored, so triangles closer along the same ray do not add points.
                float bestT = float.NegativeInfinity;

                foreach (var tri in tris)
                {
                    if (!TryGetRayTriangleInterval(
                            origin, dir, tri.A, tri.B, tri.C,
                            out _, out float tMax)) continue;
                    if (tMax <= bestT) continue;
                    bestT = tMax;
                }

                // An angle with no exit ahead of the origin is skipped, so the result can have
                // fewer points than resolution and uneven angular gaps.
                if (bestT <= 0f) continue;

                points.Add(origin + dir * bestT);
            }

            return points.Count >= 3 ? points : null;
        }

        /// <summary>
        /// Collects the triangle soup, winds each triangle CCW, discards triangles
        /// not joined to the dominant welded-vertex component (stray fixtures),
        /// and picks an interior origin (area-weighted centroid with fallback to
        /// the triangle whose centroid is closest to the weighted centroid).
        /// </summary>
        private static List<Tri2> CollectConnectedProjectedTriangles(GameObject sourceObject, out Vector2 origin)
        {
            // Precision 40 makes the welding grid 1/40 = 0.025 units.
            float precision = 40f;
            var (projected, component) = RadialRaySilhouetteConnectivity.Analyze(sourceObject, precision);

            var tris = new List<Tri2>(projected.Count);
            float totalArea = 0f;
            var weighted = Vector2.zero;

            foreach (var p in projected)
            {
                if (!component.Contains(p.KA) || !component.Contains(p.KB) ||
                    !component.Contains(p.KC))
                    continue;

                Vector2 a = p.A, b = p.B, c = p.C;
                // Swapping b and c makes Cross2D(a, b, c) non-negative for every triangle, the
                // sign ClipAgainstEdge treats as the inside of each edge.
                if (VectorUtils.Cross2D(a, b, c) < 0f)
                    (b, c) = (c, b);
                var t = new Tri2(a, b, c, p.Area);
                tris.Add(t);
                totalArea += p.Area;
                weighted += t.Centroid * p.Area;
            }

            // Nothing survived the filter: origin defaults to zero and the empty list makes
            // GetOuterBoundary return null.
            if (totalArea <= 0f || tris.Count == 0)
            {
                origin = Vector2.zero;
                return tris;
            }

            var centroid = weighted / totalArea;
            // The weighted centroid can fall in a gap, for example in an L or ring shape; the
            // fallback uses the triangle centroid nearest to it, which lies inside that triangle.
            if (IsPointInsideUnion(centroid, tris))
            {
                origin = centroid;
            }
            else
            {
                float bestSq = float.PositiveInfinity;
                origin = tris[0].Centroid;
                for (int i = 0; i < tris.Count; i++)
                {
                    float sq = (tris[i].Centroid - centroid).sqrMagnitude;
                    if (sq < bestSq)
                    {
                        bestSq = sq;
                        origin = tris[i].Centroid;
                    }
                }
            }
            return tris;
        }

        private static bool IsPointInsideUnion(Vector2 point, List<Tri2> triangles)
        {
            for (int i = 0; i < triangles.Count; i++)
            {
                var t = triangles[i];
                if (SilhouetteCommonUtils.IsPointInTriangle(point, t.A, t.B, t.C))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the [tMin, tMax] interval where the ray stays inside the CCW
        /// triangle (tMin >= 0 since the origin is interior). False if the ray
        /// misses the triangle or the travel is behind the origin.
        /// </summary>
        private static bool TryGetRayTriangleInterval(
            Vector2 origin, Vector2 dir, Vector2 a, Vector2 b, Vector2 c,
            out float tMin, out float tMax)
        {
            tMin = 0f;
            tMax = float.PositiveInfinity;

            if (!ClipAgainstEdge(origin, dir, a, b, ref tMin, ref tMax)) return false;
            if (!ClipAgainstEdge(origin, dir, b, c, ref tMin, ref tMax)) return false;
            if (!ClipAgainstEdge(origin, dir, c, a, ref tMin, ref tMax)) return false;

            // The remaining range must be non-empty and must end ahead of the origin; tMin starts
            // at 0, so travel behind the origin is never counted.
            return tMax >= tMin && tMax > 0f;
        }

        private static bool ClipAgainstEdge(
            Vector2 origin, Vector2 dir, Vector2 v0, Vector2 v1,
            ref float tMin, ref float tMax)
        {
            Vector2 edge = v1 - v0;
            // The signed side value at ray parameter t is f + g·t, where f is the origin's side of
            // the edge and g is how fast the value changes along dir.
            float f = VectorUtils.Cross2D(v0, v1, origin);
            float g = VectorUtils.Cross2D(Vector2.zero, edge, dir);
            // A ray parallel to the edge never crosses it, so it is inside for its whole length
            // when f ≥ 0 and misses otherwise.
            if (Mathf.Abs(g) < 1e-7f)
            {
                return f >= 0f;
            }
            // Where the side value reaches zero: with f = -2 and g = 4, the ray crosses onto the
            // inner side at t = 0.5. If g is positive the ray is entering, which raises tMin; if g
            // is negative it is leaving, which lowers tMax.
            float hit = -f / g;
            if (g > 0f)
            {
                if (hit > tMin) tMin = hit;
            }
            else
            {
                if (hit < tMax) tMax = hit;
            }
            return tMax >= tMin;
        }
    }
}
