/*
 * Yields placement points on a surface: its mesh's local bounds centre, then one point per XZ
 * direction, offset by a quarter of the bounds size and set half the bounds height above centre,
 * converted to world space by that mesh's transform.
 */
using System.Collections.Generic;
using UnityEngine;
using PelnoRo;
using Vector3 = UnityEngine.Vector3;
using Color = UnityEngine.Color;
using Bounds = UnityEngine.Bounds;

namespace LanriNia.Internal.RuleBased.TabletopPlacement
{
    internal static class PositionGenerator
    {
        static bool debug => GameConfig.Obj.DebugOpts.TabletopObjectPlacer;

        public static IEnumerable<Vector3> GetWorldPositions(GameObject surface)
        {
            // Bounds and transform come from the first MeshFilter found on the surface or its
            // children.
            var surfaceMeshObj = surface.GetComponentInChildren<MeshFilter>().gameObject;
            var b = surfaceMeshObj.LocalBounds();
            int index = 0;
            foreach (var localPos in LocalPositions(b))
            {
                var pos = surfaceMeshObj.transform.TransformPoint(localPos);
                // The label index advances only when a point is logged.
                if (debug && !PlacementDebugState.SkipRemainingDebugSteps)
                    ShapeDebugViewer.LogPosition(
                        pos,
                        Color.green,
                        message: $"Place Pos {index++}"
                    );
                yield return pos;
            }
        }

        static IEnumerable<Vector3> LocalPositions(Bounds localBounds)
        {
            yield return localBounds.center;

            // With a bounds size of 4 on X, a +X direction lands 1 unit from centre, halfway to
            // the edge.
            foreach (var dir in EnumUtils.Entries<DirectionsWithCornersXZ>())
                yield return
                    localBounds.center +
                    dir.ToVec3()
                        .Mult(localBounds.size / 4)
                        .WithY(localBounds.extents.y);
        }
    }
}
