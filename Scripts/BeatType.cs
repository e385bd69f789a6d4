using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

/// <summary>
/// What a story beat is: something the player does, or something that happens in the scene.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum BeatType
{
    PlayerAction,
    Event
}
