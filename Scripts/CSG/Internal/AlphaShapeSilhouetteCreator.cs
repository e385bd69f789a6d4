/*
 * Builds a concave outline of an object's vertices flattened onto XY. It starts from the convex
 * hull of the distinct points, then repeatedly splits any hull edge longer than a threshold by
 * inserting the nearby point closest to that edge's midpoint, and finally drops vertices that sit
 * too close to a neighbour. The alpha value only scales that threshold relative to the hull's mean
 * edge length. GetBoundary returns the outline alone, with a warning and null when a stage leaves
 * fewer than three points, and CreateSilhouette passes the outline to the extruder.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace CSG.Internal
{
    /// <summary>
    /// 2D alpha-shapes silhouette creation.
    /// Refines the convex hull of the projected vertices into a concave hull and
    /// extrudes it into a silhouette mesh.
    /// </summary>
    internal static class AlphaShapeSilhouetteCreator
    {
        /// <summary>
        /// Creates an extruded silhouette mesh with the given Z-axis inset on the sides.
        /// </summary>
        internal static Mesh CreateSilhouette(GameObject sourceObject, float extrudeDepth = 2.5f, float alpha = 0.1f, float silhouetteInsetScale = 0.98f)
        {
            // With no outline, or one of fewer than three points, there is no polygon to extrude,
            // so no mesh is built and null is returned.
            var boundary = GetBoundary(sourceObject, alpha);
            if (boundary == null || boundary.Count < 3)
            {
                return null;
            }

            return SilhouetteMeshExtruderUtils.CreateExtrudedMesh(boundary, extrudeDepth, silhouetteInsetScale);
        }

        internal static List<Vector2> GetBoundary(GameObject sourceObject, float alpha = 0.1f)
        {
            // The connected-vertex set is preferred; if it gives fewer than three points, every
            // local-space vertex is used instead, flattened by dropping Z.
            var uniqueVertices = SilhouetteCommonUtils.CollectConnectedVertices2D(sourceObject, 1000f);
            
            if (uniqueVertices.Count < 3)
            {
                var allVertices = SilhouetteCommonUtils.CollectAllVerticesLocalSpace(sourceObject);
                if (allVertices.Count == 0)
                {
                    Debug.LogWarning("AlphaShapeSilhouetteCreator: No vertices found in source object");
                    return null;
                }
                uniqueVertices = allVertices.Select(v => new Vector2(v.x, v.y)).ToList();
            }
            
            // Deduplication runs on whichever source was used, so the count check below counts
            // distinct positions rather than repeated copies of shared vertices.
            uniqueVertices = SilhouetteCommonUtils.RemoveDuplicatePoints(uniqueVertices, 0.0001f);
            if (uniqueVertices.Count < 3)
            {
                Debug.LogWarning("AlphaShapeSilhouetteCreator: Not enough points after deduplication");
                return null;
            }
            
            var boundary = CreateAlphaShape(uniqueVertices, alpha);
            if (boundary.Count < 3)
            {
                Debug.LogWarning("AlphaShapeSilhouetteCreator: Failed to create valid boundary");
                return null;
            }
            
            return boundary;
        }
        
        private static List<Vector2> CreateAlphaShape(List<Vector2> points, float alpha)
        {
            if (points.Count < 3)
            {
                return points;
            }
            
            var convexHull = SilhouetteCommonUtils.CreateConvexHull(points);
            if (convexHull.Count < 3)
            {
                return convexHull;
            }
            
            // Mean hull edge length; the modulo includes the closing edge from the last vertex
            // back to the first.
            float avgEdgeLength = 0;
            for (int i = 0; i < convexHull.Count; i++)
            {
                int next = (i + 1) % convexHull.Count;
                avgEdgeLength += Vector2.Distance(convexHull[i], convexHull[next]);
            }
            avgEdgeLength /= convexHull.Count;
            
            // With the default alpha 0.1 the threshold is 1.2 times the mean edge, e.g. a hull
            // averaging 5 units splits only edges longer than 6; a larger alpha raises the
            // threshold, so fewer edges are split and the outline stays closer to convex.
            float maxEdgeLength = avgEdgeLength * (1f + alpha * 2f);
            
            var concaveHull = CreateConcaveHullFromConvex(points, convexHull, maxEdgeLength);
            
            return concaveHull;
        }
        
        private static List<Vector2> CreateConcaveHullFromConvex(List<Vector2> allPoints, List<Vector2> convexHull, float maxEdgeLength)
        {
            // Works on a copy so inserting points leaves the caller's convex hull list untouched.
            var hull = new List<Vector2>(convexHull);
            
            bool improved = true;
            // Each while iteration inserts at most one point, so the cap limits growth to twice
            // the starting vertex count even if long edges keep finding candidates.
            int maxIterations = hull.Count * 2;
            int iteration = 0;
            
            while (improved && iteration < maxIterations && hull.Count >= 3)
            {
                improved = false;
                iteration++;
                
                // The scan stops at the first edge that receives a point; the next while iteration
                // rescans from index 0 over the updated hull, because the insert shifted the
                // indices.
                for (int i = 0; i < hull.Count && !improved; i++)
                {
                    int nextIndex = (i + 1) % hull.Count;
                    Vector2 edgeStart = hull[i];
                    Vector2 edgeEnd = hull[nextIndex];
                    float edgeLength = Vector2.Distance(edgeStart, edgeEnd);
                    
                    if (edgeLength > maxEdgeLength)
                    {
                        Vector2 edgeMid = (edgeStart + edgeEnd) * 0.5f;
                        Vector2 edgeDir = (edgeEnd - edgeStart).normalized;
                        
                        Vector2? bestPoint = null;
                        float bestScore = float.MaxValue;
                        
                        foreach (var point in allPoints)
                        {
                            // Points already on the hull, within 0.001, are skipped so no vertex
                            // is inserted twice.
                            if (hull.Any(hp => Vector2.Distance(point, hp) < 0.001f))
                            {
                                continue;
                            }
                            
                            // A candidate must project strictly between the edge's endpoints;
                            // among those, the score is straight-line distance to the edge
                            // midpoint.
                            float projection = Vector2.Dot(point - edgeStart, edgeDir);
                            if (projection > 0 && projection < edgeLength)
                            {
                                float distToMid = Vector2.Distance(point, edgeMid);
                                
                                if (distToMid < bestScore)
                                {
                                    bestScore = distToMid;
                                    bestPoint = point;
                                }
                            }
                        }
                        
                        // The winner must lie within half the edge length of the midpoint, i.e.
                        // inside the circle having the edge as diameter: for a 10-unit edge,
                        // within 5 units. Inserting at nextIndex places it between edgeStart and
                        // edgeEnd, replacing one edge with two.
                        if (bestPoint.HasValue && bestScore < edgeLength * 0.5f)
                        {
                            hull.Insert(nextIndex, bestPoint.Value);
                            improved = true;
                            break;
                        }
                    }
                }
            }
            
            return CleanConcaveHull(hull);
        }
        
        private static List<Vector2> CleanConcaveHull(List<Vector2> hull)
        {
            // Removing any vertex from a triangle would leave no polygon, so hulls under four
            // vertices are returned as they are.
            if (hull.Count < 4)
            {
                return hull;
            }
            
            var cleaned = new List<Vector2>();
            float minDistance = 0.01f;
            
            for (int i = 0; i < hull.Count; i++)
            {
                int prev = (i - 1 + hull.Count) % hull.Count;
                int next = (i + 1) % hull.Count;
                
                float distToPrev = Vector2.Distance(hull[i], hull[prev]);
                float distToNext = Vector2.Distance(hull[i], hull[next]);
                
                // Neighbours are taken from the uncleaned hull, not the growing cleaned list, so
                // when two vertices are 0.005 apart both fail the 0.01 test and both are dropped.
                if (distToPrev > minDistance && distToNext > minDistance)
                {
                    cleaned.Add(hull[i]);
                }
            }
            
            // If cleaning would leave fewer than three vertices, the uncleaned hull is returned
            // instead.
            return cleaned.Count >= 3 ? cleaned : hull;
        }
    }
}
