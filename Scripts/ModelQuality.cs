/// <summary>
/// Price/quality tier of a model.
/// </summary>
public enum ModelQuality
{
    Expensive,
    Balanced,
    Economical,
    Cheapest
}
