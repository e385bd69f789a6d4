/*
 * Reports whether any of a vector's three components is exactly zero.
 */
using UnityEngine;

public static class Vector3Utils
{
    public static bool HasZeroComponent(this Vector3 v)
    {
        return v.x == 0 || v.y == 0 || v.z == 0;
    }
}
