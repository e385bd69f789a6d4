/*
 * Builds 2D room floor outlines as vertex arrays and sizes some of them to fit the objects that
 * will be placed in the room. CalculateMetrics makes one pass over the room objects and records
 * the largest wall-mounted and floor object sizes in a RoomObjectMetrics value. TShape, LShape,
 * Cross and CornerColumns can take that value and widen their stems, legs, arms or alcoves so the
 * biggest object fits. Every shape except Rectangle hands its vertices to
 * GeometryUtils.ScalePolygonToArea, using width times depth as the target area. The methods keep
 * no state between calls.
 */
using System.Collections.Generic;
using LanriNia;
using UnityEngine;

public static class RoomShapes
{
    /// <summary>
    /// Used only by CornerColumns when metrics are given, as the smallest alcove span along a wall.
    /// </summary>
    private const float MinProtrusionWidth = 1.5f;
    /// <summary>
    /// Margin added to the largest wall-mounted object width when sizing CornerColumns alcoves.
    /// </summary>
    private const float WallMountedBuffer = 0.5f;
    /// <summary>
    /// Margin added to the largest floor object width or depth in TShape, LShape and Cross.
    /// </summary>
    private const float FloorObjectBuffer = 1.5f;
    /// <summary>
    /// Used twice in CornerColumns: as the 30% ratio of width and depth for the alcove span, and as
    /// the margin added to the largest wall-mounted depth.
    /// </summary>
    private const float AlcoveDepthBuffer = 0.3f;

    /// <summary>
    /// Calculates metrics for all room objects to inform shape protrusions and architectural details.
    /// </summary>
    public static RoomObjectMetrics CalculateMetrics(IEnumerable<PelnoRoObj> objects)
    {
        var metrics = new RoomObjectMetrics();

        // A null sequence gives back the freshly constructed metrics without changes.
        if (objects == null)
            return metrics;

        foreach (var obj in objects)
        {
            // Skips null entries, objects without an AIVisualObject, and objects not flagged for
            // placement in the room.
            if (obj?.AIVisualObject == null || !obj.AIVisualObject.ShouldBePlacedInRoom)
                continue;

            Vector3 size = obj.Size;
            var mounting = obj.Mounting;
            var objectType = obj.AIVisualObject.ObjectType;

            // Wall-mounted is tested first, so an object with Floor mounting whose type counts as
            // wall-mounted is counted only as wall-mounted. Objects that are neither wall-mounted
            // nor Floor are counted in neither group.
            bool isWallMounted = mounting.IsWallMounted() || objectType.IsWallMounted();

            if (isWallMounted)
            {
                metrics.WallMountedCount++;
                metrics.LargestWallMountedWidth = Mathf.Max(metrics.LargestWallMountedWidth, size.x);
                metrics.LargestWallMountedDepth = Mathf.Max(metrics.LargestWallMountedDepth, size.z);
            }
            else if (mounting == ObjectMounting.Floor)
            {
                metrics.FloorObjectCount++;
                metrics.LargestFloorObjectWidth = Mathf.Max(metrics.LargestFloorObjectWidth, size.x);
                metrics.LargestFloorObjectDepth = Mathf.Max(metrics.LargestFloorObjectDepth, size.z);
                // Footprint is the sum of x times z, so a 2 by 1.5 object adds 3.
                metrics.TotalFloorFootprint += size.x * size.z;
            }
        }

        return metrics;
    }

    public static Vector2[] Rectangle(float width, float depth)
    {
        // Already has area width times depth, so it is the only shape that is not rescaled.
        return new Vector2[]
        {
            new Vector2(0, 0),
            new Vector2(width, 0),
            new Vector2(width, depth),
            new Vector2(0, depth),
        };
    }

    public static Vector2[] Hexagon(float width, float depth)
    {
        float targetArea = width * depth;
        // Solves the regular-hexagon area (3√3/2)r² for the circumradius r.
        float radius = Mathf.Sqrt(targetArea * 2f / (3f * Mathf.Sqrt(3f)));

        var center = new Vector2(width / 2f, depth / 2f);
        Vector2[] vertices = new Vector2[6];

        for (int i = 0; i < 6; i++)
        {
            // Starts at the top vertex and steps 60° clockwise around the rectangle centre. With
            // width 10 and depth 2, r ≈ 2.78, so the hexagon spans about 5.55 vertically and goes
            // past the depth.
            float angle = (90f - i * 60f) * Mathf.Deg2Rad;
            vertices[i] = new Vector2(
                center.x + radius * Mathf.Cos(angle),
                center.y + radius * Mathf.Sin(angle)
            );
        }

        return GeometryUtils.ScalePolygonToArea(vertices, targetArea);
    }

    public static Vector2[] TShape(float width, float depth, RoomObjectMetrics? metrics = null)
    {
        float targetArea = width * depth;

        // By default the stem is a third of the width. With metrics, it grows to the largest floor
        // width plus 1.5. For example, width 9 with a 2.5-wide object gives a stem of 4 running
        // from 2.5 to 6.5.
        float stemWidth = width / 3f;
        float stemWidthMax = metrics != null
            ? Mathf.Max(stemWidth, metrics.Value.LargestFloorObjectWidth + FloorObjectBuffer)
            : stemWidth;
        float stemStart = (width - stemWidthMax) / 2f;
        float stemEnd = stemStart + stemWidthMax;

        // The crossbar covers the full width from 0.6 of the depth up to the depth. The centred
        // stem fills the space below it.
        float crossbarDepth = depth * 0.6f;

        return GeometryUtils.ScalePolygonToArea(new Vector2[]
        {
            new Vector2(stemStart, 0),
            new Vector2(stemEnd, 0),
            new Vector2(stemEnd, crossbarDepth),
            new Vector2(width, crossbarDepth),
            new Vector2(width, depth),
            new Vector2(0, depth),
            new Vector2(0, crossbarDepth),
            new Vector2(stemStart, crossbarDepth),
        }, targetArea);
    }

    public static Vector2[] LShape(float width, float depth, RoomObjectMetrics? metrics = null)
    {
        float targetArea = width * depth;

        // These set the widths of the two legs that stay. The outline removes the top-right block
        // where x > cutWidthMax and y > cutDepthMax. With width 10 and depth 8, the legs are 4 and
        // 3.2 wide and 28.8 of 80 is removed before scaling.
        float cutWidth = width * 0.4f;
        float cutDepth = depth * 0.4f;

        float cutWidthMax, cutDepthMax;
        if (metrics != null)
        {
            var m = metrics.Value;
            cutWidthMax = Mathf.Max(cutWidth, m.LargestFloorObjectWidth + FloorObjectBuffer);
            cutDepthMax = Mathf.Max(cutDepth, m.LargestFloorObjectDepth + FloorObjectBuffer);
        }
        else
        {
            cutWidthMax = cutWidth;
            cutDepthMax = cutDepth;
        }

        return GeometryUtils.ScalePolygonToArea(new Vector2[]
        {
            new Vector2(0, 0),
            new Vector2(width, 0),
            new Vector2(width, cutDepthMax),
            new Vector2(cutWidthMax, cutDepthMax),
            new Vector2(cutWidthMax, depth),
            new Vector2(0, depth),
        }, targetArea);
    }

    public static Vector2[] Cross(float width, float depth, RoomObjectMetrics? metrics = null)
    {
        float targetArea = width * depth;

        // Each arm is a third of its dimension unless metrics make it wider.
        float armWidth = width / 3f;
        float armDepth = depth / 3f;

        float armWidthMax, armDepthMax;
        if (metrics != null)
        {
            var m = metrics.Value;
            armWidthMax = Mathf.Max(armWidth, m.LargestFloorObjectWidth + FloorObjectBuffer);
            armDepthMax = Mathf.Max(armDepth, m.LargestFloorObjectDepth + FloorObjectBuffer);
        }
        else
        {
            armWidthMax = armWidth;
            armDepthMax = armDepth;
        }

        // Centres both arms. For example, width 9 with an arm width of 3 puts the vertical arm
        // from 3 to 6.
        float armX = (width - armWidthMax) / 2f;
        float armXEnd = armX + armWidthMax;
        float armY = (depth - armDepthMax) / 2f;
        float armYEnd = armY + armDepthMax;

        return GeometryUtils.ScalePolygonToArea(new Vector2[]
        {
            new Vector2(armX, 0),
            new Vector2(armXEnd, 0),
            new Vector2(armXEnd, armY),
            new Vector2(width, armY),
            new Vector2(width, armYEnd),
            new Vector2(armXEnd, armYEnd),
            new Vector2(armXEnd, depth),
            new Vector2(armX, depth),
            new Vector2(armX, armYEnd),
            new Vector2(0, armYEnd),
            new Vector2(0, armY),
            new Vector2(armX, armY),
        }, targetArea);
    }

    public static Vector2[] Octagon(float width, float depth)
    {
        float targetArea = width * depth;
        // Calculate radius to achieve target area
        float radius = Mathf.Sqrt(targetArea / (2f * (1f + Mathf.Sqrt(2f))));

        var center = new Vector2(width / 2f, depth / 2f);
        Vector2[] vertices = new Vector2[8];

        for (int i = 0; i < 8; i++)
        {
            // Starts at the top vertex and steps 45° clockwise. The radius formula only sets the
            // starting size, and the scaling call below decides the final area.
            float angle = (90f - i * 45f) * Mathf.Deg2Rad;
            vertices[i] = new Vector2(
                center.x + radius * Mathf.Cos(angle),
                center.y + radius * Mathf.Sin(angle)
            );
        }

        return GeometryUtils.ScalePolygonToArea(vertices, targetArea);
    }

    public static Vector2[] Pentagon(float width, float depth)
    {
        float targetArea = width * depth;
        float sqrt5 = Mathf.Sqrt(5f);
        // Calculate radius to achieve target area
        float radius = Mathf.Sqrt(4f * targetArea / Mathf.Sqrt(5f * (5f + 2f * sqrt5)));

        var center = new Vector2(width / 2f, depth / 2f);
        Vector2[] vertices = new Vector2[5];

        // Pentagon starts from top, rotate so flat edge faces down (south)
        for (int i = 0; i < 5; i++)
        {
            float angle = (90f - i * 72f) * Mathf.Deg2Rad;
            vertices[i] = new Vector2(
                center.x + radius * Mathf.Cos(angle),
                center.y + radius * Mathf.Sin(angle)
            );
        }

        return GeometryUtils.ScalePolygonToArea(vertices, targetArea);
    }

    public static Vector2[] Stage(float width, float depth, float frontWidthRatio = 0.6f)
    {
        float targetArea = width * depth;
        // Builds a trapezoid with its narrow edge at y = 0 and its full width at y = depth. With
        // width 10 and the 0.6 default, the front runs from 2 to 8 and the area is 0.8 of width
        // times depth before scaling.
        float frontWidth = width * frontWidthRatio;
        float frontStart = (width - frontWidth) / 2f;

        return GeometryUtils.ScalePolygonToArea(new Vector2[]
        {
            new Vector2(frontStart, 0),
            new Vector2(frontStart + frontWidth, 0),
            new Vector2(width, depth),
            new Vector2(0, depth),
        }, targetArea);
    }

    public static Vector2[] CornerColumns(float width, float depth, RoomObjectMetrics? metrics = null)
    {
        float targetArea = width * depth;

        // Despite the name, the alcoves are rectangles centred on each side that project outward.
        // Their span is 30% of the side, and they stick out by 15% of the shorter dimension.
        float alcoveWidth = width * AlcoveDepthBuffer;
        float alcoveDepth = depth * AlcoveDepthBuffer;
        float alcoveProtrusion = Mathf.Min(width, depth) * 0.15f;

        float alcoveWidthMax, alcoveDepthMax, alcoveProtrusionMax;
        if (metrics != null)
        {
            var m = metrics.Value;
            // The same wall-mounted width plus margin sets the span on the horizontal and vertical
            // sides, with 1.5 as the minimum.
            float wallMountedBuffer = m.LargestWallMountedWidth + WallMountedBuffer;
            alcoveWidthMax = Mathf.Max(alcoveWidth, wallMountedBuffer, MinProtrusionWidth);
            alcoveDepthMax = Mathf.Max(alcoveDepth, wallMountedBuffer, MinProtrusionWidth);
            // The projection is deep enough for the deepest wall-mounted object plus 0.3.
            alcoveProtrusionMax = Mathf.Max(alcoveProtrusion, m.LargestWallMountedDepth + AlcoveDepthBuffer);
        }
        else
        {
            alcoveWidthMax = alcoveWidth;
            alcoveDepthMax = alcoveDepth;
            alcoveProtrusionMax = alcoveProtrusion;
        }

        float alcoveX = (width - alcoveWidthMax) / 2f;
        float alcoveXEnd = (width + alcoveWidthMax) / 2f;
        float alcoveY = (depth - alcoveDepthMax) / 2f;
        float alcoveYEnd = (depth + alcoveDepthMax) / 2f;

        // Vertices go outside 0..width and 0..depth, so the raw area is larger than the target and
        // scaling shrinks it. With width 10 and depth 6 and no metrics, the area is 60 + 5.4 +
        // 3.24 = 68.64.
        return GeometryUtils.ScalePolygonToArea(new Vector2[]
        {
            new Vector2(0, 0),
            new Vector2(alcoveX, 0),
            new Vector2(alcoveX, -alcoveProtrusionMax),
            new Vector2(alcoveXEnd, -alcoveProtrusionMax),
            new Vector2(alcoveXEnd, 0),
            new Vector2(width, 0),
            new Vector2(width, alcoveY),
            new Vector2(width + alcoveProtrusionMax, alcoveY),
            new Vector2(width + alcoveProtrusionMax, alcoveYEnd),
            new Vector2(width, alcoveYEnd),
            new Vector2(width, depth),
            new Vector2(alcoveXEnd, depth),
            new Vector2(alcoveXEnd, depth + alcoveProtrusionMax),
            new Vector2(alcoveX, depth + alcoveProtrusionMax),
            new Vector2(alcoveX, depth),
            new Vector2(0, depth),
            new Vector2(0, alcoveYEnd),
            new Vector2(-alcoveProtrusionMax, alcoveYEnd),
            new Vector2(-alcoveProtrusionMax, alcoveY),
            new Vector2(0, alcoveY),
        }, targetArea);
    }

    public static Vector2[] AngularCutout(float width, float depth)
    {
        float targetArea = width * depth;

        // Clips the top-right corner diagonally. With width 8 and depth 4, the cuts are 2 and 1,
        // which removes a triangle of area 1 before scaling.
        float cutAmountH = width * 0.25f;
        float cutAmountV = depth * 0.25f;

        return GeometryUtils.ScalePolygonToArea(new Vector2[]
        {
            new Vector2(0, 0),
            new Vector2(width, 0),
            new Vector2(width, depth - cutAmountV),
            new Vector2(width - cutAmountH, depth),
            new Vector2(0, depth),
        }, targetArea);
    }
}
