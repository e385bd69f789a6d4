/*
 * Gathers the generated story pieces into one object, including the overview, beats, music,
 * background and intro.
 */
using System.Collections.Generic;
using AILib;
using System.Linq;

public class AIStoryBrief
{
	public string StoryTitle;
	public string Tone;
	public AIStoryOverview Overview;
	public string OpeningOverview;
	public List<StoryBeat> StoryBeats;
	public AIMusicDescriptions Music;
	public AISplatBackground SplatBackground;
	public AIStoryIntro Intro;

	/// <summary>
	/// Returns null rather than an empty sequence when Overview or its Characters list is null.
	/// </summary>
	public IEnumerable<AIStoryEntry> AllEntries => Overview?.Characters?.Cast<AIStoryEntry>();
}
