/*
 * Models the characters of an AI-generated story. A shared abstract base holds personality, hidden
 * information, greeting, speech style and whether the character starts in the room. An NPC
 * subclass adds behaviors, feelings toward the player and runtime job state. A player subclass
 * adds starting items and can be built from any existing character with PromoteFrom. Description
 * attributes carry the wording each field is given, and other attributes mark empty-allowed, ID
 * and serialization handling.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using Newtonsoft.Json;

namespace AILib;

/// <summary>
/// Name, StoryRole, InventoryItems and CustomPlayerActions, used below, are inherited from
/// AIStoryElementBase rather than declared here.
/// </summary>
public abstract class AIStoryCharacter : AIStoryElementBase
{
	/// <summary>
	/// The 200-word limit is stated only in the Description text; nothing in this file counts words
	/// or enforces it.
	/// </summary>
	[Description("A description of this character's personality. What are their quirks, what are their likes and dislikes, what are their goals, what are their fears, what are their motivations, what are their relationships with other characters, etc. Keep under 200 words, say each trait once. HARD LIMIT. Exceeding this causes errors. State each point ONCE, then STOP. No elaborating, no restating, no 'also' or 'furthermore'.")]
	public string? Personality;
	[Description("Information about this character important to the story but hidden to the player for now. Keep under 200 words, say each secret once. HARD LIMIT. Exceeding this causes errors. State each point ONCE, then STOP. No elaborating, no restating, no 'also' or 'furthermore'.")]
	public string? PrivateInformation; 
	[Description("What the character says when they first meet the player. Should be null for the main character")]
	[AllowEmpty]
	public string? IntroductoryGreeting;
	[Description("If this character has a particular way of speaking (accent, speech pattern, vocabulary, verbal tics, etc.), describe it here.")]
	[AllowEmpty]
	public string? MannerOfSpeech;

	/// <summary>
	/// A null Name shows as an empty string instead of null.
	/// </summary>
	public override string ToString() => Name ?? "";

	/// <summary>
	/// Both NPCs and the player report Character, so this value does not tell them apart; the
	/// subclass type does.
	/// </summary>
	public override LanriNia.AIObjectType AIObjectType => LanriNia.AIObjectType.Character;

	/// <summary>
	/// Both subclasses inherit this field initializer of true, but the player constructor then
	/// resets it to false.
	/// </summary>
	[Description("Whether this character is already in the room when the game starts. If false, the character makes a dramatic entrance and must have a CharacterEntrance event in OpeningEvents (for player) or in a step's Events (for NPCs).")]
	public bool StartsInRoom = true;
}

public class AIStoryCharacterNPC : AIStoryCharacter
{
	/// <summary>
	/// Each new NPC gets its own list holding both behaviors, so changing one NPC's list does not
	/// affect another.
	/// </summary>
	[Description("Which high-level behaviors this NPC performs. Jobs means the character works at objects in the scene. Relaxing means the character sits, socializes, and hangs out. Most characters have both. Characters stationed at a fixed post (bouncers, guards, bartenders, shopkeepers) should only have Jobs so they stay at their station. Characters whose role is purely social (patrons, guests, loiterers) may only have Relaxing.")]
	public List<NPCBehaviorType> Behaviors { get; set; } = new() { NPCBehaviorType.Jobs, NPCBehaviorType.Relaxing };

	[Description("A description of how the player feels about this character. If they don't know each other, leave it blank. Keep under 100 words. HARD LIMIT. Exceeding this causes errors. State each point ONCE, then STOP. No elaborating, no restating, no 'also' or 'furthermore'.")]
	[AllowEmpty]
	public string? PlayerFeelingsTowardCharacter;

	/// <summary>
	/// This is marked non-nullable with null! but holds null until assigned; PrettyPrint's
	/// IsNullOrWhiteSpace check copes with that.
	/// </summary>
	[Description("Describes the relationship of this character to the player. If this character is a stranger to the player, put 'Stranger'. Keep under 100 words. HARD LIMIT. Exceeding this causes errors. State each point ONCE, then STOP. No elaborating, no restating, no 'also' or 'furthermore'.")]
	public string RelationshipToPlayer { get; set; } = null!;
	[Description("A description of how this character feels about the player. If they don't know each other, leave it blank. Keep under 100 words. HARD LIMIT. Exceeding this causes errors. State each point ONCE, then STOP. No elaborating, no restating, no 'also' or 'furthermore'.")]
	[AllowEmpty]
	public string? FeelingsTowardPlayer { get; set; }
	/// <summary>
	/// Jobs and their conversation jobs are runtime state and are never written out in either
	/// serialization form.
	/// </summary>
	[ExcludeFromSerialization(SerializationType.Both)]
	public List<NPCJob> Jobs { get; set; } = [];
	[ExcludeFromSerialization(SerializationType.Both)]
	public List<NPCConversationJob> ConversationJobs { get; set; } = [];

	/// <summary>
	/// Starts at -1 before any job index is assigned. JsonIgnore keeps it out of Newtonsoft JSON,
	/// and it is also excluded from the AIObjectLoad form.
	/// </summary>
	[JsonIgnore]
	[ExcludeFromSerialization(SerializationType.AIObjectLoad)]
	public int CurrentJobIndex { get; set; } = -1;

	/// <summary>
	/// Builds a multi-line summary of the character. Blank fields are left out instead of printed
	/// empty.
	/// </summary>
	public string PrettyPrint()
	{
		// Only the name line is unconditional, so a null Name still prints as "Character name: "
		// followed by nothing. Each remaining line appears only when its field has visible text.
		var sb = new StringBuilder();
		sb.AppendLine($"Character name: {Name}");
		if (!string.IsNullOrWhiteSpace(Personality))
			sb.AppendLine($"Personality: {Personality}");
		if (!string.IsNullOrWhiteSpace(StoryRole))
			sb.AppendLine($"Story role: {StoryRole}");
		if (!string.IsNullOrWhiteSpace(RelationshipToPlayer))
			sb.AppendLine($"Relationship to player: {RelationshipToPlayer}");
		if (!string.IsNullOrWhiteSpace(FeelingsTowardPlayer))
			sb.AppendLine($"Feelings toward player: {FeelingsTowardPlayer}");
		return sb.ToString();
	}
}

public class AIStoryCharacterPlayer : AIStoryCharacter
{
	/// <summary>
	/// Starts as an empty list rather than null, so callers can enumerate it without a null check.
	/// </summary>
	[Description("Item IDs the player starts with in their inventory. Each must be a simple name, all lowercase, underscores instead of spaces. Only include items essential to the story that make sense for the character to already have. Most items should be discovered in the scene, not started with. Use sparingly - zero or one item is typical.")]
	[AllowEmpty]
	[TreatAsID]
	public List<string> InitialItems { get; set; } = new();

	/// <summary>
	/// The player defaults to not starting in the room, unlike characters in general, which default
	/// to true.
	/// </summary>
	public AIStoryCharacterPlayer()
	{
		// The base field initializer runs before this constructor body, so true is replaced by
		// false here.
		StartsInRoom = false;
	}
	/// <summary>
	/// A null source gives a blank player rather than an error. Lists are assigned by reference,
	/// not copied, so the new player shares them with the source.
	/// </summary>
	public static AIStoryCharacterPlayer PromoteFrom(AIStoryCharacter source)
	{
		if (source is null)
			return new AIStoryCharacterPlayer();

		// The object initializer runs after the constructor, so StartsInRoom ends up with the
		// source's value, not false. NPC-only fields such as Behaviors and feelings are dropped,
		// and InitialItems stays empty.
		return new AIStoryCharacterPlayer
		{
				Name = source.Name,
				StoryRole = source.StoryRole,
				Personality = source.Personality,
				PrivateInformation = source.PrivateInformation,
				MannerOfSpeech = source.MannerOfSpeech,
				StartsInRoom = source.StartsInRoom,
				IntroductoryGreeting = source.IntroductoryGreeting,
				InventoryItems = source.InventoryItems,
				CustomPlayerActions = source.CustomPlayerActions,
		};
	}
}
