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
    /// <summary>Can walk around the room at all: moving about is what the job behaviour does (job generation takes these NPCs).</summary>
    Movable = Jobs,
    /// <summary>Only jobs that accomplish something: the job behaviour (ForceJobsOnly expects a JobBehavior).</summary>
    ProductiveJobs = Jobs
}
