namespace GameEditor.Internal
{
    /// <summary>
    /// The five IA categories the editor organises into a tabbed side strip.
    /// </summary>
    internal enum EditorCategory
    {
        /// <summary>
        /// Declaration order matches the side-strip tab order.
        /// </summary>
        Story,
        Cutscenes,
        CastAndVisuals,
        Layout,
        Meta,
    }
}
