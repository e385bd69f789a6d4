using System.Text.RegularExpressions;

public static class ExpressiveTextUtils
{
    // Matches expressive audio tags like [sad], [whispers], [gasp], etc.
    // Followed by optional whitespace to clean up spacing.
    static readonly Regex ExpressiveTagPattern = new Regex(
        @"\[(\w+)\]\s*",
        RegexOptions.Compiled);

    // Matches stage directions in angle brackets that contain whitespace,
    // such as <sighs softly>, and asterisk-wrapped actions like *laughs*.
    static readonly Regex StageDirectionPattern = new Regex(
        @"<[^>]*\s[^>]*>|\*+[^*\n]+\*+",
        RegexOptions.Compiled);

    // Collapses runs of spaces/tabs left behind after stripping tags or
    // directions.
    static readonly Regex MultipleSpacesPattern = new Regex(
        @"[ \t]{2,}",
        RegexOptions.Compiled);

    public static string StripExpressiveTags(string text)
    {
        // Null and empty input come back unchanged rather than as an empty string.
        if (string.IsNullOrEmpty(text))
            return text;
        return ExpressiveTagPattern.Replace(text, "").Trim();
    }

    public static string StripStageDirections(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // The angle-bracket branch needs whitespace inside, so single-word tags such as <b> are
        // kept, while every *action* is removed.
        string stripped = StageDirectionPattern.Replace(text, "");
        // Removing a direction between two words leaves a double space; collapse it to one before
        // trimming the ends.
        return MultipleSpacesPattern.Replace(stripped, " ").Trim();
    }
}
