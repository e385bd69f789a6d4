namespace LanriNia;

/// <summary>
/// An axis direction: positive or negative X, Y or Z.
/// </summary>
public enum Direction
{
    X,
    NegX,
    Y,
    NegY,
    Z,
    NegZ
}
