/*
 * Degree-angle helpers: three fold an angle toward the signed range around zero, and one measures
 * the unsigned angle between two vectors.
 */
using UnityEngine;
public static class AngleUtils
{
    public static float WrapToSigned180(float angle)
    {
        // The double modulo maps any input, negatives included, into [0, 360); for example, -190
        // becomes 170.
        angle = (angle % 360 + 360) % 360;
        if (angle > 180f)
            angle -= 360f;
        return angle;
    }

    public static float NormalizeToSigned180(float angle)
    {
        if (angle > 180.0f) angle -= 360.0f;
        return angle;
    }

    public static float NormalizeAngle(float angle)
    {
        while (angle > 180f) angle -= 360f;
        while (angle < -180f) angle += 360f;
        return angle;
    }

    public static float AbsAngleBetween(Vector3 from, Vector3 to)
    {
        from.Normalize();
        to.Normalize();
        var angle = Mathf.Atan2(Vector3.Dot(Vector3.Cross(Vector3.up, from), to), Vector3.Dot(from, to)) * Mathf.Rad2Deg;
        return Mathf.Abs(angle);
    }
}
