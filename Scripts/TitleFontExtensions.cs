using System.Collections.Generic;

public static class TitleFontExtensions
{
    /// <summary>Font file under Resources/TitleFonts for each font that ships one; others use the default font.</summary>
    public static readonly Dictionary<TitleFont, string> FontFileNames = new()
    {
        { TitleFont.GameFont, "GameFont" },
    };
}
