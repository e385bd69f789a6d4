using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;

/// <summary>
/// The fork on a step: its options, how they are presented, the option the player took, and the
/// media rendered for an explicit choice panel.
/// </summary>
public class StepBranches
{
    [Description("Conversation: the branch follows from how a conversation goes. Explicit: the player picks from a choice panel.")]
    [ExcludeFromSerialization]
    public BranchType Type;

    /// <summary>Name of the step this fork belongs to.</summary>
    [ExcludeFromSerialization(SerializationType.AI)]
    public string StepName;

    [Description("The options at this fork, one per branch.")]
    public List<BranchOption> Options = new();

    [Description("For Explicit branches: the question shown to the player on the choice panel.")]
    [AllowEmpty]
    public string ChoicePrompt;

    [Description("For Conversation branches: a short teaser (under 10 words) hinting at the stakes.")]
    [AllowEmpty]
    public string ConversationHint;

    /// <summary>Name of the option the player took; null until chosen.</summary>
    [ExcludeFromSerialization]
    public string ChosenBranch;

    [JsonIgnore]
    public bool HasChosenBranch => !string.IsNullOrEmpty(ChosenBranch);

    /// <summary>Rendered choice-panel image (asset path).</summary>
    [ExcludeFromSerialization]
    public string CachedImagePath;

    [ExcludeFromSerialization]
    public string CachedVideoPath;

    /// <summary>Narration of the choice prompt (asset path).</summary>
    [ExcludeFromSerialization]
    public string CachedTitleVoicePath;

    /// <summary>Narration of each option, index-aligned with Options.</summary>
    [ExcludeFromSerialization]
    public List<string> CachedOptionVoicePaths = new();

    /// <summary>Share of the panel image's height taken by the title band.</summary>
    [ExcludeFromSerialization]
    public float TitleHeightFraction;
}
