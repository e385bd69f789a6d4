using System.Text.RegularExpressions;

public static class FictionGenreExtensions
{
    /// <summary>The genre as words: "Sci-Fi", "Fairy Tale", "Post-Apocalyptic"; empty for None.</summary>
    public static string DisplayName(this FictionGenre genre) => genre switch
    {
        FictionGenre.None => "",
        FictionGenre.SciFi => "Sci-Fi",
        FictionGenre.PostApocalyptic => "Post-Apocalyptic",
        _ => Regex.Replace(genre.ToString(), "(?<=[a-z])(?=[A-Z])", " ")
    };
}
