/*
 * Holds the generated description and search tags for the world shown around the playable room, as
 * opposed to the room's own interior. Like the music class, it has only fields whose Description
 * text tells the generator what to write.
 */
using System.Collections.Generic;
using System.ComponentModel;

public class AISplatBackground
{
	/// <summary>
	/// Describes the wider setting beyond the room, such as landscape, weather and time of day, in
	/// 10-300 characters.
	/// </summary>
	[Description("Detailed prompt for generating the 3D environment/world that surrounds the playable room and is visible beyond it (through windows, doorways, or as the backdrop). Describe the wider setting - the landscape, architecture, time of day, weather, and atmosphere of the place the room sits within, NOT the room's own interior walls/furniture. Write it as a vivid scene description a world generator could render. 10-300 characters.")]
	public string Description;

	/// <summary>
	/// The attribute asks for 6-10 place words that match an environment library's tags; nothing
	/// here enforces the count or uniqueness.
	/// </summary>
	[Description("6-10 single-word setting/environment tags describing the *kind of place* the background depicts, chosen so they overlap with how an environment library would tag worlds. Prefer place/biome/architecture/time words (e.g. forest, jungle, desert, mountains, ocean, beach, cavern, ruins, castle, temple, cathedral, mansion, city, street, alley, rooftop, spaceship, laboratory, dungeon, cottage, library, market, garden, swamp, tundra, volcano, night, dawn, dusk, foggy, snowy, rainy, underwater, futuristic, medieval, gothic, tropical). AVOID generic filler (background, environment, world, scene, place, setting). Lowercase, single words preferred, no duplicates.")]
	public List<string> Keywords;
}
