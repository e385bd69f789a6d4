using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

/// <summary>
/// How a story fork is presented: through a conversation's outcome, or as an explicit choice.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum BranchType
{
    /// <summary>The branch taken follows from how a conversation goes.</summary>
    Conversation,
    /// <summary>The player picks an option from a choice panel.</summary>
    Explicit,
    /// <summary>The game picks the branch without asking.</summary>
    Auto
}
