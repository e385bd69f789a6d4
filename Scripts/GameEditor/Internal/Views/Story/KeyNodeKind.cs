namespace GameEditor.Internal.Views.Story
{
    /// <summary>What a keynote represents: an entry point, a decision, or a closing beat.</summary>
    internal enum KeyNodeKind
    {
        /// <summary>
        /// Every keynote is exactly one of these kinds.
        /// </summary>
        Start,
        Choice,
        Ending,
    }
}
