/*
 * Defines one beat of a phase's story outline: either an action the player takes or an event
 * around them. Beats reference each other by ID through RequiresSteps.
 */
using System.Collections.Generic;
using System.ComponentModel;

using JsonIgnore = Newtonsoft.Json.JsonIgnoreAttribute;

/// <summary>
/// The Type field decides which reading of Description applies.
/// </summary>
public class StoryBeat
{
	[Description("Beat ID. All lowercase, underscores for spaces.")]
	[TreatAsID]
	public string Name;

	[Description("For PlayerAction: what the player does and the concrete result (item found, clue learned, relationship changed). For Event: what happens in the scene (NPC behavior, environmental change, dramatic moment).")]
	public string Description;

	[Description("PlayerAction = something the player actively does. Event = something that happens around the player (NPC actions, room changes, atmosphere).")]
	public BeatType Type;

	/// <summary>
	/// Names other PlayerAction beats in the same phase. An empty list means the beat is open as
	/// soon as the phase starts.
	/// </summary>
	[Description("For PlayerAction beats: names of other PlayerAction beats in this same phase that must be completed before this one becomes available. Only reference beat names defined in this batch. Leave empty for beats available as soon as the phase starts.")]
	[AllowEmpty]
	[TreatAsID]
	public List<string> RequiresSteps = new();

	/// <summary>
	/// This field and the three after it carry the ExcludeFromSerialization attribute and hold the
	/// branch and ending markings for the beat.
	/// </summary>
	[ExcludeFromSerialization]
	public bool IsBranchingStep;

	[ExcludeFromSerialization]
	public BranchType? BranchType;

	[ExcludeFromSerialization]
	public string BranchDescription;

	[ExcludeFromSerialization]
	public bool IsEndingStep;
}
