using AILib;

/// <summary>
/// Resolves the active GameIdeaTheme for a given GamePrompt context.
/// </summary>
public static class GameIdeaThemeResolver
{
    /// <summary>
    /// The prompt is not consulted yet, and every caller gets Default.
    /// </summary>
    public static GameIdeaTheme Resolve(GamePrompt prompt)
    {
        return GameIdeaTheme.Default;
    }
}
