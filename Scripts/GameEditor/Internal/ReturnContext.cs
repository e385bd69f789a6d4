namespace GameEditor.Internal
{
    /// <summary>
    /// Where the editor was launched from. Primarily used so the exit guard's
    /// "leave" action knows where to return the user if they abandon edits
    /// while creating a new game.
    /// </summary>
    internal enum ReturnContext
    {
        /// <summary>
        /// Tells the exit guard whether to return to the library or to the game in progress.
        /// </summary>
        Library,
        InPlay,
    }
}
