/*
 * Holds the high-level plan of a generated story: what the player sees on arrival, the possible
 * branches, the goal, the theme, the mood, the endings, the cutscene art style, the cast and the
 * setting. Most fields are free text guided by their Description attribute. FullPlotContext is the
 * only computed member; it joins the surface setup with the branch ideas into one block of text.
 */
using System.Collections.Generic;
using System.ComponentModel;

using PelnoRo;

public class AIStoryOverview
{
	/// <summary>
	/// Limited to what the player sees at the start of Act 1. The central conflict and the endings
	/// belong in other fields.
	/// </summary>
	[Description("The visible situation the player walks into: who is present, what's happening, what immediate tension or mystery is apparent. This is what Act 1 works with. Do NOT include the central conflict, climactic decisions, or where the story ultimately goes -- only what's on the surface when the player arrives.")]
	public string Setup;

	/// <summary>
	/// Lists alternative directions the story could take, not phases that happen in order.
	/// </summary>
	[Description("Thematic directions the story COULD go depending on the player's choices. These are alternative possibilities, not sequential phases -- different branches will draw from different threads. Each should feel like a genuinely different story direction with its own tension and stakes.")]
	public string BranchingPossibilities;

	[Description("What the protagonist must achieve to complete the game.")]
	public string ProtagonistGoal;

	[Description("The main theme of the story, what is the central idea or message of the story?")]
	public string Theme;

	[Description("The atomsphere/mood of the story.")]
	public string Atmosphere;

	[Description("Brief description of the possible endings and how they differ. Each ending should feel like a genuinely different resolution reached through a different path -- not just good/bad variants of the same climax. Endings should reflect distinct thematic outcomes shaped by the player's choices throughout the story.")]
	public string EndingsDescription;

	[Description("The visual style for rendered cutscenes. Examples: 'cinematic with soft focus and dramatic lighting', 'romantic watercolor', 'gritty comic book with bold ink lines', 'anime style with vibrant colors', 'noir with high contrast shadows', 'storybook illustration', 'oil painting renaissance style'. Come up with something fitting.")]
	public string CutsceneStyle;

	/// <summary>
	/// Anything that talks must be listed here. AIStoryBrief.AllEntries reads this list.
	/// </summary>
	[Description("List of the characters that are part of the story, and what their role in the story is.  Anything that can talk or be spoken to must be a character, list them here.")]
	public List<AICharacterStoryEntry> Characters;

	[Description("Description of the setting of the story, what is the room like, what is the atmosphere, what is the mood, what is the visual style, etc.")]
	public string SettingDescription;

	[Description("Description of the important objects and items in the story. Include furniture, equipment, devices, and items that characters interact with. Do not mention the room structure (walls, doors, windows) or architectural features, only movable or interactive contents.")]
	public string ImportantObjectsAndItems;

	/// <summary>
	/// If both strings pass IsSet, they are joined with a newline. For example, Setup "A storm
	/// traps the guests" and BranchingPossibilities "escape or betrayal" give "A storm traps the
	/// guests\nPossible directions: escape or betrayal". Otherwise it returns Setup if it is
	/// non-null, else BranchingPossibilities, else "".
	/// </summary>
	public string FullPlotContext => (Setup.IsSet() && BranchingPossibilities.IsSet())
		? $"{Setup}\nPossible directions: {BranchingPossibilities}"
		: Setup ?? BranchingPossibilities ?? "";
}
