using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace CSG.Internal
{
    /// <summary>
    /// Convex hull silhouette creation: the convex hull of the projected vertices,
    /// extruded into a silhouette mesh.
    /// </summary>
    internal static class ConvexHullSilhouetteCreator
    {
        /// <summary>
        /// Creates an extruded silhouette mesh with the given Z-axis inset on the sides.
        /// </summary>
        internal static Mesh CreateSilhouette(GameObject sourceObject, float extrudeDepth = 2.5f, float silhouetteInsetScale = 0.98f)
        {
            var boundary = GetBoundary(sourceObject);
            if (boundary == null || boundary.Count < 3)
            {
                return null;
            }

            return SilhouetteMeshExtruderUtils.CreateExtrudedMesh(boundary, extrudeDepth, silhouetteInsetScale);
        }

        /// <summary>Convex hull of the object's vertices, local space.</summary>
        internal static List<Vector2> GetBoundary(GameObject sourceObject)
        {
            var allVerticesLocal = SilhouetteCommonUtils.CollectAllVerticesLocalSpace(sourceObject);
            if (allVerticesLocal.Count == 0)
            {
                Debug.LogWarning("ConvexHullSilhouetteCreator: No vertices found in source object");
                return null;
            }

            // Only X and Y are kept; Z is discarded before deduplication, so points stacked in
            // depth collapse into one.
            var uniqueVertices = SilhouetteCommonUtils.RemoveDuplicatePoints(
                allVerticesLocal.Select(v => new Vector2(v.x, v.y)).ToList(), 0.0001f);
            var boundary = SilhouetteCommonUtils.CreateConvexHull(uniqueVertices);
            if (boundary.Count < 3)
            {
                Debug.LogWarning("ConvexHullSilhouetteCreator: Failed to create valid boundary");
                return null;
            }

            return boundary;
        }
    }
}
