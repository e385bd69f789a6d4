/*
 * Builds the silhouette outline by combining the radial ray sweep with a convex hull of the
 * object's distinct projected vertices. Each ray point is clamped against the hull using the
 * vertices' centroid, then inward dents are pushed outward in three smoothing passes around that
 * same centre. If the hull fails, the sweep result is returned; if the sweep fails, the hull is
 * returned. CreateSilhouette extrudes whatever outline comes back.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CSG.Internal
{
    /// <summary>
    /// Silhouette by radial ray sweep.
    /// With resolution = 360 this is exactly one 1-degree ray per integer angle,
    /// followed by clamping to the convex hull and smoothing of inward dents.
    /// </summary>
    internal static class SectorSilhouetteCreator
    {
        internal static Mesh CreateSilhouette(GameObject sourceObject, int resolution = 360, float extrudeDepth = 2.5f, float silhouetteInsetScale = 0.98f)
        {
            var boundary = GetBoundary(sourceObject, resolution);
            if (boundary is not { Count: >= 3 })
            {
                return null;
            }

            return SilhouetteMeshExtruderUtils.CreateExtrudedMesh(boundary, extrudeDepth, silhouetteInsetScale);
        }

        internal static List<Vector2> GetBoundary(GameObject sourceObject, int resolution = 360)
        {
            List<Vector2> outer;
            using (LanriNia.Internal.RoomGenTimer.Scope("RadialRay GetOuterBoundary"))
                outer = RadialRaySilhouetteUtils.GetOuterBoundary(sourceObject, resolution);

            List<Vector2> safeguardPointsLocal;
            using (LanriNia.Internal.RoomGenTimer.Scope("ConvexHull safeguard verts"))
                safeguardPointsLocal = SilhouetteCommonUtils.CollectUniqueVertices2D(sourceObject, 1000f);

            // With fewer than three vertices no hull can be built, so the radial result is
            // returned as is, even when it is null.
            if (safeguardPointsLocal.Count < 3)
            {
                return outer;
            }

            var convexHull = SilhouetteCommonUtils.CreateConvexHull(safeguardPointsLocal);
            if (convexHull == null || convexHull.Count < 3)
            {
                Debug.LogWarning("SectorSilhouetteCreator: Failed to compute convex hull safeguard, using radial boundary only");
                return outer;
            }

            // The hull is checked before the sweep result, so when both fail this point is never
            // reached and the null sweep result is returned from the branch above.
            if (outer == null || outer.Count < 3)
            {
                Debug.LogWarning("SectorSilhouetteCreator: Radial boundary failed, using convex hull");
                return convexHull;
            }

            // One centre serves both clamping and smoothing, so both measure radii from the same
            // point.
            var center = SilhouetteCommonUtils.GetCentroid(safeguardPointsLocal);

            var clamped = new List<Vector2>(outer.Count);
            int clampedCount = 0;
            foreach (var point in outer)
            {
                // Points are clamped one by one in ray order, so the clamped list keeps the
                // sweep's angular ordering.
                var c = SilhouetteCommonUtils.ClampToConvexHull(point, center, convexHull);
                clamped.Add(c);
                if (c != point) clampedCount++;
            }

            var smoothed = SmoothBoundary(clamped, center);

            if (smoothed.Count < 3)
            {
                return null;
            }

            return smoothed;
        }
        
        private static List<Vector2> SmoothBoundary(List<Vector2> boundary, Vector2 center)
        {
            // Fewer than five points are returned unsmoothed.
            if (boundary.Count < 5) return boundary;
            
            var smoothed = new List<Vector2>(boundary);
            
            // Three passes over the list, updated in place, so a point moved earlier in a pass
            // already counts as the neighbour of the point after it.
            for (int pass = 0; pass < 3; pass++)
            {
                for (int i = 0; i < smoothed.Count; i++)
                {
                    int prev = (i - 1 + smoothed.Count) % smoothed.Count;
                    int next = (i + 1) % smoothed.Count;
                    
                    var prevPoint = smoothed[prev];
                    var currentPoint = smoothed[i];
                    var nextPoint = smoothed[next];
                    
                    float prevDist = Vector2.Distance(prevPoint, center);
                    float currentDist = Vector2.Distance(currentPoint, center);
                    float nextDist = Vector2.Distance(nextPoint, center);
                    
                    float avgNeighborDist = (prevDist + nextDist) * 0.5f;
                    
                    // Only dents are lifted. With neighbours at radii 10 and 12 the average is 11
                    // and the limit is 10.67, so a point at radius 10 moves out to 11 along its
                    // own direction, while one at 10.8 stays put. Points further out than their
                    // neighbours are never pulled inward.
                    if (currentDist < avgNeighborDist * 0.97f)
                    {
                        Vector2 dir = (currentPoint - center).normalized;
                        smoothed[i] = center + dir * avgNeighborDist;
                    }
                }
            }
            
            return smoothed;
        }
    }
}
