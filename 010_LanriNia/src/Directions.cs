namespace LanriNia;

/// <summary>
/// Preset axis direction sets; XZ leaves out the vertical pair.
/// </summary>
public class Directions
{
    public static Direction[] All = new Direction[] { Direction.X, Direction.NegX, Direction.Y, Direction.NegY, Direction.Z, Direction.NegZ };
    public static Direction[] XZ = new Direction[] { Direction.X, Direction.NegX, Direction.Z, Direction.NegZ };
}
