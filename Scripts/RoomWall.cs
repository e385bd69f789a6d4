using UnityEngine;

/// <summary>
/// Represents a single wall segment in a Room.
/// </summary>
public class RoomWall
{
    /// <summary>Start point in XZ plane (world coordinates).</summary>
    public Vector2 Start;

    /// <summary>End point in XZ plane (world coordinates).</summary>
    public Vector2 End;

    /// <summary>The wall GameObject.</summary>
    public GameObject WallObject;

    /// <summary>Wall height in world units.</summary>
    public float Height;

    /// <summary>Bottom Y coordinate of the wall.</summary>
    public float BaseY;

    // Polygon reference for inward normal detection
    private Vector2[] _polygonVertices;

    // Geometric properties
    public float Length => Vector2.Distance(Start, End);
    /// <summary>
    /// Returns zero when Start equals End, and then Normal is zero too.
    /// </summary>
    public Vector2 Direction => (End - Start).normalized;

    /// <summary>Sets the polygon vertices for inward normal detection.</summary>
    public void SetPolygonVertices(Vector2[] vertices)
    {
        // Stores the array reference as given, so later changes to that array affect the Normal
        // result.
        _polygonVertices = vertices;
    }

    /// <summary>
    /// Normal perpendicular to wall, pointing inward toward room center.
    /// Uses polygon containment when available to handle non-convex shapes correctly.
    /// </summary>
    public Vector2 Normal
    {
        get
        {
            // Left-hand perpendicular. It is flipped below if a point 0.1 along it falls outside
            // the polygon, which makes it point inward on non-convex outlines too. With fewer than
            // 3 vertices it is returned unchecked.
            var n = new Vector2(-Direction.y, Direction.x);
            // Verify this points toward room interior using polygon test
            if (_polygonVertices != null && _polygonVertices.Length >= 3)
            {
                var testPoint = Center + n * 0.1f;
                if (!GeometryUtils.PointInPolygon(testPoint, _polygonVertices))
                    n = -n;
            }
            return n;
        }
    }

    /// <summary>Normal vector in 3D (XZ plane).</summary>
    public Vector3 Normal3D => new Vector3(Normal.x, 0, Normal.y);

    /// <summary>Center point of the wall in XZ plane.</summary>
    public Vector2 Center => (Start + End) / 2f;

    /// <summary>Center point in 3D (at Y = 0).</summary>
    public Vector3 Center3D => new Vector3(Center.x, 0, Center.y);

    /// <summary>Center at mid-height.</summary>
    public Vector3 CenterMidHeight => new Vector3(Center.x, Height / 2f, Center.y);

    public RoomWall() { }

    public RoomWall(Vector2 start, Vector2 end, float height = 0f)
    {
        Start = start;
        End = end;
        Height = height;
    }

    /// <summary>
    /// Returns a rotation about the Y axis that faces inward along the wall normal.
    /// </summary>
    public Quaternion GetFacingRotation()
    {
        // Atan2(x, z) gives the yaw that turns +Z onto the normal. For a normal of (1,0) this is
        // 90 degrees.
        float yAngle = Mathf.Atan2(Normal.x, Normal.y) * Mathf.Rad2Deg;
        return Quaternion.Euler(0, yAngle, 0);
    }

    /// <summary>
    /// Returns a point along the wall at a given ratio (0 to 1).
    /// </summary>
    public Vector2 GetPositionAlongWall(float percent)
    {
        // Vector2.Lerp clamps, so ratios outside 0..1 stay on the segment ends.
        return Vector2.Lerp(Start, End, percent);
    }

    /// <summary>
    /// Returns a position along the wall at a given height ratio.
    /// </summary>
    public Vector3 GetPosition3D(float percentAlong, float percentHeight)
    {
        Vector2 xzPos = GetPositionAlongWall(percentAlong);
        // Height is measured from 0 and not from BaseY.
        return new Vector3(xzPos.x, percentHeight * Height, xzPos.y);
    }

    /// <summary>
    /// Returns the depth (Z-size) of the wall object at identity transform.
    /// </summary>
    public float GetWallThickness()
    {
        // Without a wall object this returns 0.1, the same distance Normal uses for its test.
        if (WallObject == null) return 0.1f;
        return BoundsUtils.BoundsAtIdentityTransform(WallObject).size.z;
    }

    /// <summary>
    /// Applies position, rotation, and scale to stretch the wall to fit its Start, End, and Height.
    /// </summary>
    public void ApplyTransform()
    {
        if (WallObject == null) return;

        var originalBounds = BoundsUtils.BoundsAtIdentityTransform(WallObject);
        float originalX = originalBounds.size.x;
        float originalY = originalBounds.size.y;
        float originalZ = originalBounds.size.z;

        // The 0.001 floor avoids division by zero for flat meshes. Depth keeps scale 1, so
        // thickness is preserved.
        float scaleX = Length / Mathf.Max(originalX, 0.001f);
        float scaleY = Height / Mathf.Max(originalY, 0.001f);
        float scaleZ = 1f;
        WallObject.transform.localScale = new Vector3(scaleX, scaleY, scaleZ);

        // Rotation: Wall Z-axis faces inward (toward room center), Y-axis stays up.
        WallObject.transform.localRotation = Quaternion.LookRotation(Normal3D, Vector3.up);

        // Position: wall center at mid-height on the wall line, shifted outward by half the thickness.
        // Compensate for pivot/non-symmetric bounds offset.
        Vector3 targetCenterWorld = new Vector3(Center.x, BaseY + Height / 2f, Center.y);
        // The wall is moved outward by half its thickness, so the inner face lies on the Start to
        // End line.
        Vector3 wallInwardOffset = -Normal3D * (originalZ / 2f);
        Vector3 pivotTargetWorld = targetCenterWorld + wallInwardOffset;

        Vector3 originalCenter = originalBounds.center;
        Vector3 scaledOriginalCenter = new Vector3(
            originalCenter.x * scaleX,
            originalCenter.y * scaleY,
            originalCenter.z * scaleZ
        );
        // The bounds centre is scaled and rotated like the object so the pivot offset is removed.
        // This is correct only when the wall has no parent transform or its parent has an identity
        // transform, since local values are used as world ones.
        Vector3 rotatedScaledCenter = WallObject.transform.localRotation * scaledOriginalCenter;
        Vector3 pivotToCenterOffset = rotatedScaledCenter;

        WallObject.transform.localPosition = pivotTargetWorld - pivotToCenterOffset;
        // The object is activated only after scale, rotation and position are all set.
        WallObject.SetActive(true);
    }
}
