using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

/// <summary>
/// How a character walks and performs physical interactions.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum AnimationStyle
{
    Male,
    Female,
    MaleConfident,
    FemaleConfident,
    Scared,
    Drunk,
    Old,
    Young
}
