/*
 * Maps direction, corner and axis enums to vectors, rotations, opposites and per-axis reads and
 * writes. CornersXZ and DirectionsWithCornersXZ lie on the XZ plane, with Top toward negative Z
 * and Bottom toward positive Z. For LanriNia.Direction, Left points along positive X and Right
 * along negative X. MakeVec, ToVec3, ToQuaternion, GetDirectionValue and Positive all share that
 * sign convention, so results from different helpers agree.
 */
using UnityEngine;

public static class AxisExtensions
{
    /// <summary>
    /// Corner vectors are not normalised: TopLeft gives (-1, 0, -1), whose length is about 1.41, so
    /// normalise it if a unit step is needed.
    /// </summary>
    public static Vector3 ToVec3(this DirectionsWithCornersXZ direction)
    {
        return direction switch
        {
            DirectionsWithCornersXZ.TopLeft => new Vector3(-1, 0, -1),
            DirectionsWithCornersXZ.TopRight => new Vector3(1, 0, -1),
            DirectionsWithCornersXZ.BottomLeft => new Vector3(-1, 0, 1),
            DirectionsWithCornersXZ.BottomRight => new Vector3(1, 0, 1),
            DirectionsWithCornersXZ.Top => new Vector3(0, 0, -1),
            DirectionsWithCornersXZ.Right => new Vector3(1, 0, 0),
            DirectionsWithCornersXZ.Bottom => new Vector3(0, 0, 1),
            DirectionsWithCornersXZ.Left => new Vector3(-1, 0, 0),
            _ => throw new System.ArgumentOutOfRangeException(nameof(direction), direction, null)
        };
    }
    
    /// <summary>
    /// These are the same corner vectors as the DirectionsWithCornersXZ overload, so both enums
    /// convert to matching offsets.
    /// </summary>
    public static Vector3 ToVec3(this CornersXZ corner)
    {
        return corner switch
        {
            CornersXZ.TopLeft => new Vector3(-1, 0, -1),
            CornersXZ.TopRight => new Vector3(1, 0, -1),
            CornersXZ.BottomLeft => new Vector3(-1, 0, 1),
            CornersXZ.BottomRight => new Vector3(1, 0, 1),
            _ => throw new System.ArgumentOutOfRangeException(nameof(corner), corner, null)
        };
    }
    
    /// <summary>
    /// Each yaw turns the rotation's forward axis onto the corner's ToVec3; for example,
    /// BottomRight's 45 degrees turns (0, 0, 1) toward (1, 0, 1). There is no fallback arm, so any
    /// value outside the four corners makes the switch throw at runtime.
    /// </summary>
    public static Quaternion ToQuaternion(this CornersXZ corner)
    {
        return corner switch
        {
            CornersXZ.BottomLeft => Quaternion.Euler(0f, 315f, 0f),
            CornersXZ.BottomRight => Quaternion.Euler(0f, 45f, 0f),
            CornersXZ.TopLeft => Quaternion.Euler(0f, 225f, 0f),
            CornersXZ.TopRight => Quaternion.Euler(0f, 135f, 0f),
        };
    }

    /// <summary>
    /// The yaw angles match ToVec3 for all eight values; for example, Top's 180 degrees faces (0,
    /// 0, -1). Unlisted values make the switch throw.
    /// </summary>
    public static Quaternion ToQuaternion(this DirectionsWithCornersXZ direction)
    {
        return direction switch
        {
            DirectionsWithCornersXZ.BottomLeft => Quaternion.Euler(0f, 315f, 0f),
            DirectionsWithCornersXZ.BottomRight => Quaternion.Euler(0f, 45f, 0f),
            DirectionsWithCornersXZ.TopLeft => Quaternion.Euler(0f, 225f, 0f),
            DirectionsWithCornersXZ.TopRight => Quaternion.Euler(0f, 135f, 0f),
            DirectionsWithCornersXZ.Top => Quaternion.Euler(0f, 180f, 0f),
            DirectionsWithCornersXZ.Right => Quaternion.Euler(0f, 90f, 0f),
            DirectionsWithCornersXZ.Bottom => Quaternion.Euler(0f, 0f, 0f),
            DirectionsWithCornersXZ.Left => Quaternion.Euler(0f, 270f, 0f),
        };
    }
    
    /// <summary>
    /// Returns the diagonally opposite corner, whose ToVec3 is the negation of the input's.
    /// </summary>
    public static CornersXZ Invert(this CornersXZ corner)
    {
        return corner switch
        {
            CornersXZ.TopLeft => CornersXZ.BottomRight,
            CornersXZ.TopRight => CornersXZ.BottomLeft,
            CornersXZ.BottomLeft => CornersXZ.TopRight,
            CornersXZ.BottomRight => CornersXZ.TopLeft,
        };
    }

    /// <summary>
    /// Corners flip diagonally and sides flip across, so ToVec3 of the result is the negated input
    /// vector for each of the eight values.
    /// </summary>
    public static DirectionsWithCornersXZ Invert(this DirectionsWithCornersXZ corner)
    {
        return corner switch
        {
            DirectionsWithCornersXZ.TopLeft => DirectionsWithCornersXZ.BottomRight,
            DirectionsWithCornersXZ.TopRight => DirectionsWithCornersXZ.BottomLeft,
            DirectionsWithCornersXZ.BottomLeft => DirectionsWithCornersXZ.TopRight,
            DirectionsWithCornersXZ.BottomRight => DirectionsWithCornersXZ.TopLeft,
            DirectionsWithCornersXZ.Top => DirectionsWithCornersXZ.Bottom,
            DirectionsWithCornersXZ.Right => DirectionsWithCornersXZ.Left,
            DirectionsWithCornersXZ.Bottom => DirectionsWithCornersXZ.Top,
            DirectionsWithCornersXZ.Left => DirectionsWithCornersXZ.Right,
        };
    }

    /// <summary>
    /// Returns a copy with one component set to zero. Any Axis value other than X, Y or Z, such as
    /// Axis.None, throws.
    /// </summary>
    public static Vector3 ZeroOutAxis(this Vector3 vector, Axis axis)
    {
        return axis switch
        {
            Axis.X => new Vector3(0, vector.y, vector.z),
            Axis.Y => new Vector3(vector.x, 0, vector.z),
            Axis.Z => new Vector3(vector.x, vector.y, 0),
            _ => throw new System.ArgumentOutOfRangeException()
        };
    }
    
    // Get a single component by axis
    public static float AxisVal(this Vector3 vector, Axis axis)
    {
        // There is no fallback arm here, so Axis.None makes the switch expression throw instead of
        // yielding a value.
        return axis switch
        {
            Axis.X => vector.x,
            Axis.Y => vector.y,
            Axis.Z => vector.z,
        };
    }

    // Set a single component
    public static Vector3 WithX(this Vector3 vector, float x) => new Vector3(x, vector.y, vector.z);
    public static Vector3 WithY(this Vector3 vector, float y) => new Vector3(vector.x, y, vector.z);
    public static Vector3 WithZ(this Vector3 vector, float z) => new Vector3(vector.x, vector.y, z);

    /// <summary>
    /// Does what WithX, WithY and WithZ do, but picks the component by axis; like ZeroOutAxis, any
    /// other Axis value throws.
    /// </summary>
    public static Vector3 WithAxisVal(this Vector3 vector, Axis axis, float value)
    {
        return axis switch
        {
            Axis.X => new Vector3(value, vector.y, vector.z),
            Axis.Y => new Vector3(vector.x, value, vector.z),
            Axis.Z => new Vector3(vector.x, vector.y, value),
            _ => throw new System.ArgumentOutOfRangeException()
        };
    }
    
    /// <summary>
    /// Equals the dot product of the vector with MakeVec(direction), so the result grows as the
    /// vector points more along that direction; for example, (2, 3, 4) with Back gives -4. Unlisted
    /// values throw.
    /// </summary>
    public static float GetDirectionValue(this Vector3 vector, LanriNia.Direction direction)
    {
        return direction switch
        {
            LanriNia.Direction.Left => vector.x,
            LanriNia.Direction.Right => -vector.x,
            LanriNia.Direction.Top => vector.y,
            LanriNia.Direction.Bottom => -vector.y,
            LanriNia.Direction.Forward => vector.z,
            LanriNia.Direction.Back => -vector.z,
        };
    }
    
    // Get closest component of a bounds to a given direction
    public static Vector3 GetComponentAgainstDir(this Bounds bounds, LanriNia.Direction dir)
    {
        // Picks the face that a ray moving along MakeVec(dir) reaches first: Left points to +X, so
        // it takes min.x, and Right points to -X, so it takes max.x. Only that one component is
        // filled and the other two stay zero; for bounds from (0, 0, 0) to (5, 2, 3), Top gives
        // (0, 0, 0) and Bottom gives (0, 2, 0).
        return dir switch
        {
            LanriNia.Direction.Left => new Vector3(bounds.min.x, 0, 0),
            LanriNia.Direction.Right => new Vector3(bounds.max.x, 0, 0),
            LanriNia.Direction.Top => new Vector3(0, bounds.min.y, 0),
            LanriNia.Direction.Bottom => new Vector3(0, bounds.max.y, 0),
            LanriNia.Direction.Forward => new Vector3(0, 0, bounds.min.z),
            LanriNia.Direction.Back => new Vector3(0, 0, bounds.max.z),
            _ => throw new System.ArgumentOutOfRangeException(nameof(dir), dir, null)
        };
    }

    /// <summary>
    /// Returns the unit vector corresponding to an axis.
    /// </summary>
    public static Vector3 ToVector3(this Axis axis)
    {
        // Axis.None, or any other value, throws instead of producing a zero vector.
        return axis switch
        {
            Axis.X => new Vector3(1, 0, 0),
            Axis.Y => new Vector3(0, 1, 0),
            Axis.Z => new Vector3(0, 0, 1),
            _ => throw new System.ArgumentOutOfRangeException(nameof(axis), axis, null)
        };
    }


    /// <summary>
    /// Uses the same table as ToVec3 for LanriNia.Direction, and None or any other value throws.
    /// </summary>
    public static Vector3 MakeVec(this LanriNia.Direction direction)
    {
        return direction switch
        {
            LanriNia.Direction.Left => new Vector3(1, 0, 0),
            LanriNia.Direction.Right => new Vector3(-1, 0, 0),
            LanriNia.Direction.Top => new Vector3(0, 1, 0),
            LanriNia.Direction.Bottom => new Vector3(0, -1, 0),
            LanriNia.Direction.Forward => new Vector3(0, 0, 1),
            LanriNia.Direction.Back => new Vector3(0, 0, -1),
            _ => throw new System.ArgumentOutOfRangeException(nameof(direction), direction, null)
        };
    }

    /// <summary>
    /// Returns true exactly for the directions whose MakeVec has a +1 component (Left, Top and
    /// Forward); unlisted values throw.
    /// </summary>
    public static bool Positive(this LanriNia.Direction direction)
    {
        return direction switch
        {
            LanriNia.Direction.Left => true,
            LanriNia.Direction.Right => false,
            LanriNia.Direction.Top => true,
            LanriNia.Direction.Bottom => false,
            LanriNia.Direction.Forward => true,
            LanriNia.Direction.Back => false,
        };
    }

    /// <summary>
    /// Returns the axis that a given direction lies along.
    /// </summary>
    public static Axis GetAxis(this LanriNia.Direction direction)
    {
        // This never throws: unlisted values such as None map to Axis.None, which ZeroOutAxis,
        // AxisVal, WithAxisVal and ToVector3 all reject.
        return direction switch
        {
            LanriNia.Direction.Left => Axis.X,
            LanriNia.Direction.Right => Axis.X,
            LanriNia.Direction.Top => Axis.Y,
            LanriNia.Direction.Bottom => Axis.Y,
            LanriNia.Direction.Forward => Axis.Z,
            LanriNia.Direction.Back => Axis.Z,
            _ => Axis.None,
        };
    }

    /// <summary>
    /// Returns the opposite direction (Left ↔ Right, Top ↔ Bottom, Forward ↔ Back).
    /// </summary>
    public static LanriNia.Direction Invert(this LanriNia.Direction direction)
    {
        // Unlike the XZ Invert overloads, unknown input yields Direction.None instead of throwing.
        return direction switch
        {
            LanriNia.Direction.Left => LanriNia.Direction.Right,
            LanriNia.Direction.Right => LanriNia.Direction.Left,
            LanriNia.Direction.Top => LanriNia.Direction.Bottom,
            LanriNia.Direction.Bottom => LanriNia.Direction.Top,
            LanriNia.Direction.Forward => LanriNia.Direction.Back,
            LanriNia.Direction.Back => LanriNia.Direction.Forward,
            _ => LanriNia.Direction.None
        };
    }

    /// <summary>
    /// Each rotation turns the forward axis (0, 0, 1) onto MakeVec(direction). Top uses a pitch of
    /// -90 because a positive X rotation in Unity tips forward downward. Unknown values give
    /// identity instead of throwing.
    /// </summary>
    public static Quaternion ToQuaternion(this LanriNia.Direction direction)
    {
        return direction switch
        {
            LanriNia.Direction.Left => Quaternion.Euler(0, 90, 0),
            LanriNia.Direction.Right => Quaternion.Euler(0, 270, 0),
            LanriNia.Direction.Top => Quaternion.Euler(-90, 0, 0),
            LanriNia.Direction.Bottom => Quaternion.Euler(90, 0, 0),
            LanriNia.Direction.Forward => Quaternion.Euler(0, 0, 0),
            LanriNia.Direction.Back => Quaternion.Euler(0, 180, 0),
            _ => Quaternion.identity
        };
    }

    /// <summary>
    /// Uses the same mapping as MakeVec, and both throw on None.
    /// </summary>
    public static Vector3 ToVec3(this LanriNia.Direction direction)
    {
        return direction switch
        {
            LanriNia.Direction.Left => new Vector3(1, 0, 0),
            LanriNia.Direction.Right => new Vector3(-1, 0, 0),
            LanriNia.Direction.Top => new Vector3(0, 1, 0),
            LanriNia.Direction.Bottom => new Vector3(0, -1, 0),
            LanriNia.Direction.Forward => new Vector3(0, 0, 1),
            LanriNia.Direction.Back => new Vector3(0, 0, -1),
            _ => throw new System.ArgumentOutOfRangeException(nameof(direction), direction, null)
        };
    }
}
