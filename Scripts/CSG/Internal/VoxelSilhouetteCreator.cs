using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CSG.Internal
{
    /// <summary>
    /// Voxel-based silhouette extractor. Creates a 2D silhouette from a 3D model
    /// using voxel-based boundary tracing for accurate shape approximation.
    /// </summary>
    internal static class VoxelSilhouetteCreator
    {
        /// <summary>
        /// Creates a voxel-based silhouette mesh from the source object.
        /// </summary>
        /// <param name="sourceObject">The 3D object to extract silhouette from</param>
        /// <param name="extrudeDepth">Depth of the extruded silhouette</param>
        /// <param name="voxelSize">Size of each voxel (smaller = more detailed silhouette)</param>
        /// <param name="silhouetteInsetScale">Scale factor for silhouette inset</param>
        /// <returns>Mesh representing the silhouette</returns>
        internal static Mesh CreateSilhouette(GameObject sourceObject, float extrudeDepth = 2.5f, float voxelSize = 0.035f, float silhouetteInsetScale = 0.98f)
        {
            // Collect connected XY coordinates (includes child meshes)
            var silhouette = SilhouetteCommonUtils.CollectConnectedVertices2D(sourceObject, 1000f);

            // As a fallback, all local-space vertices are projected onto XY by dropping Z.
            if (silhouette.Count < 3)
            {
                var vertices = SilhouetteCommonUtils.CollectAllVerticesLocalSpace(sourceObject);
                if (vertices.Count == 0)
                {
                    Debug.LogWarning("VoxelSilhouetteCreator: No vertices found in source object");
                    return null;
                }

                // Points from this fallback are unordered. The voxel pass below links them in list
                // order and fills the enclosed cells, so the result stays a solid region.
                silhouette = vertices.Select(v => new Vector2(v.x, v.y)).ToList();
            }

            // Trace boundary using voxel grid
            var boundaryPoints = CreateVoxelBoundary(silhouette, voxelSize);

            if (boundaryPoints.Count < 3)
            {
                Debug.LogWarning("VoxelSilhouetteCreator: Failed to create valid boundary");
                return null;
            }

            Debug.Log($"VoxelSilhouetteCreator: Created boundary with {boundaryPoints.Count} points");

            // Create extruded mesh
            return SilhouetteMeshExtruderUtils.CreateExtrudedMesh(boundaryPoints, extrudeDepth, silhouetteInsetScale);
        }

        /// <summary>
        /// Gets the boundary points from the source object.
        /// </summary>
        internal static List<Vector2> GetBoundary(GameObject sourceObject, float voxelSize = 0.035f)
        {
            var silhouette = SilhouetteCommonUtils.CollectConnectedVertices2D(sourceObject, 1000f);

            if (silhouette.Count < 3)
            {
                var vertices = SilhouetteCommonUtils.CollectAllVerticesLocalSpace(sourceObject);
                if (vertices.Count == 0)
                    return null;

                silhouette = vertices.Select(v => new Vector2(v.x, v.y)).ToList();
            }

            // Remove duplicate points to avoid zero-length edges
            silhouette = SilhouetteCommonUtils.RemoveDuplicatePoints(silhouette, 0.0001f);

            return CreateVoxelBoundary(silhouette, voxelSize);
        }

        /// <summary>
        /// Creates voxel-based boundary by rasterizing points and tracing outer edge.
        /// </summary>
        private static List<Vector2> CreateVoxelBoundary(List<Vector2> points, float voxelSize)
        {
            if (points.Count < 3) return points;

            // Compute bounding box
            float minX = points.Min(p => p.x);
            float maxX = points.Max(p => p.x);
            float minY = points.Min(p => p.y);
            float maxY = points.Max(p => p.y);

            // Create voxel grid
            int gridWidth = Mathf.CeilToInt((maxX - minX) / voxelSize) + 2;
            int gridHeight = Mathf.CeilToInt((maxY - minY) / voxelSize) + 2;

            // Rasterize: mark which voxels contain points
            var occupiedVoxels = new HashSet<(int, int)>();

            // Add voxels from points
            foreach (var p in points)
            {
                // Cells are indexed from the bounding-box corner. Cells holding a point are marked
                // here; edges and the enclosed interior are marked below.
                int vx = Mathf.FloorToInt((p.x - minX) / voxelSize);
                int vy = Mathf.FloorToInt((p.y - minY) / voxelSize);
                occupiedVoxels.Add((vx, vy));
            }

            // Mark cells along the edges between consecutive points so sparse vertices form a closed outline
            for (int i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                int samples = Mathf.CeilToInt(Vector2.Distance(a, b) / (voxelSize * 0.5f)) + 1;
                for (int s = 0; s <= samples; s++)
                {
                    var q = Vector2.Lerp(a, b, (float)s / samples);
                    occupiedVoxels.Add((Mathf.FloorToInt((q.x - minX) / voxelSize), Mathf.FloorToInt((q.y - minY) / voxelSize)));
                }
            }

            // Fill the interior: every grid cell not reachable from outside the outline is occupied
            var outside = new HashSet<(int, int)>();
            var queue = new Queue<(int, int)>();
            outside.Add((-1, -1));
            queue.Enqueue((-1, -1));
            while (queue.Count > 0)
            {
                var c = queue.Dequeue();
                for (int d = 0; d < 4; d++)
                {
                    var o = GetDirectionOffset(d);
                    var n = (c.Item1 + o.Item1, c.Item2 + o.Item2);
                    if (n.Item1 < -1 || n.Item1 > gridWidth || n.Item2 < -1 || n.Item2 > gridHeight) continue;
                    if (occupiedVoxels.Contains(n) || !outside.Add(n)) continue;
                    queue.Enqueue(n);
                }
            }
            for (int x = 0; x < gridWidth; x++)
            {
                for (int y = 0; y < gridHeight; y++)
                {
                    if (!outside.Contains((x, y)))
                        occupiedVoxels.Add((x, y));
                }
            }

            Debug.Log($"VoxelSilhouetteCreator: Voxel grid: {gridWidth}x{gridHeight}, occupied voxels: {occupiedVoxels.Count}");

            // Find boundary voxels (occupied voxels with at least one empty neighbor)
            var boundaryVoxels = new List<(int, int)>();
            foreach (var voxel in occupiedVoxels)
            {
                bool hasEmptyNeighbor = false;
                // An occupied cell counts as a boundary cell if any of its eight neighbours is
                // empty.
                for (int dx = -1; dx <= 1 && !hasEmptyNeighbor; dx++)
                {
                    for (int dy = -1; dy <= 1 && !hasEmptyNeighbor; dy++)
                    {
                        if (dx == 0 && dy == 0) continue;
                        var neighbor = (voxel.Item1 + dx, voxel.Item2 + dy);
                        if (!occupiedVoxels.Contains(neighbor))
                            hasEmptyNeighbor = true;
                    }
                }
                if (hasEmptyNeighbor)
                    boundaryVoxels.Add(voxel);
            }

            Debug.Log($"VoxelSilhouetteCreator: Found {boundaryVoxels.Count} boundary voxels");

            if (boundaryVoxels.Count < 3)
            {
                Debug.LogWarning("VoxelSilhouetteCreator: Not enough boundary voxels, falling back to convex hull");
            }

            // Trace boundary to create ordered polygon
            var boundaryPoints = TraceVoxelBoundary(boundaryVoxels, occupiedVoxels, minX, minY, voxelSize);
            
            if (boundaryPoints.Count < 3)
            {
                Debug.LogWarning("VoxelSilhouetteCreator: Boundary tracing failed, falling back to convex hull");
            }
            // The tolerance is half a voxel, so steps smaller than a cell are removed. With
            // voxelSize 0.035 that is 0.0175.
            return SimplifyBoundary(boundaryPoints, voxelSize * 0.5f);
        }

        /// <summary>
        /// Traces the boundary of occupied voxels using contour following.
        /// </summary>
        private static List<Vector2> TraceVoxelBoundary(
            List<(int, int)> boundaryVoxels, 
            HashSet<(int, int)> occupiedVoxels,
            float offsetX, float offsetY, 
            float voxelSize)
        {
            var result = new List<Vector2>();
            if (boundaryVoxels.Count == 0) return result;

            // Start from leftmost bottom voxel
            var start = boundaryVoxels[0];
            foreach (var v in boundaryVoxels)
            {
                // The start is the cell with the smallest x, and the smallest y among ties.
                // Nothing lies to the west of it.
                if (v.Item1 < start.Item1 || (v.Item1 == start.Item1 && v.Item2 < start.Item2))
                    start = v;
            }

            var current = start;
            var direction = 3; // Start facing "north"
            var visited = new HashSet<(int, int, int)>();
            
            // The budget is eight steps per boundary cell. It stops the trace on shapes where it
            // would never return to the start.
            int safety = boundaryVoxels.Count * 8;
            int steps = 0;

            do
            {
                // Add current voxel center as boundary point
                var worldPos = new Vector2(offsetX + (current.Item1 + 0.5f) * voxelSize, 
                                           offsetY + (current.Item2 + 0.5f) * voxelSize);
                result.Add(worldPos);

                // Find next boundary voxel (moving around)
                bool found = false;
                // Turns are tried in the order right, straight, left, back relative to the current
                // heading. The trace follows any occupied cell, not only boundary cells.
                for (int turn = -1; turn <= 2; turn++)
                {
                    int newDir = (direction + turn + 4) % 4;
                    var offset = GetDirectionOffset(newDir);
                    var neighbor = (current.Item1 + offset.Item1, current.Item2 + offset.Item2);

                    if (occupiedVoxels.Contains(neighbor))
                    {
                        current = neighbor;
                        direction = newDir;
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    Debug.LogWarning("VoxelSilhouetteCreator: Boundary tracing stuck");
                    break;
                }

                var state = (current.Item1, current.Item2, direction);
                // Reaching the same cell with the same heading twice means the trace is looping,
                // so it stops there.
                if (visited.Contains(state)) break;
                visited.Add(state);

                steps++;
                if (steps >= safety) break;

            } while (current != start || steps < 4);

            return result;
        }

        private static (int, int) GetDirectionOffset(int direction)
        {
            switch (direction % 4)
            {
                // Directions run clockwise with +Y as north, so adding 1 is a right turn.
                case 0: return (1, 0);   // East
                case 1: return (0, -1);  // South
                case 2: return (-1, 0);  // West
                case 3: return (0, 1);   // North
                default: return (0, 0);
            }
        }

        private static List<Vector2> SimplifyBoundary(List<Vector2> points, float tolerance)
        {
            if (points.Count < 3) return points;

            // Keep first and last points
            var keep = new bool[points.Count];
            keep[0] = true;
            // The first and last traced points are always kept. They are usually the same start
            // cell, so the ends match.
            keep[points.Count - 1] = true;

            // Recursive Douglas-Peucker
            SimplifyRecursive(points, 0, points.Count - 1, tolerance, keep);

            var result = new List<Vector2>();
            for (int i = 0; i < points.Count; i++)
            {
                if (keep[i]) result.Add(points[i]);
            }

            return result.Count >= 3 ? result : points;
        }

        private static void SimplifyRecursive(List<Vector2> points, int start, int end, float tolerance, bool[] keep)
        {
            // A span with no interior point has nothing to drop.
            if (end - start < 2) return;

            float maxDist = 0;
            int maxIdx = start;

            for (int i = start + 1; i < end; i++)
            {
                float dist = PointToLineDistance(points[i], points[start], points[end]);
                if (dist > maxDist)
                {
                    maxDist = dist;
                    maxIdx = i;
                }
            }

            // The farthest point is kept and both halves are handled recursively. Points within
            // tolerance of the chord are discarded.
            if (maxDist > tolerance)
            {
                keep[maxIdx] = true;
                SimplifyRecursive(points, start, maxIdx, tolerance, keep);
                SimplifyRecursive(points, maxIdx, end, tolerance, keep);
            }
        }

        private static float PointToLineDistance(Vector2 point, Vector2 lineStart, Vector2 lineEnd)
        {
            var line = lineEnd - lineStart;
            float len = line.magnitude;
            // If the two line ends nearly coincide, the distance is measured to lineStart to avoid
            // dividing by zero.
            if (len < 0.0001f)
                return Vector2.Distance(point, lineStart);

            // Clamping measures the distance to the segment rather than the infinite line.
            float u = Mathf.Clamp01(Vector2.Dot(point - lineStart, line) / (len * len));
            var closest = lineStart + u * line;
            return Vector2.Distance(point, closest);
        }
    }
}
