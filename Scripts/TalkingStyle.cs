using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

/// <summary>
/// Body animation played while a character speaks; pick the one closest to the line's emotion.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum TalkingStyle
{
    Neutral,
    Happy,
    Sad,
    Angry,
    Excited,
    Scared,
    Thoughtful
}
