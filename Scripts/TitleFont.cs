/*
 * Defines the choices of title font for a game's cover, each with a Description text;
 * StringEnumConverter makes Newtonsoft.Json read and write a value by its name rather than its
 * number.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

/// <summary>
/// Font for the title burned onto a game's cover.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum TitleFont
{
    [Description("The game's own clean, bold display font. Works for any tone.")]
    GameFont,
    [Description("A classic serif for literary, historical or elegant stories.")]
    Serif,
    [Description("A blackletter style for gothic, dark fantasy or horror.")]
    Gothic,
    [Description("A flowing script for romance or fairy tales.")]
    Script,
    [Description("A geometric, futuristic face for science fiction.")]
    Futuristic
}
