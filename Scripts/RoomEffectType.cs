using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

/// <summary>
/// A room-wide environmental effect (see AIGameEventTypeUtils.AllRoomEffects).
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum RoomEffectType
{
    None,
    Flood,
    PowerBlackout,
    PartyLights
}
