/*
 * An immutable pairing of a position with a LanriNia.Direction.
 */
using UnityEngine;

public readonly struct DirectedRay
{
    public readonly Vector3 Position;
    public readonly LanriNia.Direction Direction;

    public DirectedRay(Vector3 position, LanriNia.Direction direction)
    {
        Position = position;
        Direction = direction;
    }
}
