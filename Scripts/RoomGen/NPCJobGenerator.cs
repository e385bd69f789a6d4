/*
 * Builds one language-model prompt for each movable NPC in a game definition and stores the
 * returned list of jobs on that NPC. GenerateJobs gathers the named story elements that do not
 * belong to characters. It splits them into story-relevant objects, which carry a StoryRole and
 * are listed with that role, and leftover ambient names. It then starts one GenerateJobsForNPC
 * task per qualifying NPC and awaits them all together. Each task formats its prompt through
 * BuildJobsPrompt; the two object lists are shared by all tasks and only read.
 */
using System.Collections.Generic;
using AILib;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace RoomGen;

/// <summary>
/// Generates background jobs for NPC characters based on their type and room context.
/// </summary>
public static class NPCJobGenerator
{
	/// <summary>
	/// Returns without work when the definition is null, has no NPCs, or has no named objects.
	/// Otherwise it completes once every per-NPC request has finished, and Task.WhenAll surfaces
	/// any failure only after all tasks end.
	/// </summary>
	public static async Task GenerateJobs(AIGameDefinition? gameDef)
	{
		if (gameDef == null)
			return;

		// OfType skips null entries and any story that is not an NPC character.
		var npcs = gameDef.Stories.OfType<AIStoryCharacterNPC>().ToList();
		if (npcs.Count == 0)
			return;

		// Keep element candidate order stable for logging/prompt comparisons.
		var ambientElements = gameDef.StoryElements
			.Where(e => (!string.IsNullOrEmpty(e.Name)) && (e.Story is not AIStoryCharacter))
			.ToList();

		// Story-relevant objects: elements with a StoryRole set.
		// Elements may share a Name; dedupe by Name and take the first role found, (story objects may show up for several scenes, but only one copy of the object is wanted)
		// ordered by name so the prompt is stable.
		var storyObjects = ambientElements
			.Where(e => e.Story != null && !string.IsNullOrWhiteSpace(e.Story.StoryRole))
			.Select(e => (Name: e.Name!, Role: e.Story!.StoryRole!))
			.GroupBy(o => o.Name)
			.Select(g => g.First())
			.OrderBy(o => o.Name)
			.ToList();

		// Keeps the ambient list from repeating an object already listed with its role. For
		// elements "Lamp" with a role, "Lamp" without one and "Rug", story holds only Lamp and
		// ambient holds only Rug.
		var storyNames = storyObjects.Select(o => o.Name).ToHashSet();

		// Everything else at the room scene, for optional background decoration.
		var ambientNames = ambientElements
			.Select(e => e.Name!)
			.Distinct()
			.Where(n => !storyNames.Contains(n))
			.OrderBy(n => n)
			.ToList();

		// With no object to target, no prompt is sent for any NPC.
		if (storyObjects.Count == 0 && ambientNames.Count == 0)
			return;

		// Only NPCs with a non-blank name and the Movable behavior are sent to the model; the
		// others keep whatever Jobs they already had.
		List<AIStoryCharacterNPC> validNPCs = npcs
			.Where(n => n != null && !string.IsNullOrWhiteSpace(n.Name) && n.Behaviors.Contains(NPCBehaviorType.Movable))
			.ToList();
		
		// Start parallel jobs for each NPC
		var tasks = validNPCs.Select(npc => GenerateJobsForNPC(gameDef, npc, storyObjects, ambientNames));

		// Wait for all tasks to complete
		await Task.WhenAll(tasks);
	}

	private static async Task GenerateJobsForNPC(AIGameDefinition gameDef, AIStoryCharacterNPC npc, List<(string Name, string Role)> storyObjects, List<string> ambientNames)
	{
		var prompt = BuildJobsPrompt(gameDef, npc, storyObjects, ambientNames);

		// No image data is attached, and the reply is parsed directly into a list of NPCJob.
		var generatedJobs = await LLMDefault.Instance.Get<List<NPCJob>>(
			prompt,
			$"Generate NPC Jobs - {npc.Name}",
			AILogType.Normal,
			(PelnoRo.ImageData[])null,
			1024,
			null,
			null);

		// A null reply leaves the previous Jobs untouched. An empty list does replace them, which
		// the prompt allows when nothing in the room fits.
		if (generatedJobs != null)
		{
			npc.Jobs = generatedJobs;
		}
	}

	private static string BuildJobsPrompt(AIGameDefinition gameDef, AIStoryCharacterNPC npc, List<(string Name, string Role)> storyObjects, List<string> ambientNames)
	{
		// The prompt has three parts in order: the NPC's printed description, the object lists,
		// and the job format with its rules.
		var sb = new StringBuilder();
		
		sb.AppendLine("You are designing ambient background jobs for a non-player character in a small room-scale adventure game.");
		sb.AppendLine();
		sb.AppendLine(npc.PrettyPrint());
		sb.AppendLine();

		// Each list section appears only when it has entries. The early return in GenerateJobs
		// guarantees that at least one of them is present.
		if (storyObjects.Count > 0)
		{
			sb.AppendLine("Story-relevant objects (strongly prefer these — pick what fits this character's role):");
			foreach (var (name, role) in storyObjects)
				sb.AppendLine($" - {name}: {role}");
			sb.AppendLine();
		}

		if (ambientNames.Count > 0)
		{
			sb.AppendLine("Other ambient objects (background decoration — use only if one genuinely fits this character):");
			foreach (var name in ambientNames)
				sb.AppendLine($" - {name}");
			sb.AppendLine();
		}

		sb.AppendLine("Now define the background Jobs this NPC performs around the room when idle.");
		sb.AppendLine("Keep Description short - 1-2 sentences. Do not repeat yourself - say each thing once.");
		sb.AppendLine("Each Job will be represented as a structured object with these fields:");
		// The names listed above are the exact element Name strings, so a matching TargetItem
		// refers back to a real story element.
		sb.AppendLine("- TargetItem: one of the object names from the lists above (must match exactly).");
		sb.AppendLine("- DurationSeconds: how long the NPC remains at that object once they arrive (usually 5–60 seconds).");
		sb.AppendLine("- Description: 1–2 sentences, from the NPC's perspective, explaining what they are doing at this object and why.");
		sb.AppendLine("  Focus on their immediate task or motivation (e.g., 'Carefully polishing the old family heirloom to make it shine for guests').");
		sb.AppendLine("- InteractAnimation: the animation to play while at the object. Almost every job should have one. See the list of options below.");
		sb.AppendLine();
		sb.AppendLine("InteractAnimation options:");
		sb.AppendLine("  InspectItem — the default. Use whenever the character is working on, using, examining, cleaning,");
		sb.AppendLine("    tinkering with, or otherwise actively engaged with the object (workbenches, tables, shelves, tools, etc).");
		sb.AppendLine("  NeutralLookingAround — surveying the room, not focused on any particular object.");
		sb.AppendLine("  ThinkingStanding — contemplating something the character cannot or should not touch.");
		sb.AppendLine("  There are also specialized animations for specific objects (e.g. singing into a microphone, making a phone call).");
		sb.AppendLine("  Only use one when the object obviously calls for it; otherwise stick to InspectItem.");
		sb.AppendLine("  null — the character just stands idle (only for guards/bouncers posted at a position).");
		sb.AppendLine();
		// The allowed range is zero to three jobs, and station-bound roles are steered toward a
		// single long job.
		sb.AppendLine("Design 0–3 jobs that genuinely fit this character's role and personality:");
		sb.AppendLine("- Fewer, on-character jobs are far better than filler. Do not invent busywork to fill the room.");
		sb.AppendLine("- Every job must clearly follow from who this character is and what they do.");
		sb.AppendLine("- Characters whose role ties them to a single station (bartender, bouncer, shopkeeper, guard)");
		sb.AppendLine("  should have just 1 job with a long DurationSeconds (60+) at their station.");
		sb.AppendLine("- Characters who roam or multitask can have a few shorter jobs across different objects.");
		sb.AppendLine();
		sb.AppendLine("If nothing in the room genuinely fits this character, return an empty list []. That is a perfectly good outcome —");
		sb.AppendLine("the character will simply relax and socialize. The same applies to stationary or inanimate characters (a plant, a statue, a creature that stays put).");

		return sb.ToString();
	}
}
