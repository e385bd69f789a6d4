using System.ComponentModel;

/// <summary>
/// Title and outcome of one of the game's endings.
/// </summary>
public class EndingInfo
{
    [Description("A unique, evocative title for this ending.")]
    public string EndingTitle;

    [Description("A brief description of the outcome.")]
    public string EndingDescription;

    [Description("Extra Dream Score points for reaching this ending: 0 for an ordinary ending, more for a rare or hard-won one.")]
    public int DreamScoreBonus;
}
