using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Unity.AI.Navigation;
using Color = UnityEngine.Color;

namespace Utils
{
    /// <summary>
    /// Utility functions for working with Unity's NavMesh system.
    /// </summary>
    public static class NavMeshUtil
    {
        /// <summary>
        /// Builds a NavMesh using the NavMeshSurface component found in the scene.
        /// </summary>
        /// <returns>True if NavMesh was built successfully, false otherwise.</returns>
        public static bool TryBuildSimpleNavMesh()
        {
            // Only the first NavMeshSurface found is used. Any other surfaces in the scene are
            // neither built nor considered.
            NavMeshSurface navMeshSurface = Object.FindFirstObjectByType<NavMeshSurface>();
            if (navMeshSurface == null)
            {
                return false;
            }
            
            navMeshSurface.BuildNavMesh();
            
            return true;
        }

        /// <summary>
        /// Gets all disconnected NavMesh regions in the scene.
        /// </summary>
        /// <returns>A list of NavMeshRegions sorted by area (largest first).</returns>
        public static List<NavMeshRegion> GetNavMeshRegions()
        {
            // Every call rebuilds the NavMesh, including calls made through HasDisconnectedRegions
            // and GetDisconnectedRegionCount. Call it sparingly.
            if (!TryBuildSimpleNavMesh())
            {
                return new List<NavMeshRegion>();
            }

            NavMeshTriangulation triangulation = NavMesh.CalculateTriangulation();
            if (triangulation.vertices == null || triangulation.vertices.Length == 0 ||
                triangulation.indices == null || triangulation.indices.Length == 0)
            {
                return new List<NavMeshRegion>();
            }

            int triangleCount = triangulation.indices.Length / 3;
            // A mesh with a single triangle yields an empty list, not one region. Callers
            // therefore see zero regions for it.
            if (triangleCount < 2)
            {
                return new List<NavMeshRegion>();
            }

            // Adjacency compares every pair of triangles, so cost grows with the square of the
            // triangle count.
            var triangleNeighbors = BuildTriangleAdjacencyGraph(triangulation, triangleCount);
            var regions = FindAllRegions(triangleNeighbors, triangleCount, triangulation);
            
            // Sorted largest area first. Each region's index keeps its discovery order, so after
            // sorting it no longer matches its position in the list.
            regions.Sort((a, b) => b.Area.CompareTo(a.Area));

            return regions;
        }

        /// <summary>
        /// Checks if the scene's NavMesh has disconnected regions that may require special handling.
        /// </summary>
        /// <returns>True if disconnected regions with significant area are found, false otherwise.</returns>
        public static bool HasDisconnectedRegions()
        {
            NavMeshSurface navMeshSurface = Object.FindFirstObjectByType<NavMeshSurface>();
            if (navMeshSurface == null)
            {
                return false;
            }

            float minRegionArea = navMeshSurface.minRegionArea;
            List<NavMeshRegion> regions = GetNavMeshRegions();
            
            if (regions.Count <= 1)
            {
                return false;
            }
            
            // Regions smaller than the surface's minRegionArea do not count. Several tiny islands
            // beside one large region still return false.
            int significantRegionsCount = regions.Count(r => r.Area >= minRegionArea);
            return significantRegionsCount > 1;
        }

        /// <summary>
        /// Counts the number of connected regions in the scene's NavMesh.
        /// </summary>
        /// <returns>The number of connected regions.</returns>
        public static int GetDisconnectedRegionCount()
        {
            NavMeshSurface navMeshSurface = Object.FindFirstObjectByType<NavMeshSurface>();
            if (navMeshSurface == null)
            {
                return 0;
            }

            float minRegionArea = navMeshSurface.minRegionArea;
            List<NavMeshRegion> regions = GetNavMeshRegions();
            // With zero or one region the count is returned without the area filter. A single
            // region below minRegionArea still counts as 1.
            if (regions.Count <= 1)
            {
                return regions.Count;
            }
            return regions.Count(r => r.Area >= minRegionArea);
        }
        
        /// <summary>
        /// Squared threshold, so vertices within 0.001 units of each other count as the same point.
        /// </summary>
        private const float VERTEX_EPSILON_SQR = 0.000001f;

        /// <summary>
        /// Builds an adjacency graph for NavMesh triangles.
        /// </summary>
        private static Dictionary<int, HashSet<int>> BuildTriangleAdjacencyGraph(NavMeshTriangulation triangulation, int triangleCount)
        {
            var triangleNeighbors = new Dictionary<int, HashSet<int>>();
            for (int i = 0; i < triangleCount; i++)
            {
                triangleNeighbors[i] = new HashSet<int>();
            }
            
            for (int i = 0; i < triangleCount; i++)
            {
                int baseIdx = i * 3;
                int v0 = triangulation.indices[baseIdx];
                int v1 = triangulation.indices[baseIdx + 1];
                int v2 = triangulation.indices[baseIdx + 2];
                
                Vector3 pos0 = triangulation.vertices[v0];
                Vector3 pos1 = triangulation.vertices[v1];
                Vector3 pos2 = triangulation.vertices[v2];
                
                for (int j = i + 1; j < triangleCount; j++)
                {
                    int otherBaseIdx = j * 3;
                    int u0 = triangulation.indices[otherBaseIdx];
                    int u1 = triangulation.indices[otherBaseIdx + 1];
                    int u2 = triangulation.indices[otherBaseIdx + 2];
                    
                    Vector3 posU0 = triangulation.vertices[u0];
                    Vector3 posU1 = triangulation.vertices[u1];
                    Vector3 posU2 = triangulation.vertices[u2];
                    
                    bool sharesByIndex = TrianglesShareEdge(v0, v1, v2, u0, u1, u2);
                    // The position test links triangles whose shared corners have separate vertex
                    // indices at the same spot. Without it, such triangles would fall into
                    // separate regions.
                    bool sharesByPosition = TrianglesShareEdgeByPosition(pos0, pos1, pos2, posU0, posU1, posU2);
                    
                    if (sharesByIndex || sharesByPosition)
                    {
                        // Both neighbour sets are updated together, so adjacency stays symmetric
                        // for the breadth-first search.
                        if (!triangleNeighbors[i].Contains(j))
                        {
                            triangleNeighbors[i].Add(j);
                            triangleNeighbors[j].Add(i);
                        }
                    }
                }
            }
            
            return triangleNeighbors;
        }
        
        /// <summary>
        /// Finds all connected regions in the NavMesh triangulation.
        /// </summary>
        private static List<NavMeshRegion> FindAllRegions(
            Dictionary<int, HashSet<int>> triangleNeighbors, 
            int triangleCount, 
            NavMeshTriangulation triangulation)
        {
            List<NavMeshRegion> result = new List<NavMeshRegion>();
            HashSet<int> visited = new HashSet<int>();
            int regionIndex = 0;
            
            // Breadth-first flood fill. Triangles are marked visited when enqueued, not when
            // dequeued, so none is added to a region twice.
            for (int t = 0; t < triangleCount; t++)
            {
                if (!visited.Contains(t))
                {
                    NavMeshRegion region = new NavMeshRegion(regionIndex);
                    Queue<int> queue = new Queue<int>();
                    queue.Enqueue(t);
                    visited.Add(t);
                    
                    while (queue.Count > 0)
                    {
                        int current = queue.Dequeue();
                        region.TriangleIndices.Add(current);
                        
                        foreach (int neighbor in triangleNeighbors[current].Where(n => !visited.Contains(n)))
                        {
                            visited.Add(neighbor);
                            queue.Enqueue(neighbor);
                        }
                    }
                    
                    // Calculate the area of the region
                    region.Area = CalculateRegionArea(region.TriangleIndices, triangulation);
                    result.Add(region);
                    regionIndex++;
                }
            }
            
            return result;
        }
        
        /// <summary>
        /// Calculates the total area of a NavMesh region based on its triangles.
        /// </summary>
        private static float CalculateRegionArea(List<int> triangleIndices, NavMeshTriangulation triangulation)
        {
            float totalArea = 0;
            
            foreach (int triangleIndex in triangleIndices)
            {
                int baseIdx = triangleIndex * 3;
                int v0 = triangulation.indices[baseIdx];
                int v1 = triangulation.indices[baseIdx + 1];
                int v2 = triangulation.indices[baseIdx + 2];
                
                Vector3 pos0 = triangulation.vertices[v0];
                Vector3 pos1 = triangulation.vertices[v1];
                Vector3 pos2 = triangulation.vertices[v2];
                
                // Calculate triangle area using cross product
                Vector3 edge1 = pos1 - pos0;
                Vector3 edge2 = pos2 - pos0;
                // Half the cross product's length is the triangle area. For example, legs of 2 and
                // 3 at a right angle give a cross length of 6 and an area of 3.
                float triangleArea = Vector3.Cross(edge1, edge2).magnitude * 0.5f;
                
                totalArea += triangleArea;
            }
            
            return totalArea;
        }

        /// <summary>
        /// Determines if two triangles share an edge based on vertex indices.
        /// </summary>
        private static bool TrianglesShareEdge(int v0, int v1, int v2, int u0, int u1, int u2)
        {
            int matchCount = 0;
            
            if (v0 == u0 || v0 == u1 || v0 == u2) matchCount++;
            if (v1 == u0 || v1 == u1 || v1 == u2) matchCount++;
            if (v2 == u0 || v2 == u1 || v2 == u2) matchCount++;
            
            // Exactly two shared vertices means a shared edge. One shared vertex is only a
            // touching corner, and three means the same triangle.
            return matchCount == 2;
        }

        /// <summary>
        /// Determines if two triangles share an edge based on vertex positions.
        /// </summary>
        private static bool TrianglesShareEdgeByPosition(
            Vector3 v0, Vector3 v1, Vector3 v2, 
            Vector3 u0, Vector3 u1, Vector3 u2)
        {
            int matchCount = 0;
            
            if (IsDuplicateVertByDistance(v0, u0) || IsDuplicateVertByDistance(v0, u1) || IsDuplicateVertByDistance(v0, u2))
                matchCount++;
                
            if (IsDuplicateVertByDistance(v1, u0) || IsDuplicateVertByDistance(v1, u1) || IsDuplicateVertByDistance(v1, u2))
                matchCount++;
                
            if (IsDuplicateVertByDistance(v2, u0) || IsDuplicateVertByDistance(v2, u1) || IsDuplicateVertByDistance(v2, u2))
                matchCount++;
            
            return matchCount == 2;
        }

        /// <summary>
        /// Determines if two vertices are nearly identical based on squared distance.
        /// </summary>
        private static bool IsDuplicateVertByDistance(Vector3 a, Vector3 b)
        {
            return VectorUtils.DistanceSqr(a, b) < VERTEX_EPSILON_SQR;
        }

        /// <summary>
        /// Every agent is snapped before any agent is enabled. Agents that find no NavMesh within
        /// maxSnapDistance are still enabled, left at their current position.
        /// </summary>
        public static void SetupCharacters(List<NavMeshAgent> agents, float maxSnapDistance = 10f)
        {
            foreach (NavMeshAgent agent in agents)
            {
                // Start by snapping agent to a position on the NavMesh before enabling
                if (NavMesh.SamplePosition(agent.transform.position, out var hit, maxSnapDistance, NavMesh.AllAreas))
                {
                    agent.transform.position = hit.position;
                }
            }

            foreach (NavMeshAgent agent in agents)
            {
                agent.enabled = true;
            }
        }

        public static Vector3 GetApproachPosition(this Vector3 walkerPosition, GameObject target, float targetRadius, List<Vector3> nearbyPositions = null)
        {
            // Snap walkerPosition onto the NavMesh first so the angular probes in
            // every direction produce similar estimated path lengths. Otherwise, if the
            // walker is up against a wall (e.g. reached its previous target via Face),
            // forward and back-right probes get rejected, the sideways probes win even
            // though they require a walk around the obstacle, and the walker is given a
            // path that runs into the wall.
            walkerPosition = ClosestPointOnNavMesh(walkerPosition);

            // Probes are taken at height 0 around the target, whatever the target's own height.
            Vector3 targetCenter = target.transform.position.WithY(0);
            // Aim 0.1 units beyond the target's radius so the chosen spot sits just outside it.
            float desiredRadius = targetRadius + 0.1f;
            NavMeshPath path = new NavMeshPath();

            bool debug = GameConfig.Obj?.DebugOpts?.Characters == true;
            List<(Vector3 position, float pathDist, float crowdPenalty)> debugCandidates = debug ? new List<(Vector3, float, float)>() : null;
            
            Vector3 finalPosition = targetCenter;
            float bestScore = float.MaxValue;
            bool closestFound = false;
            
            foreach (Vector3 dir in ApproachDirections)
            {
                // Each probe must land on the NavMesh within 1 unit. Partial paths are accepted,
                // because only PathInvalid is rejected.
                if (NavMesh.SamplePosition(targetCenter + dir * desiredRadius, out var edgeHit, 1f, NavMesh.AllAreas) &&
                    NavMesh.CalculatePath(walkerPosition, edgeHit.position, NavMesh.AllAreas, path) &&
                    path.status != NavMeshPathStatus.PathInvalid)
                {
                    float length = PathLength(path);
                    float crowd = CrowdingPenaltyFor(edgeHit.position, nearbyPositions);
                    debugCandidates?.Add((edgeHit.position, length, crowd));

                    // Path length and crowding are added in the same units. For example, a 4-unit
                    // path next to a standing character (penalty 5) scores 9 and loses to a 7-unit
                    // path with no one nearby.
                    float score = length + crowd;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        finalPosition = edgeHit.position;
                        closestFound = true;
                    }
                }
            }

            // If no probe works, sample around the centre within max(radius + 1, 2). If that also
            // fails, the flattened target centre is returned unchanged.
            if (!closestFound)
            {
                if (NavMesh.SamplePosition(targetCenter, out var hit, Mathf.Max(targetRadius + 1, 2), NavMesh.AllAreas))
                {
                    if (debug)
                        DrawApproachDebug(target.name, debugCandidates, hit.position);
                    return hit.position;
                }
            }

            if (debug)
                DrawApproachDebug(target.name, debugCandidates, finalPosition);
            return finalPosition;
        }

        /// <summary>
        /// The penalty falls off linearly for each nearby position and is summed, ignoring height.
        /// Distance 0 adds 5, distance 1 adds 2.5, and distance 2 or more adds nothing.
        /// </summary>
        private static float CrowdingPenaltyFor(Vector3 candidate, List<Vector3> nearbyPositions)
        {
            if (nearbyPositions == null || nearbyPositions.Count == 0)
            {
                return 0f;
            }

            float penalty = 0f;
            foreach (Vector3 other in nearbyPositions)
            {
                float distance = Vector3.Distance(candidate.WithY(0), other.WithY(0));
                if (distance < CrowdingRadius)
                {
                    penalty += CrowdingPenalty * (1f - distance / CrowdingRadius);
                }
            }

            return penalty;
        }

        /// <summary>
        /// Eight compass directions. Diagonals use 0.707 per component, about unit length, so all
        /// probes land at the same distance.
        /// </summary>
        private static readonly Vector3[] ApproachDirections = 
        {
            Vector3.forward, 
            new Vector3(0.707f, 0, 0.707f),
            Vector3.right, 
            new Vector3(0.707f, 0, -0.707f),
            Vector3.back, 
            new Vector3(-0.707f, 0, -0.707f),
            Vector3.left, 
            new Vector3(-0.707f, 0, 0.707f)
        };

        private const string ApproachDebugLabel = "ApproachProbe";
        private const float CrowdingRadius = 2f;
        private const float CrowdingPenalty = 5f;

        private static void DrawApproachDebug(string targetName,
                                              List<(Vector3 position, float pathDist, float crowdPenalty)> candidates,
                                              Vector3 chosen)
        {
            ShapeDebugViewer.ClearByLabel(ApproachDebugLabel);
            if (candidates == null)
            {
                return;
            }
            foreach ((Vector3 position, float pathDist, float crowdPenalty) in candidates)
            {
                // The chosen candidate is recognised by position, within about 0.03 units.
                bool isChosen = (position - chosen).sqrMagnitude < 0.001f;
                Color col = isChosen ? Color.green : Color.yellow;
                float size = isChosen ? 0.04f : 0.02f;
                ShapeDebugViewer.LogPosition(position, col, size, ApproachDebugLabel, 5f);
                
                float total = pathDist + crowdPenalty;
                string label = $"path:{pathDist:F1} crowd:{crowdPenalty:F1} total:{total:F1}";
                ShapeDebugViewer.LogText(position + Vector3.up * 0.12f, label, ApproachDebugLabel, 5f);
            }
        }
        /// <summary>
        /// Returns the input unchanged when no NavMesh lies within maxDistance, so the result may
        /// be off the mesh.
        /// </summary>
        public static Vector3 ClosestPointOnNavMesh(Vector3 position, float maxDistance = 2f)
        {
            if (NavMesh.SamplePosition(position, out NavMeshHit hit, maxDistance, NavMesh.AllAreas))
            {
                return hit.position;
            }
            
            return position;
        }
        
        private static float PathLength(NavMeshPath path)
        {
            float length = 0f;
            // A path with fewer than two corners has length 0.
            for (int i = 1; i < path.corners.Length; i++)
            {
                length += Vector3.Distance(path.corners[i - 1], path.corners[i]);
            }
            return length;
        }
        
        /// <summary>
        /// Get a point along a path from the end, at a specified distance
        /// </summary>
        /// <param name="corners">Path corners</param>
        /// <param name="distanceFromEnd">Distance from the end of the path</param>
        /// <returns>Position along the path</returns>
        public static Vector3 GetPointAlongPathFromEnd(Vector3[] corners, float distanceFromEnd)
        {
            // Start from the last corner and work backwards
            for (int i = corners.Length - 1; i > 0; i--)
            {
                // The corners array needs at least one entry. Example: corners (0,0,0) and
                // (10,0,0) with distance 3 give (7,0,0). A distance beyond the whole path returns
                // the first corner.
                float segmentLength = Vector3.Distance(corners[i], corners[i - 1]);
                
                // If we can place the point within this segment
                if (distanceFromEnd <= segmentLength)
                {
                    // Interpolate between the corners
                    return Vector3.Lerp(corners[i], corners[i - 1], distanceFromEnd / segmentLength);
                }
                
                // Otherwise, reduce the remaining distance and continue
                distanceFromEnd -= segmentLength;
            }
            
            // If we've gone through the entire path and still have distance left,
            // return the first corner (start of path)
            return corners[0];
        }

    }
}
