public partial class ObjectiveHighlighter
{
    /// <summary>
    /// Takes the HintManager that this highlighter keeps in its manager field.
    /// </summary>
    public ObjectiveHighlighter(HintManager manager)
    {
        this.manager = manager;
    }
}
