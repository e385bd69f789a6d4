using System.Collections.Generic;
using AILib;
using System.ComponentModel;

/// <summary>
/// One option at a story fork: the steps it unlocks and the events played when it is taken.
/// </summary>
public class BranchOption
{
    [Description("Option ID. All lowercase, underscores for spaces.")]
    [TreatAsID]
    public string Name;

    [Description("A short action phrase describing this option, as the narrator reads it.")]
    public string Description;

    [Description("For Conversation branches: what outcome of the conversation leads to this option.")]
    [AllowEmpty]
    public string ConversationCondition;

    [Description("For Explicit branches: a visual description of this option's panel, for image generation.")]
    [AllowEmpty]
    public string PanelDescription;

    /// <summary>Root steps of the sub-branch this option opens.</summary>
    [ExcludeFromSerialization]
    public List<string> UnlocksSteps = new();

    /// <summary>Events played when the option is taken.</summary>
    [ExcludeFromSerialization]
    public List<AIGameEvent> Events = new();
}
