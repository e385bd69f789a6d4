/*
 * Builds the story parts of a one-room game by sending prompts to the default LLM and returning
 * its typed replies, and repairs a finished game definition. GenerateScreenplay asks for a
 * screenplay limited to the brief's entry names and checks the player's name against them. It then
 * asks the LLM to describe any inventory items that are not among those entries, and appends them
 * as objects. The goal and room prompts refer back to a story they do not include themselves.
 * DoAIFixups runs validation fixups, fills gaps, runs event fixups and then the Fixer, returning
 * the Fixer's dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AILib;

namespace LanriNia;

public static class StoryGenerator
{
	/// <summary>
	/// Gives the typed item request an object shape whose Items list holds the described inventory
	/// items.
	/// </summary>
	private class ItemList
	{
		public List<AIStoryObject> Items = new List<AIStoryObject>();
	}

	public async static Task<AIStoryScreenplay> GenerateScreenplay(AIStoryBrief storyBrief)
	{
		using TimingHandle _ = GenerationTimingTracker.Track("Screenplay", "Story");
		// These entry names feed the prompt's object list, the player-name check and the filters
		// that pick out new inventory items.
		List<string> allEntries = storyBrief.AllEntries.Select((AIStoryEntry x) => x.Name).ToList();
		string prompt = "Now define the role of each character and object in detail so that they connect through the challenges you defined.\nCharacter StoryRoles describe a character's role in the story -- their motivations, behaviors, conflicts, or function as ally/obstacle. Never describe a character as a tool, item, instrument, or pickupable object, even if they are small, non-human, or a companion. Characters act on their own; they are not used by the player or other characters as items.\n- StoryRole: MAX 2-3 sentences, under 200 words. One purpose statement, done.\n- Personality: MAX 2-3 sentences, under 200 words.\n- PrivateInformation: MAX 2-3 sentences, under 200 words.\n- RelationshipToPlayer/Feelings fields: MAX 1 sentence, under 100 words.\nWrite each field like a telegram: core info only, then STOP.\nThe player character should have zero or at most one inventory item (they should be discovering them in the scene, unless they start with something special).\nFor each character, set StartsInRoom to true if they're already in the room when the game begins, or false if they should make a dramatic entrance later. Having at least one character enter mid-story creates dramatic tension -- consider which character's arrival would be most impactful.\nBy default the PLAYER arrives into the scene as part of the opening (StartsInRoom=false), and must have a CharacterEntrance event for them in OpeningEvents. Only set the player StartsInRoom=true when the scene specifically calls for them to already be in place (e.g. they are mid-task at a desk, asleep, restrained, or hiding).\nIf a character has StartsInRoom=false, they must have a CharacterEntrance event in OpeningEvents (for player) or in a step's Events (for NPCs).\nFor the player character: if StartsInRoom=true, set StandingNearObject to an object they should be standing near when the game starts (e.g., a desk they're working at, a window they're looking out of). This creates more interesting starting positions than always starting at the door.\nObjects to include:\n" + TextUtils.NewlineList(allEntries);
		// Case-insensitive, but only the validator uses it, so a player named "anna" passes when
		// the entries hold "Anna".
		HashSet<string> entrySet = new HashSet<string>(allEntries, StringComparer.OrdinalIgnoreCase);
		// The callback returns null to accept the reply and a message to reject it. A missing or
		// unnamed player is accepted. With entries ["Anna","Lamp"], a player "Bob" gets "Player
		// name 'Bob' doesn't match any known character. Must be one of: Anna, Lamp".
		AIStoryScreenplay aIStoryScreenplay = await LLMDefault.Instance.Get<AIStoryScreenplay>(prompt, "Generate Screenplay", AILogType.Debug, (PelnoRo.ImageData[])null, 1024, null, "Default", (AIStoryScreenplay sp) => (sp.Player != null && TextUtils.IsSet(sp.Player.Name) && !entrySet.Contains(sp.Player.Name)) ? Task.FromResult("Player name '" + sp.Player.Name + "' doesn't match any known character. Must be one of: " + TextUtils.CommaList(allEntries, ", ")) : Task.FromResult<string>(null));
		// Falls back to "none" when CommaList yields null, such as when Characters is null.
		string characterNames = TextUtils.CommaList(aIStoryScreenplay.Characters?.Select((AIStoryCharacterNPC c) => c.Name), ", ") ?? "none";
		string objectNames = TextUtils.CommaList(aIStoryScreenplay.Objects?.Select((AIStoryObject o) => o.Name), ", ") ?? "none";
		AIDebugLogger.Log("[Screenplay] Player: " + aIStoryScreenplay.Player?.Name + " | NPCs: " + characterNames + " | Objects: " + objectNames, AILogType.Debug);
		// Gathers inventory names from every story that are not brief entries. The List.Contains
		// check is case-sensitive, so "key" is collected even when "Key" is an entry. Duplicates
		// are kept.
		List<string> itemNames = aIStoryScreenplay.AllStories.SelectMany((AIStoryElementBase x) => x.InventoryItems ?? Enumerable.Empty<PelnoRoObjRef>()).Select((PelnoRoObjRef x) => (string)x).Where((string x) => TextUtils.IsSet(x) && !allEntries.Contains(x))
			.ToList();
		// The player's starting items go through the same filter, and a null list counts as empty.
		List<string> playerInventoryPhantoms = (aIStoryScreenplay.Player?.InitialItems ?? new List<string>()).Where((string x) => TextUtils.IsSet(x) && !allEntries.Contains(x)).ToList();
		itemNames.AddRange(playerInventoryPhantoms);
		// The second LLM call happens only when at least one inventory name is not a brief entry.
		if (itemNames.Any())
		{
			ItemList itemList = await LLMDefault.Instance.Get<ItemList>("Now describe the items that were listed in inventories:\n" + TextUtils.NewlineList(itemNames) + "\n", "Describe Inventory Items", AILogType.Debug);
			foreach (AIStoryObject item in itemList.Items)
			{
				// Every described item is flagged as inventory-capable, since each one came from
				// an inventory list.
				item.CanBeInInventories = true;
			}
			// A null Objects list is treated as empty; the described items are appended after the
			// screenplay's own objects.
			aIStoryScreenplay.Objects = (aIStoryScreenplay.Objects ?? Enumerable.Empty<AIStoryObject>()).Concat(itemList.Items).ToList();
		}
		return aIStoryScreenplay;
	}

	public async static Task<AIGoal> GenerateGoal()
	{
		using TimingHandle _ = GenerationTimingTracker.Track("Goal", "Story");
		// The prompt names no story, so the reply depends on whatever story context the LLM call
		// already carries.
		string prompt = new StringBuilder().AppendLine("Now define a single goal for the player from that story.").ToString();
		AIGoal aIGoal = await LLMDefault.Instance.Get<AIGoal>(prompt, "Generate Player Goal", AILogType.Debug);
		AIDebugLogger.Log("[Goal] " + aIGoal?.Title + ": " + aIGoal?.Description, AILogType.Debug);
		return aIGoal;
	}

	public async static Task GenerateStepPostProcessing(List<AIStep> allSteps, AIGameDefinition gameDef)
	{
		using TimingHandle _ = GenerationTimingTracker.Track("Steps", "Story");
		// Branches are generated first, so the dependency summary logs the steps after branching.
		await LanriNia.Internal.BranchGenerator.Generate(allSteps, gameDef);
		LanriNia.Internal.StepDependencyLogger.LogDependencySummary(allSteps);
	}

	/// <summary>
	/// Generate the description of the entire game. Just a single room. That's it for the entire game.
	/// </summary>
	public async static Task<AIRoomDescription> GenerateRoomDescription(GamePrompt prompt)
	{
		using TimingHandle _ = GenerationTimingTracker.Track("Room Description", "Story");
		string promptText = new StringBuilder().AppendLine("Now give a description of the room where the entire game takes place. The entire game takes place in exactly one room. There are no other rooms, secret rooms, hidden rooms, adjacent areas, or areas to discover or travel to. Describe its size, layout, and the objects in it.").ToString();
		return await LLMDefault.Instance.Get<AIRoomDescription>(promptText, "Generate Room Description", AILogType.Debug);
	}

	public async static Task<Dictionary<string, string>> DoAIFixups(AIGameDefinition currentGameDef)
	{
		// Validation fixups run first; the later steps then work on the corrected definition.
		Validator.ApplyValidationFixups(currentGameDef);
		AIGameDefinition aIGameDefinition = currentGameDef;
		// A null Steps list is replaced with an empty one before the event fixups and the Fixer
		// run.
		if (aIGameDefinition.Steps == null)
		{
			aIGameDefinition.Steps = new List<AIStep>();
		}
		EnsureCharacterStories(currentGameDef);
		LanriNia.Internal.EventFixupProcessor.Process(currentGameDef, 3);
		return await LanriNia.Internal.Fixer.Fixer.Process(currentGameDef);
	}

	/// <summary>
	/// Ensure all characters have Story elements. If missing, create minimal stories
	/// so the game engine doesn't crash.
	/// </summary>
	private static void EnsureCharacterStories(AIGameDefinition gameDef)
	{
		foreach (AIElement element in gameDef.AllElements)
		{
			// Only elements with a character visual and no story get a default story; all other
			// elements are left unchanged.
			if (element.Visual is AIVisualCharacter && element.Story == null)
			{
				AIElement aIElement = element;
				AIStoryCharacterNPC aIStoryCharacterNPC = new AIStoryCharacterNPC();
				aIStoryCharacterNPC.Name = element.Name;
				// Reuses the visual description as the role, or a generic line when there is none.
				aIStoryCharacterNPC.StoryRole = element.Visual.Description ?? "A mysterious figure.";
				aIStoryCharacterNPC.Personality = "Unknown.";
				aIStoryCharacterNPC.RelationshipToPlayer = "Stranger";
				// Starting in the room avoids the rule that a character with StartsInRoom=false
				// must have a CharacterEntrance event, which a generated default would not have.
				aIStoryCharacterNPC.StartsInRoom = true;
				aIElement.Story = aIStoryCharacterNPC;
				FixupLog.Log("Created default story for character '" + element.Name + "' (was missing from screenplay)");
			}
		}
	}
}
