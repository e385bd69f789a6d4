using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

/// <summary>
/// A physical action one character performs on another (see AIGameEventTypeUtils.AllCharacterInteractions).
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum CharacterInteractionType
{
    Slap,
    Hug,
    Kiss,
    Handshake,
    HighFive,
    FistBump,
    Push,
    Punch,
    PatOnBack,
    Comfort,
    /// <summary>A lethal attack: the receiver dies.</summary>
    Kill,
    Embrace,
    Cradle,
    Guarding,
    Pat,
    Shove,
    Corkscrew,
    StruckOrGrabbed,
    CallAttention,
    Distribute,
    /// <summary>A message passed from one character to another.</summary>
    Message
}
