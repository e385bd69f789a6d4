namespace PelnoRo.Models
{
    /// <summary>The categories the player picks a tier for; each maps to one or more MediaCategory values.</summary>
    public enum DisplayCategory
    {
        StoryStep,
        Object,
        Mesh,
        Voice,
        Cutscene,
        CutscenePic,
    }
}
