using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

/// <summary>
/// What a story beat is: something the player does, a step, an action by others, or a move to a new room.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum BeatType
{
    PlayerAction,
    Step,
    Action,
    NewRoom
}
