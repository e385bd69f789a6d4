using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

/// <summary>
/// What a non-player character does when the story does not direct it.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum NPCBehaviorType
{
    /// <summary>Walks to objects and works at them (its NPC jobs).</summary>
    Jobs,
    /// <summary>Relaxes and socialises.</summary>
    Relaxing,
    /// <summary>Can walk around the room at all.</summary>
    Movable,
    /// <summary>Only jobs that accomplish something.</summary>
    ProductiveJobs
}
