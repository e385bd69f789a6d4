/// <summary>
/// Verb name constants; each value equals its field name, so the strings can be compared, stored or
/// used as keys as they are.
/// </summary>
public static class DefaultVerbs
{
    public const string Talk = "Talk";
    public const string Examine = "Examine";
    public const string PickUp = "PickUp";
    public const string Use = "Use";
    public const string UseOn = "UseOn";
    public const string GoTo = "GoTo";
    public const string Walk = "Walk";
    public const string Sit = "Sit";
    public const string Interact = "Interact";

    public const string WalkTo = "WalkTo";
}
