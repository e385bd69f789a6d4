/*
 * Holds the story's opening data: a narrator voice, opening events that AI object loading skips,
 * and the journal title and first entry the player sees.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;

namespace AILib;

public class AIStoryIntro
{
	[Description("A professional narrator voice with clear articulation and engaging delivery. The voice should match the genre, theme, tone and atmosphere of the story setting.")]
	public DreamVoice NarratorVoice = new();


	[ExcludeFromSerialization(SerializationType.AIObjectLoad)]
	public List<AIGameEvent>? OpeningEvents;

	/// <summary>
	/// This is false when OpeningEvents is null or empty, because the null-conditional chain then
	/// yields null, which never equals Cutscene.
	/// </summary>
	[JsonIgnore]
	public bool HasImmediateCutscene => OpeningEvents?.FirstOrDefault()?.EventType == AIGameEventType.Cutscene;
	[Description("Title of the journal, that the main player gave it.")]
	public string JournalTitle;
	[Description("The first entry in the journal, this should contain short text about who the player is, where they are, and what their goal is in the game.")]
	public string FirstJournalEntry;
}
