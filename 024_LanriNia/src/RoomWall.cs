using UnityEngine;

/// <summary>
/// One straight wall of a polygon room, along the floor edge from Start to End (XZ plane).
/// </summary>
public class RoomWall
{
    public int Index;
    public Vector2 Start;
    public Vector2 End;
    public float Height;
    public float Thickness;
    /// <summary>Unit normal on the floor plane pointing into the room.</summary>
    public Vector2 Normal;
    public GameObject WallObject;

    public float Length => Vector2.Distance(Start, End);
    public Vector2 Direction => (End - Start).normalized;
    public Vector2 Center => (Start + End) * 0.5f;
    public Vector3 Normal3D => new Vector3(Normal.x, 0f, Normal.y);
    public Vector3 CenterMidHeight => new Vector3(Center.x, Height * 0.5f, Center.y);

    /// <summary>Signed distance of a floor point from the wall line; positive on the room side.</summary>
    public float SignedDistance(Vector2 p) => Vector2.Dot(p - Start, Normal);

    /// <summary>Position along the wall (0 at Start) of the point's projection.</summary>
    public float Along(Vector2 p) => Vector2.Dot(p - Start, Direction);

    public Vector2 PointAt(float along) => Start + Direction * along;
}
