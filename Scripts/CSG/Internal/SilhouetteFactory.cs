using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace CSG.Internal
{
	/// <summary>
	/// Common utilities for silhouette creation methods.
	/// All silhouette creators inherit from these methods.
	/// </summary>
	internal static class SilhouetteCommonUtils
	{

		internal static List<Vector3> CollectAllVerticesLocalSpace(GameObject sourceObject)
		{
			var allLocalVerts = new List<Vector3>();

			var meshFilters = sourceObject.GetComponentsInChildren<MeshFilter>();
			foreach (var mf in meshFilters)
			{
				if (mf.sharedMesh == null) continue;
			
				var vertices = mf.sharedMesh.vertices;
				for (int i = 0; i < vertices.Length; i++)
				{
					var worldPos = mf.transform.TransformPoint(vertices[i]);
					var localPos = sourceObject.transform.InverseTransformPoint(worldPos);
					allLocalVerts.Add(localPos);
				}
			}

			return allLocalVerts;
		}

		internal static List<Vector3> CollectConnectedVerticesLocalSpace(GameObject sourceObject, float precision = 1000f)
		{
			var meshFilters = sourceObject.GetComponentsInChildren<MeshFilter>();
			if (meshFilters.Length == 0)
				return new List<Vector3>();

			var allLocalVerts = new List<Vector3>();
			var allTriangles = new List<int>();

			var vertexCache = new Dictionary<(int, int, int), int>();

			foreach (var mf in meshFilters)
			{
				if (mf.sharedMesh == null) continue;

				var mesh = mf.sharedMesh;
				var vertices = mesh.vertices;
				var triangles = mesh.triangles;
				// indexMap turns this mesh's own vertex indices into indices of the merged list,
				// so triangles from every mesh point at the shared welded vertices.
				var indexMap = new int[vertices.Length];

				for (int i = 0; i < vertices.Length; i++)
				{
					var worldPos = mf.transform.TransformPoint(vertices[i]);
					var localPos = sourceObject.transform.InverseTransformPoint(worldPos);

					// Positions are snapped to a grid of 1/precision units, so with precision 1000
					// two vertices closer than about 0.0005 on every axis share one index. This
					// welds seams between submeshes and separate MeshFilters so their triangles
					// join into one component.
					var counterKey = (Mathf.RoundToInt(localPos.x * precision),
						Mathf.RoundToInt(localPos.y * precision),
						Mathf.RoundToInt(localPos.z * precision));

					int globalIndex;
					if (!vertexCache.TryGetValue(counterKey, out globalIndex))
					{
						globalIndex = allLocalVerts.Count;
						allLocalVerts.Add(localPos);
						vertexCache[counterKey] = globalIndex;
					}
					indexMap[i] = globalIndex;
				}

				for (int i = 0; i < triangles.Length; i += 3)
				{
					allTriangles.Add(indexMap[triangles[i]]);
					allTriangles.Add(indexMap[triangles[i + 1]]);
					allTriangles.Add(indexMap[triangles[i + 2]]);
				}
			}

			// With fewer than 3 welded vertices or no whole triangle there is nothing to split
			// into components, so every vertex is returned unfiltered.
			if (allLocalVerts.Count < 3 || allTriangles.Count < 3)
				return allLocalVerts;

			// BUILD ADJACENCY
			var vertexToTriangles = new Dictionary<int, List<int>>();
			var adjacency = new Dictionary<int, HashSet<int>>();

			for (int i = 0; i < allLocalVerts.Count; i++)
			{
				vertexToTriangles[i] = new List<int>();
				adjacency[i] = new HashSet<int>();
			}

			// Each triangle is recorded by the offset of its first index in allTriangles, a
			// multiple of 3; the area pass below reads triIndex, triIndex + 1 and triIndex + 2
			// from that offset.
			for (int i = 0; i < allTriangles.Count; i += 3)
			{
				int i0 = allTriangles[i];
				int i1 = allTriangles[i + 1];
				int i2 = allTriangles[i + 2];

				vertexToTriangles[i0].Add(i);
				vertexToTriangles[i1].Add(i);
				vertexToTriangles[i2].Add(i);

				adjacency[i0].Add(i1);
				adjacency[i0].Add(i2);
				adjacency[i1].Add(i0);
				adjacency[i1].Add(i2);
				adjacency[i2].Add(i0);
				adjacency[i2].Add(i1);
			}

			// FIND CONNECTED COMPONENT SIZES AND AREAS
			var visited = new bool[allLocalVerts.Count];
			var components = new List<(HashSet<int> vertices, HashSet<int> triangles)>();

			// Breadth-first flood over triangle edges. A vertex is marked visited when it is
			// queued, so it lands in exactly one component. A vertex used by no triangle becomes
			// its own component with zero area.
			for (int startVertex = 0; startVertex < allLocalVerts.Count; startVertex++)
			{
				if (visited[startVertex]) continue;

				var component = new HashSet<int>();
				var componentTriangles = new HashSet<int>();
				var queue = new Queue<int>();

				queue.Enqueue(startVertex);
				visited[startVertex] = true;

				while (queue.Count > 0)
				{
					int v = queue.Dequeue();
					component.Add(v);

					foreach (int triIndex in vertexToTriangles[v])
					{
						componentTriangles.Add(triIndex);
					}

					foreach (int neighbor in adjacency[v])
					{
						if (!visited[neighbor])
						{
							visited[neighbor] = true;
							queue.Enqueue(neighbor);
						}
					}
				}

				components.Add((component, componentTriangles));
			}

			if (components.Count == 0)
			{
				return allLocalVerts;
			}

			// If only one component, return it directly
			if (components.Count == 1)
			{
				return allLocalVerts;
			}

			// FILTER SMALLEST COMPONENTS BY AREA
			var componentInfo = new List<(float area, HashSet<int> vertices)>();
			foreach (var (vertices, triangles) in components)
			{
				// Each triangle adds half its cross product length, e.g. edges (1,0,0) and (0,1,0)
				// add 0.5.
				float totalArea = 0f;

				foreach (int triIndex in triangles)
				{
					var v0 = allLocalVerts[allTriangles[triIndex]];
					var v1 = allLocalVerts[allTriangles[triIndex + 1]];
					var v2 = allLocalVerts[allTriangles[triIndex + 2]];
					totalArea += Vector3.Cross(v1 - v0, v2 - v0).magnitude * 0.5f;
				}

				componentInfo.Add((totalArea, vertices));
			}

			// SORT BY AREA (DESCENDING)
			componentInfo = componentInfo.OrderByDescending(c => c.area).ToList();

			// KEEP ALL BUT THE SMALLEST COMPONENTS
			HashSet<int> finalConnectedVertices = new HashSet<int>();

			// Keep all components except the last one (smallest)
			int componentsToKeep = componentInfo.Count - 1;

			for (int i = 0; i < componentsToKeep; i++)
			{
				foreach (int v in componentInfo[i].vertices)
				{
					finalConnectedVertices.Add(v);
				}
			}

			// Log statistics
			int totalComponents = componentInfo.Count;
			int totalVertices = allLocalVerts.Count;
			int keptVertices = finalConnectedVertices.Count;
			float removedArea = componentInfo[componentInfo.Count - 1].area;

			Debug.Log($"SilhouetteCommonUtils: Kept {componentsToKeep}/{totalComponents} components ({keptVertices} verts), " +
			          $"filtered smallest ({removedArea:F3} sq units, {totalVertices - keptVertices} verts).");

			// Return only the final connected vertices
			return finalConnectedVertices.Select(idx => allLocalVerts[idx]).ToList();
		}

		/// <summary>
		/// Extracts 2D points (XY) from mesh vertices in local space of source object.
		/// </summary>
		internal static List<Vector2> CollectConnectedVertices2D(GameObject sourceObject, float precision = 1000f)
		{
			var verts3d = CollectConnectedVerticesLocalSpace(sourceObject, precision);
			return verts3d.Select(v => new Vector2(v.x, v.y)).ToList();
		}

		internal static List<Vector2> CollectAllVertices2D(GameObject sourceObject)
		{
			var verts3d = CollectAllVerticesLocalSpace(sourceObject);
			return verts3d.Select(v => new Vector2(v.x, v.y)).ToList();
		}

		internal static List<Vector2> CollectUniqueVertices2D(GameObject obj, float precision = 1000f)
		{
			List<Vector2> points = new List<Vector2>();
			var dictionary = new Dictionary<(int, int), Vector2>();

			MeshFilter[] meshFilters = obj.GetComponentsInChildren<MeshFilter>();
			foreach (MeshFilter mf in meshFilters)
			{
				if (mf.sharedMesh == null) continue;

				Vector3[] vertices = mf.sharedMesh.vertices;
				foreach (Vector3 v in vertices)
				{
					// Only use XY components (ignore Z)
					Vector3 worldPos = mf.transform.TransformPoint(v);
					Vector3 localPos = obj.transform.InverseTransformPoint(worldPos);
					Vector2 point = new Vector2(localPos.x, localPos.y);

					// float.MaxValue turns deduplication off. With any other precision only the
					// first point seen in each rounded XY cell is kept, so points that differ only
					// in Z collapse to one.
					if (precision.Equals(float.MaxValue))
					{
						points.Add(point);
					}
					else
					{
						// Deduplicate by rounded position
						(int, int) key = (Mathf.RoundToInt(localPos.x * precision), Mathf.RoundToInt(localPos.y * precision));
						if (!dictionary.ContainsKey(key))
						{
							dictionary.Add(key, point);
						}
					}
				}
			}

			if (!precision.Equals(float.MaxValue))
			{
				// Dictionary order is not specified, so callers must not rely on the order of
				// these points.
				points = dictionary.Values.ToList();
			}

			return points;
		}

		/// <summary>
		/// Removes points that are too close to each other (within tolerance).
		/// </summary>
		internal static List<Vector2> RemoveDuplicatePoints(List<Vector2> points, float tolerance = 0.0001f)
		{
			if (points.Count == 0)
				return new List<Vector2>();

			// Cells are twice the tolerance wide, so any point within tolerance lies in the same
			// or a neighbouring cell and the 3x3 search below finds every match.
			float toleranceSqr = tolerance * 2f;
			var uniquePoints = new Dictionary<(int, int), List<Vector2>>();
			List<Vector2> result = new List<Vector2>();

			foreach (Vector2 point in points)
			{
				// Spatial hashing for faster duplicate detection
				int gridX = Mathf.FloorToInt(point.x / toleranceSqr);
				int gridY = Mathf.FloorToInt(point.y / toleranceSqr);

				bool isDuplicate = false;
				for (int dx = -1; dx <= 1 && !isDuplicate; dx++)
				{
					for (int dy = -1; dy <= 1 && !isDuplicate; dy++)
					{
						var key = (gridX + dx, gridY + dy);
						if (uniquePoints.TryGetValue(key, out var existingPoints))
						{
							foreach (Vector2 existing in existingPoints)
							{
								if (Vector2.Distance(point, existing) < tolerance)
								{
									isDuplicate = true;
									break;
								}
							}
						}
					}
				}

				// The first point of a cluster survives and later ones within tolerance of it are
				// dropped, so the result depends on input order.
				if (!isDuplicate)
				{
					result.Add(point);
					var key = (gridX, gridY);
					if (!uniquePoints.ContainsKey(key))
						uniquePoints[key] = new List<Vector2>();
					uniquePoints[key].Add(point);
				}
			}

			return result;
		}

		/// <summary>
		/// Creates a convex hull from a set of 2D points using the monotone chain algorithm.
		/// </summary>
		internal static List<Vector2> CreateConvexHull(List<Vector2> points)
		{
			// With fewer than 3 points the caller's own list instance is returned, not a copy.
			if (points.Count < 3)
			{
				// Return the points as-is if we don't have enough to form a hull
				return points;
			}

			// Sort points lexicographically (first by X, then by Y)
			List<Vector2> sortedPoints = new List<Vector2>(points);
			sortedPoints.Sort((a, b) => {
				int compare = a.x.CompareTo(b.x);
				if (compare == 0)
					return a.y.CompareTo(b.y);
				return compare;
			});

			// Build lower hull
			List<Vector2> lower = new List<Vector2>();
			for (int i = 0; i < sortedPoints.Count; i++)
			{
				// A point is popped when the turn it makes is not strictly positive, so collinear
				// points are dropped and only corners remain.
				while (lower.Count >= 2 &&
				       VectorUtils.Cross2D(lower[lower.Count - 2], lower[lower.Count - 1], sortedPoints[i]) <= 0)
				{
					lower.RemoveAt(lower.Count - 1);
				}

				lower.Add(sortedPoints[i]);
			}

			// Build upper hull
			List<Vector2> upper = new List<Vector2>();
			for (int i = sortedPoints.Count - 1; i >= 0; i--)
			{
				while (upper.Count >= 2 &&
				       VectorUtils.Cross2D(upper[upper.Count - 2], upper[upper.Count - 1], sortedPoints[i]) <= 0)
				{
					upper.RemoveAt(upper.Count - 1);
				}

				upper.Add(sortedPoints[i]);
			}

			// Remove duplicates and last points
			lower.RemoveAt(lower.Count - 1);
			upper.RemoveAt(upper.Count - 1);
			lower.AddRange(upper);

			return lower;
		}

		// Determines if a point is inside a triangle defined by three vertices.
		internal static bool IsPointInTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
		{
			// This is twice the signed area; below 0.0001 the triangle counts as degenerate and no
			// point is inside it, not even one lying on it.
			float area = ((b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y));
			if (Mathf.Abs(area) < 0.0001f)
				return false; // Degenerate triangle

			float alpha = ((b.y - c.y) * (p.x - c.x) + (c.x - b.x) * (p.y - c.y)) / area;
			float beta = ((c.y - a.y) * (p.x - c.x) + (a.x - c.x) * (p.y - c.y)) / area;
			float gamma = 1.0f - alpha - beta;

			// Weights of exactly zero pass, so points on an edge or corner count as inside.
			return alpha >= 0 && beta >= 0 && gamma >= 0;
		}

		// Computes the centroid (average position) of a set of 2D points.
		internal static Vector2 GetCentroid(List<Vector2> points)
		{
			Vector2 sum = Vector2.zero;
			foreach (var point in points)
			{
				sum += point;
			}
			// An empty list divides by a count of zero and gives NaN components.
			return sum / points.Count;
		}

		// Calculates the angle in degrees from the center to a point.
		internal static float GetAngle(Vector2 point, Vector2 center)
		{
			float angle = Mathf.Atan2(point.y - center.y, point.x - center.x) * Mathf.Rad2Deg;
			// Maps Atan2's range of -180 to 180 onto 0 to 360, e.g. a point straight below the
			// center gives 270.
			if (angle < 0)
				angle += 360f;

			return angle;
		}

		/// <summary>
		/// Filters out outlier vertices that are far from the source mesh's center.
		/// Useful for removing stray points that would cause weird silhouette shapes.
		/// </summary>
		/// <param name="vertices">Input vertices</param>
		/// <param name="outlierMultiplier">Multiple of the median distance beyond which vertices count as outliers (default 3)</param>
		/// <returns>Filtered vertices without outliers</returns>
		internal static List<Vector3> FilterOutliers(List<Vector3> vertices, float outlierMultiplier = 3f)
		{
			// Fewer than 4 vertices come back as the same list, unfiltered.
			if (vertices == null || vertices.Count < 4)
				return vertices;

			// Calculate center as mean
			Vector3 center = Vector3.zero;
			foreach (var v in vertices)
			{
				center += v;
			}
			center /= vertices.Count;

			// Calculate distances from center
			var distances = new List<float>();
			foreach (var v in vertices)
			{
				distances.Add(Vector3.Distance(v, center));
			}

			// Sort distances to find median
			distances.Sort();
			// For an even count this takes the upper middle value, e.g. index 2 of 4 distances.
			float medianDistance = distances[distances.Count / 2];

			// Handle case where median is very small (coincident points)
			if (medianDistance < 0.001f)
			{
				// Fall back to average distance
				medianDistance = distances.Average();
			}

			// Threshold: median * multiplier
			float threshold = medianDistance * outlierMultiplier;

			// Filter vertices
			var filtered = new List<Vector3>();
			int removedCount = 0;

			for (int i = 0; i < vertices.Count; i++)
			{
				if (Vector3.Distance(vertices[i], center) <= threshold)
				{
					filtered.Add(vertices[i]);
				}
				else
				{
					removedCount++;
				}
			}

			if (removedCount > 0)
			{
				Debug.Log($"SilhouetteCommonUtils: Removed {removedCount} outlier vertices (threshold: {threshold:F3}, median: {medianDistance:F3})");
			}

			// Ensure we have enough vertices left
			if (filtered.Count < 3)
			{
				// If filtering killed too many vertices, just return original
				return vertices;
			}

			return filtered;
		}

		/// <summary>
		/// Clamps a point to the boundary of the convex hull if outside.
		/// </summary>
		internal static Vector2 ClampToConvexHull(Vector2 point, Vector2 center, List<Vector2> convexHull)
		{
			if (convexHull == null || convexHull.Count < 3)
				return point;

			// Check if point is inside the convex hull
			if (IsPointInConvexPolygon(point, convexHull))
				return point;

			// Point is outside - project it onto the nearest boundary
			// Use ray-casting from center through point to find intersection with hull edge
			Vector2 direction = (point - center);
			float closestDist = float.MaxValue;
			Vector2 closestPoint = point;

			for (int i = 0; i < convexHull.Count; i++)
			{
				Vector2 edgeStart = convexHull[i];
				Vector2 edgeEnd = convexHull[(i + 1) % convexHull.Count];

				if (RayEdgeIntersection(center, direction, edgeStart, edgeEnd, out float t, out Vector2 intersection))
				{
					if (t > 0 && t < closestDist)
					{
						closestDist = t;
						closestPoint = intersection;
					}
				}
			}

			// If no edge is hit, for example when point equals center, the point comes back
			// unchanged.
			return closestPoint;
		}

		internal static bool IsPointInConvexPolygon(Vector2 point, List<Vector2> polygon)
		{
			if (polygon == null || polygon.Count < 3)
				return false;

			// Check if point is to the left or right of all edges
			bool? hasLeftOrRight = null;
			for (int i = 0; i < polygon.Count; i++)
			{
				Vector2 a = polygon[i];
				Vector2 b = polygon[(i + 1) % polygon.Count];

				// Every edge must give the same sign, which works for either winding; a cross of
				// zero counts with the non-negative side.
				float cross = VectorUtils.Cross2D(a, b, point);

				if (hasLeftOrRight == null)
				{
					hasLeftOrRight = cross >= 0;
				}
				else if ((cross >= 0) != hasLeftOrRight)
				{
					return false;
				}
			}

			return true;
		}

		private static bool RayEdgeIntersection(Vector2 origin, Vector2 direction, Vector2 edgeStart, Vector2 edgeEnd, out float t, out Vector2 intersection)
		{
			t = 0;
			intersection = Vector2.zero;

			Vector2 edgeDir = edgeEnd - edgeStart;
			// 2D cross of the ray and edge directions; near zero the two are parallel and no
			// single crossing exists.
			float denominator = direction.x * edgeDir.y - direction.y * edgeDir.x;

			if (Mathf.Abs(denominator) < 0.00001f)
				return false;

			Vector2 diff = edgeStart - origin;
			t = (diff.x * edgeDir.y - diff.y * edgeDir.x) / denominator;
			float s = (diff.x * direction.y - diff.y * direction.x) / denominator;

			// s in 0..1 keeps the hit on the edge segment, and t > 0 keeps it ahead of the origin.
			if (s >= 0 && s <= 1 && t > 0)
			{
				intersection = origin + direction * t;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Filters out outlier vertices that are far from the source mesh's center.
		/// Useful for removing stray points that would cause weird silhouette shapes.
		/// </summary>
		/// <param name="vertices">Input vertices</param>
		/// <param name="outlierMultiplier">Multiple of the median distance beyond which vertices count as outliers (default 2)</param>
		/// <returns>Filtered vertices without outliers</returns>
		internal static List<Vector2> FilterOutliers(List<Vector2> vertices, float outlierMultiplier = 2f)
		{
			if (vertices == null || vertices.Count < 4)
				return vertices;

			// Calculate center as mean
			Vector2 center = Vector2.zero;
			foreach (var v in vertices)
			{
				center += v;
			}
			center /= vertices.Count;
        
			// Calculate distances from center
			var distances = new List<float>();
			foreach (var v in vertices)
			{
				distances.Add(Vector2.Distance(v, center));
			}
        
			// Sort distances to find median
			distances.Sort();
			float medianDistance = distances[distances.Count / 2];
        
			// Handle case where median is very small (coincident points)
			if (medianDistance < 0.001f)
			{
				// Fall back to average distance
				medianDistance = distances.Average();
			}
        
			// Threshold: median * multiplier
			float threshold = medianDistance * outlierMultiplier;
        
			// Filter vertices
			var filtered = new List<Vector2>();
			int removedCount = 0;
        
			for (int i = 0; i < vertices.Count; i++)
			{
				if (Vector2.Distance(vertices[i], center) <= threshold)
				{
					filtered.Add(vertices[i]);
				}
				else
				{
					removedCount++;
				}
			}
        
			if (removedCount > 0)
			{
				Debug.Log($"SilhouetteCommonUtils: Removed {removedCount} outlier vertices (threshold: {threshold:F3}, median: {medianDistance:F3})");
			}
        
			// Ensure we have enough vertices left
			if (filtered.Count < 3)
			{
				// If filtering killed too many vertices, just return original
				return vertices;
			}
        
			return filtered;
		}
	}

	/// <summary>
	/// Factory class for selecting and using different silhouette creation methods.
	/// </summary>
	internal static class SilhouetteFactory
	{
		/// <summary>
		/// Creates a silhouette mesh using the specified method.
		/// </summary>
		internal static Mesh CreateSilhouetteMesh(GameObject holeObject, CSGUtility.SilhouetteMethod method,
			float extrudeDepth = 2.5f, float silhouetteInsetScale = 0.98f)
		{
			if (holeObject == null)
				return null;

			// Each method gets fixed settings: voxel size 0.035, 360 sectors, alpha 0.1.
			// GetBoundaryForMethod repeats these values, so both must change together.
			Mesh result = method switch
			{
				CSGUtility.SilhouetteMethod.ConvexHull =>
					// Convex hull implementation
					ConvexHullSilhouetteCreator.CreateSilhouette(holeObject, extrudeDepth, silhouetteInsetScale),

				CSGUtility.SilhouetteMethod.VoxelBased =>
					// Voxel implementation
					VoxelSilhouetteCreator.CreateSilhouette(holeObject, extrudeDepth, 0.035f, silhouetteInsetScale),

				CSGUtility.SilhouetteMethod.RadialDecomposition =>
				// Sector/radial implementation
					SectorSilhouetteCreator.CreateSilhouette(holeObject, 360, extrudeDepth, silhouetteInsetScale),

				CSGUtility.SilhouetteMethod.AlphaShape =>
				// Alpha shape implementation
					AlphaShapeSilhouetteCreator.CreateSilhouette(holeObject, extrudeDepth, 0.1f,
						silhouetteInsetScale),

				_ => null
			};

			// Fallback to convex hull if method fails
			if (result == null)
			{
				Debug.LogWarning($"SilhouetteFactory: {method} method failed, falling back to convex hull");
				result = ConvexHullSilhouetteCreator.CreateSilhouette(holeObject, extrudeDepth, silhouetteInsetScale);
			}

			return result;
		}

		/// <summary>
		/// Creates a silhouette from the intersection of the shapes produced by two methods.
		/// </summary>
		internal static Mesh CreateIntersectedSilhouette(GameObject holeObject,
			CSGUtility.SilhouetteMethod methodA, CSGUtility.SilhouetteMethod methodB,
			float extrudeDepth = 2.5f, float silhouetteInsetScale = 0.98f)
		{
			if (holeObject == null)
				return null;

			// Get boundary points from both methods
			var boundaryA = GetBoundaryForMethod(holeObject, methodA);
			var boundaryB = GetBoundaryForMethod(holeObject, methodB);

			// Both boundaries are built before either is checked. The fallback builds a full mesh,
			// so the other method's boundary is computed again.
			if (boundaryA == null || boundaryA.Count < 3)
			{
				Debug.LogWarning($"SilhouetteFactory: {methodA} boundary failed, falling back to {methodB}");
				return CreateSilhouetteMesh(holeObject, methodB, extrudeDepth, silhouetteInsetScale);
			}

			if (boundaryB == null || boundaryB.Count < 3)
			{
				Debug.LogWarning($"SilhouetteFactory: {methodB} boundary failed, falling back to {methodA}");
				return CreateSilhouetteMesh(holeObject, methodA, extrudeDepth, silhouetteInsetScale);
			}

			// Create extruded meshes for both
			Mesh meshA = SilhouetteMeshExtruderUtils.CreateExtrudedMesh(boundaryA, extrudeDepth, silhouetteInsetScale);
			Mesh meshB = SilhouetteMeshExtruderUtils.CreateExtrudedMesh(boundaryB, extrudeDepth, silhouetteInsetScale);

			if (meshA == null || meshB == null)
			{
				Debug.LogWarning("SilhouetteFactory: Failed to create meshes for intersection, using first available");
				// Returns whichever mesh exists, or null if both failed.
				return meshA ?? meshB;
			}

			// Perform mesh intersection using CSG
			return IntersectMeshes(meshA, meshB, holeObject, methodA);
		}

		/// <summary>
		/// Gets the boundary points for a specific method without creating a mesh.
		/// </summary>
		private static List<Vector2> GetBoundaryForMethod(GameObject holeObject, CSGUtility.SilhouetteMethod method)
		{
			// Returns null for an enum value with no case, which the caller treats as a failed
			// boundary.
			return method switch
			{
				CSGUtility.SilhouetteMethod.ConvexHull =>
					ConvexHullSilhouetteCreator.GetBoundary(holeObject),

				CSGUtility.SilhouetteMethod.VoxelBased =>
					VoxelSilhouetteCreator.GetBoundary(holeObject, 0.035f),

				CSGUtility.SilhouetteMethod.RadialDecomposition =>
					SectorSilhouetteCreator.GetBoundary(holeObject, 360),

				CSGUtility.SilhouetteMethod.AlphaShape =>
					AlphaShapeSilhouetteCreator.GetBoundary(holeObject, 0.1f),

				_ => null
			};
		}

		/// <summary>
		/// Performs CSG intersection on two meshes and returns the result.
		/// </summary>
		private static Mesh IntersectMeshes(Mesh meshA, Mesh meshB, GameObject holeObject, CSGUtility.SilhouetteMethod fallbackMethod)
		{
			// Get materials for CSG
			var (materials, needsCleanup) = GetMaterialsForCSG(holeObject);

			// Create temporary GameObjects for CSG
			var tempObjA = CreateTempMeshObject(meshA, materials, "TempMeshA");
			var tempObjB = CreateTempMeshObject(meshB, materials, "TempMeshB");

			Mesh result = null;
			try
			{
				// The returned mesh is kept while the temporary objects that fed it are destroyed
				// below; Object.Destroy takes effect later, not at once.
				var csgModel = Parabox.CSG.CSG.Intersect(tempObjA, tempObjB);
				if (csgModel?.mesh != null && csgModel.mesh.vertexCount > 0)
				{
					result = csgModel.mesh;
				}
			}
			catch (System.Exception e)
			{
				Debug.LogWarning($"SilhouetteFactory: Intersection failed: {e.Message}");
			}
			finally
			{
				// Cleanup temp objects
				Object.Destroy(tempObjA);
				Object.Destroy(tempObjB);

				// Cleanup created materials
				if (needsCleanup && materials != null)
				{
					foreach (var m in materials)
						if (m != null) Object.Destroy(m);
				}
			}

			// Fallback if intersection failed
			if (result == null)
			{
				Debug.LogWarning($"SilhouetteFactory: Intersection produced no result, using {fallbackMethod}");
				// Falls back to the first method's extruded mesh.
				return meshA;
			}

			return result;
		}

		/// <summary>
		/// Gets materials from source object or creates default
		/// </summary>
		private static (Material[] materials, bool needsCleanup) GetMaterialsForCSG(GameObject holeObject)
		{
			var sourceRenderer = holeObject.GetComponentInChildren<Renderer>();
			// A renderer whose material list is empty is treated like a missing renderer.
			if (sourceRenderer?.sharedMaterials?.Length > 0)
			{
				return (sourceRenderer.sharedMaterials, false);
			}

			// Fallback
			var defaultMat = new Material(Shader.Find("Standard")) { color = Color.white };
			return (new Material[] { defaultMat }, true);
		}

		/// <summary>
		/// Creates a temporary GameObject with given mesh and materials
		/// </summary>
		private static GameObject CreateTempMeshObject(Mesh mesh, Material[] materials, string name)
		{
			var go = new GameObject(name);
			var mr = go.AddComponent<MeshRenderer>();
			var mf = go.AddComponent<MeshFilter>();
			mf.mesh = mesh;
			mr.sharedMaterials = materials;
			return go;
		}
	}
}
