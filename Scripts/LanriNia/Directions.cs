/*
 * Fixed direction sets: all six axis directions, and the four horizontal ones without Top and
 * Bottom.
 */
namespace LanriNia;

public class Directions
{
    public static Direction[] All = new Direction[] { Direction.Left, Direction.Right, Direction.Top, Direction.Bottom, Direction.Forward, Direction.Back };
    public static Direction[] XZ = new Direction[] { Direction.Left, Direction.Right, Direction.Forward, Direction.Back };
}
