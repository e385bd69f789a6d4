using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

/// <summary>
/// The fiction genre of a game. DisplayName gives the text shown to players and used in prompts.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum FictionGenre
{
    [Description("No genre chosen.")]
    None,
    Fantasy,
    [Description("Science fiction.")]
    SciFi,
    Mystery,
    Horror,
    Thriller,
    Comedy,
    Romance,
    Adventure,
    Drama,
    Historical,
    Western,
    Noir,
    Cyberpunk,
    Steampunk,
    [Description("Fairy tale.")]
    FairyTale,
    [Description("Post-apocalyptic.")]
    PostApocalyptic,
    Superhero
}
