namespace LanriNia;

/// <summary>
/// An axis direction. Left is +X and Right is -X, Top is +Y and Bottom is -Y, Forward is +Z and
/// Back is -Z (see AxisExtensions.MakeVec). None is what Invert gives for anything unlisted.
/// </summary>
public enum Direction
{
    None,
    Left,
    Right,
    Top,
    Bottom,
    Forward,
    Back
}
