/// <summary>
/// Dream Score source categories as the server numbers them in DreamScoreEntry.category (the PointCategory values).
/// </summary>
public static class DreamScoreCategory
{
    /// <summary>Other players liked the player's game.</summary>
    public const int Likes = 0;
    /// <summary>Other players commented on the player's game.</summary>
    public const int Comments = 1;
    /// <summary>New players tried the player's game.</summary>
    public const int Engagement = 2;
    /// <summary>The player created a game from an inspiration.</summary>
    public const int Inspired = 3;
    /// <summary>The player reached an ending.</summary>
    public const int Ending = 4;
}
