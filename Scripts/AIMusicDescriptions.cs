/*
 * Holds the music part of a generated story: a vocal theme song for the title screen and an
 * instrumental track for gameplay. Each field's Description text is written as an instruction to
 * whatever fills the field in, setting its content, length and format. The class has only public
 * fields and no methods, so none of those limits are checked here.
 */
using System.Collections.Generic;
using System.ComponentModel;

public class AIMusicDescriptions
{
	/// <summary>
	/// The prompt must open with the 'in the style of' phrase and stay within 10-300 characters;
	/// both limits exist only in the attribute text.
	/// </summary>
	[Description("Detailed prompt for generating an epic theme song for the title screen. Begin with 'in the style of [artist/band]' naming a well-known musical artist whose style fits the story. Then describe the musical style, mood, instrumentation, and vocal characteristics that would perfectly capture the essence and atmosphere of this story. 10-300 characters.")]
	public string ThemeSongDescription;

	/// <summary>
	/// Holds only the sung words, with no tags or other text.
	/// </summary>
	[Description("The lyrics for the theme song fitting the story and theme and description. Should be a short song, 20-30 seconds, ~2 verses.\nInclude only lyrics, no tags or other text.")]
	public string ThemeSongLyrics;

	/// <summary>
	/// The gameplay track must have no vocals and must loop without a break; both rules are stated
	/// only in the attribute text.
	/// </summary>
	[Description("Detailed prompt for generating subtle, purely instrumental ambient background music for gameplay. Must have NO vocals, NO singing, NO humming - only instruments.Describe a minimalist soundscape with soft, unobtrusive instrumentation at low intensity (no bass, no drums, no heavy percussion). Focus on gentle pads, light textures, and atmospheric tones that sit far back in the mix. The music should be barely noticeable, enhancing immersion without drawing attention, yet reflect the game style. The music must be seamlessly loopable - ensure it ends in a way that naturally flows back to the beginning without any jarring transitions.")]
	public string BackgroundMusicDescription;

	/// <summary>
	/// The attribute asks for 6-10 lowercase, non-duplicate mood and genre words so they match a
	/// music library's tags; the list itself accepts any strings.
	/// </summary>
	[Description("6-10 single-word mood/genre tags that describe the *feel* of the background music, chosen so they overlap with how a music library would tag tracks. Prefer mood/vibe/setting words (e.g. moody, melancholic, tense, suspenseful, intimate, lounge, smoky, sultry, late-night, dreamy, ethereal, ambient, contemplative, serene, cozy, peaceful, eerie, haunting, mysterious, magical, romantic, playful, whimsical, upbeat, cheerful, energetic, driving, dramatic, triumphant, somber, sad, dark, warm, soft) and genre words (jazz, swing, orchestral, electronic, synthwave, acoustic, folk, rock, ambient, classical, lo-fi). AVOID production/instrumentation words (trumpet, plucks, swells, vinyl, crackle, upright, resonant, soundscape, layered, tempo, minor, key, mix) — those don't match library tags. AVOID generic filler (background, music, sound, atmospheric, instrumental). Lowercase, single words preferred, no duplicates.")]
	public List<string> BackgroundMusicKeywords;
}
