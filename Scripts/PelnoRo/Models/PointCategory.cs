namespace PelnoRo.Models
{
    /// <summary>
    /// Where Dream Score points came from, as the client shows them. Values are the server's
    /// <see cref="DreamScoreEntry.category"/> numbers, so an entry's category casts straight to it.
    /// </summary>
    public enum PointCategory
    {
        /// <summary>Other players liked the player's game.</summary>
        Liked = 0,
        /// <summary>Other players commented on the player's game.</summary>
        Commented = 1,
        /// <summary>New players tried the player's game.</summary>
        Played = 2,
        /// <summary>The player created a game.</summary>
        Created = 3,
        /// <summary>The player reached an ending.</summary>
        Completed = 4,
        /// <summary>Points shown on the profile only; never toasted.</summary>
        Surface = 5,
    }
}
