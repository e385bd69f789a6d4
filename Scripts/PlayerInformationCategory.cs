/*
 * Categories for facts the player shares about themselves. StringEnumConverter writes them to JSON
 * by name rather than by number, and each member's Description text says what belongs in it.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

/// <summary>Kinds of things the player has told about themselves.</summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum PlayerInformationCategory
{
    [Description("The player's own name (the value is the name; the key may be empty).")]
    PlayerData,
    [Description("Facts about the player's life: age, home, work, school.")]
    Personal,
    [Description("People and pets in the player's life.")]
    Relationships,
    [Description("Hobbies, interests and favourite things.")]
    Interests,
    [Description("What the player likes or dislikes in games and stories.")]
    Preferences,
    [Description("Anything else the player shared about themselves.")]
    Other
}
