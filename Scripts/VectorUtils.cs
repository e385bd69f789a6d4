using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Utility class providing common vector math functions and helper methods to simplify 
/// operations on Unity's Vector3 structure.
/// </summary>
public static class VectorUtils
{
    public static Vector3 Mult(this Vector3 vector, Vector3 other)
    {
        return new Vector3(vector.x * other.x, vector.y * other.y, vector.z * other.z);
    }

    public static Vector3 Divide(this Vector3 vector, Vector3 other)
    {
        // No check for zero components; division by zero yields infinity or NaN per float rules.
        return new Vector3(vector.x / other.x, vector.y / other.y, vector.z / other.z);
    }
    
    /// <summary>
    /// Quickly access the components of a Vector3
    /// </summary>
    /// <param name="vector"></param>
    /// <returns></returns>
    public static IEnumerable<float> Components(this Vector3 vector)
    {
        yield return vector.x;
        yield return vector.y;
        yield return vector.z;
    }
    
    /// <summary>
    /// Convert world position to local position
    /// </summary>
    public static Vector3 WorldToLocalPosition(Vector3 worldPosition, Transform localTransform)
    {
        if (localTransform != null)
        {
            return localTransform.InverseTransformPoint(worldPosition);
        }
        return worldPosition;
    }
    
    
    /// <summary>
    /// Snap each axis of a Vector3 to the nearest 0.5 increment
    /// </summary>
    public static Vector3 SnapToPointZeroFive(Vector3 vector)
    {
        return new Vector3(
            MathUtil.SnapToPointZeroFive(vector.x),
            MathUtil.SnapToPointZeroFive(vector.y),
            MathUtil.SnapToPointZeroFive(vector.z)
        );
    }
    
    /// <summary>
    /// Normalize the current vector to a given magnitude.
    /// </summary>
    public static Vector2 NormalizeTo(this Vector2 vector, float magnitude)
    {
        // A zero vector stays zero, since normalized returns zero for it.
        return vector.normalized * magnitude;
    }
    
    /// <summary>
    /// Normalize the current vector to a given magnitude.
    /// </summary>
    public static Vector3 NormalizeTo(this Vector3 vector, float magnitude)
    {
        return vector.normalized * magnitude;
    }
    
    public static Vector3 Abs(this Vector3 vector)
    {
        return new Vector3(Mathf.Abs(vector.x), Mathf.Abs(vector.y), Mathf.Abs(vector.z));
    }
    
    /// <summary>
    /// Returns a quaternion that would make object a face object b
    /// </summary>
    public static Quaternion QuaternionFacing(this Vector3 from, Vector3 to, bool xzOnly = false)
    {
        var direction = to - from;
        if (xzOnly) direction.y = 0; // Ignore Y-axis if needed
        
        direction = direction.normalized;
        // Checked after normalizing, so only a zero or tiny direction gives identity; this avoids
        // LookRotation on a zero vector.
        if (direction.sqrMagnitude < 0.001f) return Quaternion.identity;
        
        return Quaternion.LookRotation(direction);
    }

    /// <summary>
    /// Adds a length to the vector in the same direction
    /// </summary>
    /// <param name="vector"></param>
    /// <param name="length"></param>
    /// <returns></returns>
    public static Vector3 AddLength(this Vector3 vector, float length)
    {
        // Near-zero vectors are returned unchanged because they have no reliable direction.
        if (vector.sqrMagnitude < 0.001f)
        {
            return vector;
        }
        
        return vector + vector.normalized * length;
    }
    
    /// <summary>
    /// clamps the vector between a min and max value
    /// </summary>
    /// <param name="vector"></param>
    /// <param name="min"></param>
    /// <param name="max"></param>
    /// <returns></returns>
    public static Vector3 Clamped(this Vector3 vector, float min, float max)
    {
        return new Vector3(Mathf.Clamp(vector.x, min, max), Mathf.Clamp(vector.y, min, max), Mathf.Clamp(vector.z, min, max));
    }
    
    public static Vector3 Clamp(this Vector3 vector, float min, float max)
    {
        return new Vector3(Mathf.Clamp(vector.x, min, max), Mathf.Clamp(vector.y, min, max), Mathf.Clamp(vector.z, min, max));
    }
    
    
    /// <summary>
    /// Returns the squared magnitude of the vector between two vectors
    /// </summary>
    /// <param name="vector"></param>
    /// <param name="other"></param>
    /// <returns></returns>
    public static float DistanceSqr(this Vector3 vector, Vector3 other)
    {
        var x2 = (vector.x - other.x) * (vector.x - other.x);
        var y2 = (vector.y - other.y) * (vector.y - other.y);
        var z2 = (vector.z - other.z) * (vector.z - other.z);
        return x2 + y2 + z2;
    }
    
    /// <summary>
    /// Return flat distance of the vector
    /// </summary>
    /// <param name="vector"></param>
    /// <param name="other"></param>
    /// <returns></returns>
    public static float FlatDistanceSqr(this Vector3 vector, Vector3 other)
    {
        var x2 = (vector.x - other.x) * (vector.x - other.x);
        var z2 = (vector.z - other.z) * (vector.z - other.z);
        return x2 + z2;
    }
    
    /// <summary>
    /// Returns the flat distance between two vectors
    /// </summary>
    /// <param name="vector"></param>
    /// <param name="other"></param>
    /// <returns></returns>
    public static float FlatDistance(this Vector3 vector, Vector3 other)
    {
        return Mathf.Sqrt(vector.FlatDistanceSqr(other));
    }
    
    /// <summary>
    /// Returns the maximum dimension of the vector
    /// </summary>
    /// <param name="vector"></param>
    /// <returns></returns>
    public static float MaxDimension(this Vector3 vector)
    {
        // Signed maximum: for (-5, 1, 2) the result is 2, not 5.
        return Mathf.Max(vector.x, Mathf.Max(vector.y, vector.z));
    }
    
    /// <summary>
    /// Returns a normalized direction vector between two vectors on y plane
    /// </summary>
    /// <param name="vector"></param>
    /// <param name="other"></param>
    /// <returns></returns>
    public static Vector3 FlatDirection(this Vector3 vector, Vector3 other)
    {
        // The direction points from other toward vector, not the other way round.
        var direction = vector - other;
        direction.y = 0;
        // If the two points differ only in y, Normalize leaves the zero vector.
        direction.Normalize();
        return direction;
    }
    
    /// <summary>
    /// "flattens" a direction vector on the y axis and normalizes it
    /// </summary>
    /// <param name="vector"></param>
    /// <returns></returns>
    public static Vector3 Flatten(this Vector3 vector)
    {
        // A vertical vector becomes zero after flattening.
        vector.y = 0;
        vector.Normalize();
        return vector;
    }

    /// <summary>
    /// Cross product of AB and AC
    /// </summary>
    public static float Cross2D(Vector2 a, Vector2 b, Vector2 c)
    {
        // Positive when c is counter-clockwise from ab, zero when collinear; its magnitude is
        // twice the triangle area.
        return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
    }
}
