using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

using AILib;

using LanriNia;

using JsonIgnore = Newtonsoft.Json.JsonIgnoreAttribute;

/// <summary>
/// A playable puzzle step; serialized fields come from the generator, excluded ones are filled and
/// tracked locally.
/// </summary>
public class AIStep
{
	[Description("The name of the step, used to identify the step in the story.  Must be a simple name, all lowercase, underscores instead of spaces, used as an ID.")]
	[TreatAsID]
	public string Name;

	[Description("What the step is and how it advances the story. Player-facing text: plain language and display-style names, not technical ids or snake_case.")]
	public string Description;

	[Description("The verb used in the step.")]
	public AIVerb Verb;

	[Description("If the player receives items from this step, put their names here, otherwise leave empty. At most 1-2 items per step -- if an action yields many items, pick only the 1-2 most story-relevant ones. Must be valid item names from the game, all lowercase, underscores instead of spaces, used as IDs.")]
	[AllowEmpty]
	[TreatAsID]
	public List<string> ReceiveItems = new();

	[Description("Items or objects consumed (permanently removed from the game) when this step completes. They are removed from wherever they are - player inventory, scene, or inside another object. Use for keys consumed by locks, ingredients used in recipes, sacrificed objects, etc. Leave empty if nothing is consumed.")]
	[AllowEmpty]
	[TreatAsID]
	public List<string> ConsumeItems = new();

	[Description("New information the player learns from this, if any.")]
	[AllowEmpty]
	public string NewInformationLearned;

	/// <summary>
	/// The clue is shown before the player acts, so it must not reveal the outcome.
	/// </summary>
	[Description("One short sentence (5-15 words) hinting how to accomplish this step, from the player's perspective (e.g. 'Maybe the old bookshelf has something useful'). Suggestive, not a spoiler for the exact solution. If the step is a conversation, make it apparent that someone is worth talking to (e.g. 'The bartender looks like he has something on his mind'). Must not describe the step's outcome or consequences — the clue is shown before the player acts. Plain language only — no technical ids, no snake_case, no underscore names.")]
	public string Clue;

	[ExcludeFromSerialization]
	public bool IsFinalStep;

	[Description("Optional branching configuration for this step. If set, completing this step triggers a branch choice.")]
	[AllowEmpty]
	[ExcludeFromSerialization]
	public StepBranches? Branches;

	[Description("If this is a final step, information about this ending.")]
	[AllowEmpty]
	[ExcludeFromSerialization]
	public EndingInfo? Ending;

	[ExcludeFromSerialization]
	public List<AIGameEvent> Events;

	[ExcludeFromSerialization]
	public List<string> EventDescriptions;

	[ExcludeFromSerialization]
	public List<string> RequiresSteps;

	/// <summary>
	/// Complete and Open are runtime progress flags, ignored by Newtonsoft so they are not
	/// persisted.
	/// </summary>
	[JsonIgnore]
	[ExcludeFromSerialization]
	public bool Complete;

	[JsonIgnore]
	[ExcludeFromSerialization]
	public bool Open;

	[ExcludeFromSerialization]
	public bool IsImplicit;

	/// <summary>Phase this step belongs to (for phase-aware execution).</summary>
	[ExcludeFromSerialization]
	public int PhaseIndex;

	/// <summary>Display name for the step's phase (e.g. "Act 1"), for phase-aware prompts.</summary>
	[ExcludeFromSerialization]
	public string PhaseName;

	/// <summary>
	/// False, not null, when Events is null.
	/// </summary>
	public bool HasCutscene => Events?.Any(e => e.EventType == AIGameEventType.Cutscene) == true;

	/// <summary>
	/// True if branches are configured and the player choice hasn't been made yet.
	/// </summary>
	public bool HasExplicitBranch => Branches?.Type == BranchType.Explicit && !Branches.HasChosenBranch;

	/// <summary>
	/// Items from the verb come first, then ReceiveItems; with no verb only ReceiveItems are
	/// returned.
	/// </summary>
	public IEnumerable<string> AllProvidedItems => Verb?.ProvidesItems.Concat(ReceiveItems) ?? ReceiveItems;

	/// <summary>
	/// Yields every id the step depends on, including those in branch option events; duplicates are
	/// not removed.
	/// </summary>
	public IEnumerable<string> AllObjectsMentioned()
	{
		foreach (var item in ReceiveItems)
			yield return item; // We mention objects we intend to receive, so to not place them in other locked objects they have to be available
		foreach (var item in ConsumeItems)
			yield return item; // We mention objects we intend to consume, so to not place them in other locked objects they have to be available

		// Include the character/object the action is performed ON (e.g. ask_for_directions char_horse_stable)
		// so it isn't skipped when it's free-roaming.
		if (Verb is ICharacterTargetVerb charVerb && charVerb.Character.IsSet())
			yield return charVerb.Character;

		// Verb may be null here.
		if (Verb != null)
		{
			foreach (var item in Verb.AllItemsReferenced)
				yield return item;
		}

		if (Events != null)
		{
			foreach (var e in Events)
			{
				foreach (var id in e.EnumerateReferencedEntityIds())
					yield return id;
			}
		}

		// Branch option events count too, so entities used only in one branch still stay
		// reachable.
		if (Branches?.Options != null)
		{
			foreach (var option in Branches.Options)
			{
				if (option.Events != null)
				{
					foreach (var e in option.Events)
					{
						foreach (var id in e.EnumerateReferencedEntityIds())
							yield return id;
					}
				}
			}
		}
	}

	public string DescribeSimple()
	{

		var sb = new StringBuilder();
		sb.AppendLine($"Step: {Name}");
		sb.AppendLine($"Description: {Description}");
		sb.AppendLine($"Verb: {Verb?.VerbName}");

		// Target is called twice and printed as "none" when null or unset.
		sb.AppendLine($"Target: {(Verb?.GetTarget() != null && Verb.GetTarget().IsSet() ? Verb.GetTarget() : "none")}");
		sb.AppendLine($"Items: {(Verb?.AllItemsReferenced.Any() == true ? string.Join(", ", Verb.AllItemsReferenced) : "none")}");
		if (ReceiveItems.Count > 0)
			sb.AppendLine($"Receive Items: {string.Join(", ", ReceiveItems)}");
		if (ConsumeItems.Count > 0)
			sb.AppendLine($"Consume Items: {string.Join(", ", ConsumeItems)}");
		return sb.ToString();
	}
}
