/*
 * Maps each editor category to the label shown on its rail button.
 */
namespace GameEditor.Internal
{
    /// <summary>
    /// Display labels for <see cref="EditorCategory"/> rail buttons.
    /// </summary>
    internal static class EditorCategoryUtil
    {
        /// <summary>
        /// The fallback arm returns the enum name, so a category added without a case still gets a
        /// label.
        /// </summary>
        public static string Label(this EditorCategory c) => c switch
        {
            EditorCategory.Story => "Story",
            EditorCategory.Cutscenes => "Cutscenes",
            EditorCategory.CastAndVisuals => "Cast & Visuals",
            EditorCategory.Layout => "Layout",
            EditorCategory.Meta => "Meta",
            _ => c.ToString(),
        };
    }
}
