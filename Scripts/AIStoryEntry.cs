/*
 * Describes the cast entries of a story overview. AIStoryEntry carries an ID name, a unique
 * display name and a short story role. AICharacterStoryEntry adds a character's role, relationship
 * to the player, want, speech style and a flag marking the player. These fields hold descriptive
 * text only; the word limits and the single-player rule appear in the attribute text and are not
 * checked in code.
 */
using System.ComponentModel;

using LanriNia;

/// <summary>
/// This is a separate class from AIStoryElementBase, although both have Name and StoryRole. Its
/// StoryRole cap is 100 words, not 200.
/// </summary>
public class AIStoryEntry
{
	[Description("The name of the entry, used to identify the entry in the story. Must be a simple name, all lowercase, underscores instead of spaces, used as an ID. For characters, this must be a proper given name, not a role like 'player' or 'hero'.")]
	[TreatAsID]
	public string Name;

	[Description("The creative name of the entry (character, object, or item). Every entry must have a unique VisualName — if multiple similar items exist, give each a distinct name.")]
	public string VisualName;

	[Description("How this is used in the story. Keep under 100 words. HARD LIMIT. Exceeding this causes errors. State each point ONCE, then STOP. No elaborating, no restating, no 'also' or 'furthermore'.")]
	public string StoryRole;
}

/// <summary>
/// Characters are listed in AIStoryOverview.Characters, and AIStoryBrief.AllEntries casts them back
/// to AIStoryEntry.
/// </summary>
public class AICharacterStoryEntry : AIStoryEntry
{
	[Description("A description of how this character is used in the story. What is their role in the story, what is their relationship to the other characters, what is their goal, what is their motivation, etc. Keep under 200 words. HARD LIMIT. Exceeding this causes errors. State each point ONCE, then STOP. No elaborating, no restating, no 'also' or 'furthermore'.")]
	public string CharacterRole;

	[Description("How does this character know/feel about the player? Are there any unresolved issues between them? Keep under 100 words. HARD LIMIT. Exceeding this causes errors. State each point ONCE, then STOP. No elaborating, no restating, no 'also' or 'furthermore'.")]
	public string RelationshipToPlayer;

	[Description("A description of a 'want' which this character has that can guide their interactions. Keep under 100 words.")]
	public string CharacterWant;

	[Description("If this character has a particular way of speaking (accent, speech pattern, vocabulary, verbal tics, etc.), describe it here. Leave blank if they speak normally.")]
	[AllowEmpty]
	public string MannerOfSpeech;

	/// <summary>
	/// The attribute allows only one player character, but nothing in this class enforces it; it is
	/// a plain bool on each entry.
	/// </summary>
	[Description("Is this the player character? Only one character can be the player.")]
	public bool IsPlayer;

	/// <summary>
	/// Returns the ID Name, not the VisualName.
	/// </summary>
	public override string ToString()
	{
		return Name;
	}
}
