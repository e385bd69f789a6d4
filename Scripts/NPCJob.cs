/*
 * Defines the data for NPC behaviour. NPCJob sends a character to an object, holds it there for a
 * set time and plays an optional animation. NPCConversationJob sends a character to another
 * character and uses either scripted NPCConversationLine entries or a topic for generated
 * dialogue. The classes hold only fields; the attribute text gives the rules for when each field
 * is used.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using LanriNia;

using JsonIgnore = Newtonsoft.Json.JsonIgnoreAttribute;

/// <summary>
/// A job where an NPC goes to an object, waits a set number of seconds, then the job ends.
/// </summary>
public class NPCJob
{
	/// <summary>
	/// May be left empty when the job needs no object.
	/// </summary>
	[Description("Object or item this character moves to for this job. Must match a scene object name. Leave null if not needed.")]
	[AllowEmpty]
	public PelnoRoObjRef TargetItem;

	/// <summary>
	/// Counted from the moment the character arrives, not from when the job starts.
	/// </summary>
	[Description("How long, in seconds, the character should remain at the job location once they arrive.")]
	public float DurationSeconds;

	/// <summary>
	/// Written from the character's point of view in 1-2 sentences.
	/// </summary>
	[Description("A short description, from the character's perspective, of what they are doing at this object and why. Keep it 1–2 sentences, focusing on their immediate task or motivation (e.g. 'Carefully polishing the old family heirloom to make it shine for guests').")]
	[AllowEmpty]
	public string Description;

	/// <summary>
	/// The animation is nullable. Null means the character just stands still, which the attribute
	/// text limits to rare cases.
	/// </summary>
	[Description("The animation to play while working at this object. Almost every job should have one — use InspectItem for hands-on work, NeutralLookingAround for casual presence, ThinkingStanding for observing without touching, or a specialized animation (Sing, Box, Dig, etc.) when appropriate. Only null when the character genuinely does nothing — just stands there (e.g. a bouncer posted at a door).")]
	[AllowEmpty]
	public InteractAnimation? InteractAnimation;
}

/// <summary>
/// A single scripted line inside an NPCConversationJob.
/// </summary>
public class NPCConversationLine
{
	/// <summary>
	/// Holds a character's name as a plain string, unlike the ref types used for targets elsewhere.
	/// </summary>
	[Description("The name of the character speaking this line. Must match a character in the scene.")]
	public string Speaker;

	/// <summary>
	/// Spoken words only. Delivery cues go in Performance, not inline in angle brackets or
	/// asterisks.
	/// </summary>
	[Description("The dialogue text to speak. Must contain ONLY the spoken words. Do NOT include stage directions, action descriptions, or non-verbal cues - neither in angle brackets like <smiles> nor asterisks like *waves*. Use the Performance field for delivery cues.")]
	public string Text;

	[Description("Optional animation style for this line.")]
	[AllowEmpty]
	public string TalkingStyle;

	/// <summary>
	/// Acting direction for the line, under 100 characters; leave it empty for neutral delivery.
	/// </summary>
	[Description("Optional acting direction for how this line is delivered (e.g. 'whispered, fearful', 'sad and resigned'). Keep under 100 chars. Leave empty for neutral delivery.")]
	[AllowEmpty]
	public string Performance;
}

/// <summary>
/// A job where an NPC walks to another character and starts a conversation.
/// </summary>
public class NPCConversationJob
{
	[Description("Character this NPC approaches and talks to. Must match a character in the scene.")]
	public PelnoRoObjRef TargetCharacter;

	/// <summary>
	/// Used only when ScriptedLines is empty.
	/// </summary>
	[Description("Optional topic or context for AI-generated conversation. Used when ScriptedLines is empty.")]
	[AllowEmpty]
	public string ConversationTopic;

	/// <summary>
	/// When this list is non-empty, it replaces generated dialogue; when it is empty,
	/// ConversationTopic guides the generated conversation.
	/// </summary>
	[Description("Pre-written dialogue lines for story-relevant conversations. If empty, AI generates the conversation.")]
	[AllowEmpty]
	public List<NPCConversationLine> ScriptedLines;

	/// <summary>
	/// Limits the length of generated conversations only; scripted lines are not bound by it.
	/// </summary>
	[Description("Maximum duration in seconds before the conversation ends (used for AI-generated conversations).")]
	public float MaxDurationSeconds;

	[Description("Whether this conversation is part of the story progression.")]
	public bool IsStoryConversation;
}
