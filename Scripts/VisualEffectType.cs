using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

/// <summary>
/// A particle effect on an object or character (see AIGameEventTypeUtils.AllVisualEffects).
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum VisualEffectType
{
    None,
    Fire,
    Explosion,
    Smoke,
    Sparks,
    Electricity
}
