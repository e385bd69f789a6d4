using System.ComponentModel;
using Newtonsoft.Json;

/// <summary>
/// How the title is drawn on the cover image.
/// </summary>
public class TitleTextStyle
{
    [Description("Font that captures the game's mood.")]
    public TitleFont Font;

    [Description("Fill colour of the letters, as #RRGGBB. Keep it bright and high-contrast.")]
    public string PrimaryColor;

    [Description("Outline colour, as #RRGGBB, contrasting with the fill.")]
    public string OutlineColor;

    [Description("Outline thickness relative to the letter size, 0 to 0.5. Keep it thin.")]
    public float OutlineThickness;

    [Description("Extra space between letters relative to the letter size, -0.1 to 0.3. Keep it conservative.")]
    public float CharacterSpacing;

    [Description("True to write the title in capitals.")]
    public bool AllCaps;

    /// <summary>Resources path of the font file, or null to use the default font.</summary>
    [JsonIgnore]
    public string FontResourcePath => TitleFontExtensions.FontFileNames.TryGetValue(Font, out var file) ? $"TitleFonts/{file}" : null;
}
