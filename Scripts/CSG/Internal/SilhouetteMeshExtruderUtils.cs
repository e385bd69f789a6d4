using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CSG.Internal
{
    /// <summary>
    /// Extrudes a 2D polygon silhouette into a 3D mesh by generating a filled extruded mesh.
    /// Creates front and back faces with side walls to form a prism.
    /// </summary>
    internal static class SilhouetteMeshExtruderUtils
    {
        /// <summary>
        /// Creates an extruded mesh from a 2D silhouette polygon.
        /// </summary>
        /// <param name="silhouette">2D points forming the silhouette boundary</param>
        /// <param name="depth">Extrusion depth in Z direction</param>
        /// <param name="silhouetteInsetScale">Scale factor to shrink the silhouette (1.0 = full size)</param>
        /// <returns>3D mesh with front/back faces and side walls</returns>
        internal static Mesh CreateExtrudedMesh(List<Vector2> silhouette, float depth, float silhouetteInsetScale = 0.98f)
        {
            // Fewer than three points cannot enclose an area, so no mesh is built and the caller
            // gets null.
            if (silhouette.Count < 3)
                return null;

            // Scale silhouette towards its center
            silhouette = ScaleSilhouetteFromCenter(silhouette, silhouetteInsetScale);

            // Normalize winding to counter-clockwise before triangulation so the ear-clipping
            // cross-product convention is consistent regardless of input orientation.
            if (IsClockwise(silhouette))
                silhouette.Reverse();

            // Triangulate the silhouette polygon
            var triangles = TriangulateConcavePolygon(silhouette);
            // Ear clipping can stop early on self-intersecting or degenerate outlines and return
            // only part of the fill. Only a fully empty result is rejected here.
            if (triangles == null || triangles.Length == 0)
            {
                Debug.LogWarning("SilhouetteMeshExtruder: Failed to triangulate polygon.");
                return null;
            }

            var mesh = new Mesh();
            var vertices = new List<Vector3>();
            var meshTriangles = new List<int>();

            // The slab is centred on Z = 0, so a depth of 2.5 puts the faces at +1.25 and -1.25.
            float halfDepth = depth * 0.5f;

            // Create front and back vertices for each point
            int pointCount = silhouette.Count;

            // Front face vertices (Z = +halfDepth)
            foreach (var point in silhouette)
            {
                // Front vertices take indices 0..pointCount-1. The back-face and side-wall index
                // maths depends on this layout.
                vertices.Add(new Vector3(point.x, point.y, halfDepth));
            }

            // Back face vertices (Z = -halfDepth)
            foreach (var point in silhouette)
            {
                // Back vertices sit at index i + pointCount, mirroring each front vertex.
                vertices.Add(new Vector3(point.x, point.y, -halfDepth));
            }

            // Front face triangles (CCW winding for outward-facing normals)
            meshTriangles.AddRange(triangles);

            // Back face triangles (reversed winding for outward-facing normals)
            for (int i = 0; i < triangles.Length; i += 3)
            {
                // Swapping the second and third index flips the triangle so the back face points
                // toward -Z.
                meshTriangles.Add(triangles[i] + pointCount);
                meshTriangles.Add(triangles[i + 2] + pointCount);
                meshTriangles.Add(triangles[i + 1] + pointCount);
            }

            // Side wall triangles
            for (int i = 0; i < pointCount; i++)
            {
                // The modulo wraps the last point back to the first, which closes the side wall.
                int nextI = (i + 1) % pointCount;

                // Front and back vertex indices for current and next point
                int front0 = i;
                int front1 = nextI;
                // Each side is a quad between points i and i+1, split into two triangles that
                // share the front1-back0 diagonal.
                int back0 = i + pointCount;
                int back1 = nextI + pointCount;

                // Two triangles per quad side
                meshTriangles.Add(front0);
                // This order gives outward-facing side walls only because the outline was made
                // counter-clockwise above.
                meshTriangles.Add(back0);
                meshTriangles.Add(front1);

                meshTriangles.Add(front1);
                meshTriangles.Add(back0);
                meshTriangles.Add(back1);
            }

            // Vertices are shared between the faces and the walls, so RecalculateNormals averages
            // across the rim edges. The result is smoothed edges rather than hard ones.
            mesh.vertices = vertices.ToArray();
            mesh.triangles = meshTriangles.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            return mesh;
        }

        /// <summary>
        /// Scales the silhouette towards its center.
        /// </summary>
        /// <param name="points">Original silhouette points</param>
        /// <param name="scale">Scale factor (1.0 = no change, 0.9 = 10% smaller)</param>
        /// <returns>Scaled silhouette points</returns>
        private static List<Vector2> ScaleSilhouetteFromCenter(List<Vector2> points, float scale)
        {
            // Returning the input list unchanged means the later Reverse call modifies the
            // caller's list when the scale is about 1.
            if (points.Count == 0 || Mathf.Approximately(scale, 1f))
                return points;

            // Calculate center
            var center = Vector2.zero;
            foreach (var p in points)
                center += p;
            // The centre is the average of the vertices, not the area centroid, so densely sampled
            // stretches pull it toward them.
            center /= points.Count;

            // Scale each point towards center
            var scaledPoints = new List<Vector2>(points.Count);
            foreach (var p in points)
            {
                // Each point moves along the line to the centre. With scale 0.98, a point 1.0 away
                // ends up 0.98 away.
                var scaledPoint = center + (p - center) * scale;
                scaledPoints.Add(scaledPoint);
            }

            return scaledPoints;
        }

        internal static bool IsClockwise(List<Vector2> points)
        {
            float sum = 0f;
            for (int i = 0; i < points.Count; i++)
            {
                Vector2 p1 = points[i];
                Vector2 p2 = points[(i + 1) % points.Count];
                // This sums twice the signed area with the sign flipped. For the square
                // (0,0),(1,0),(1,1),(0,1) the sum is -2, meaning counter-clockwise.
                sum += (p2.x - p1.x) * (p2.y + p1.y);
            }
            // Using (p2.x - p1.x) * (p2.y + p1.y) (shoelace terms):
            //   Positive → clockwise (using +Y = up convention)
            //   Negative → counter-clockwise
            return sum > 0f;
        }

        /// <summary>
        /// Triangulates a concave polygon using ear clipping.
        /// </summary>
        internal static int[] TriangulateConcavePolygon(List<Vector2> points)
        {
            var triangles = new List<int>();
            if (points.Count < 3)
                return triangles.ToArray();

            var remainingIndices = Enumerable.Range(0, points.Count).ToList();

            // Each pass removes one vertex, so n-3 passes are enough. The cap of 2n only guards
            // the loop.
            int safety = points.Count * 2;
            int iterations = 0;

            while (remainingIndices.Count > 3 && iterations < safety)
            {
                bool earFound = false;

                for (int i = 0; i < remainingIndices.Count; i++)
                {
                    int prev = (i - 1 + remainingIndices.Count) % remainingIndices.Count;
                    int curr = i;
                    int next = (i + 1) % remainingIndices.Count;

                    int p = remainingIndices[prev];
                    int c = remainingIndices[curr];
                    int n = remainingIndices[next];

                    if (IsEar(points, p, c, n, remainingIndices))
                    {
                        triangles.Add(p);
                        triangles.Add(c);
                        triangles.Add(n);
                        remainingIndices.RemoveAt(curr);
                        earFound = true;
                        break;
                    }
                }

                // If no ear exists, the polygon stays partly unfilled and the triangles found so
                // far are returned.
                if (!earFound)
                    break;

                iterations++;
            }

            // Add final triangle
            if (remainingIndices.Count == 3)
            {
                triangles.Add(remainingIndices[0]);
                triangles.Add(remainingIndices[1]);
                triangles.Add(remainingIndices[2]);
            }

            return triangles.ToArray();
        }

        private static bool IsEar(List<Vector2> points, int p, int c, int n, List<int> remainingIndices)
        {
            Vector2 pa = points[p];
            Vector2 pb = points[c];
            Vector2 pc = points[n];

            // Check if this is a convex vertex (cross > 0 for CCW winding)
            float cross = VectorUtils.Cross2D(pa, pb, pc);
            // Reflex vertices and collinear vertices (cross of 0) are both rejected. This assumes
            // counter-clockwise winding.
            if (cross <= 0)
                return false;

            // Check if any other point is inside this triangle
            foreach (int idx in remainingIndices)
            {
                // Only the triangle's own vertices are skipped. A duplicate position under another
                // index still counts as inside and blocks the ear.
                if (idx == p || idx == c || idx == n)
                    continue;

                if (SilhouetteCommonUtils.IsPointInTriangle(points[idx], pa, pb, pc))
                    return false;
            }

            return true;
        }

    }
}
