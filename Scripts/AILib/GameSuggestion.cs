/*
 * Defines the shape of a one-room game idea, with each field's Description attribute worded as
 * instructions for what the field should hold. The Notes constant restates the idea's rules as a
 * bullet list. Validate is the IValidated check on a filled-in suggestion: it returns null when
 * the character list is acceptable and otherwise a message describing the problem.
 */
namespace AILib;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using PelnoRo.Models;

[Description("A game suggestion with all the details about the game idea. The entire game takes place in exactly one room. There are no other rooms, secret rooms, hidden rooms, adjacent areas, or areas to discover or travel to. About 30 minutes of gameplay.")]
public class GameSuggestion : IValidated
{
    [Description("The title of the game idea")]
    public string Title;

    [Description("The fiction genre of the game. Do not use the word 'puzzle' or other game-mechanic labels.")]
    #pragma warning disable CS0649
    public FictionGenre FictionGenre;
    #pragma warning restore CS0649

    [Description("The visual art style only. Keep it short and style-focused (about 3-6 words), such as 'cartoon watercolor', 'gritty comic ink', or 'stylized low-poly'. Do not mention characters, objects, actions, camera framing, room/location, atmosphere, or any scene/background content. Use no emojis.")]
    public string VisualStyle;

    [Description("Detailed description of the game idea the player has confirmed, including a story, genre, characters, settings, and more.")]
    public string GameDescription;

    [Description("1-2 sentence summary of the game premise for the UI. Keep it punchy and intriguing - max 15 words. Use emojis but never alphabet/letter emojis.")]
    public string StorySummary;

    [Description("The player's goal in one short sentence - max 10 words. Use emojis but never alphabet/letter emojis.")]
    public string Objective;

    [Description("The room setting in a few words (e.g. 'A dusty antique shop' or 'Neon-lit cyberpunk bar'). Max 8 words. Use emojis but never alphabet/letter emojis.")]
    public string Room;

    [Description("The characters in the game (including the player). Always include at least 2 characters, preferably 3, and never more than 4. One must be the player! Use emojis in descriptions but never alphabet/letter emojis.")]
    public List<GameCharacter> Characters;

    /// <summary>
    /// Bullet rules kept as one string joined with newlines. Of these, Validate checks only the
    /// two-character minimum and the single-player rule.
    /// </summary>
    public const string Notes =
        "- The entire game takes place in exactly one room. There are no other rooms, secret rooms, hidden rooms, adjacent areas, or areas to discover or travel to.\n" +
        "- The game must have at least 2 characters (counting the player), preferably 3, and at most 4.\n" +
        "- The game must have a clear objective that the player is trying to achieve.\n" +
        "- The player will always be in the room, but other characters will be able to enter and exit the room, and also die.\n" +
        "- Every character must have a proper given name fitting the genre (e.g. 'Elena', 'Maro', 'Thorne'). Role labels like 'Player', 'Hero', 'Protagonist', or 'Adventurer' are not valid names.\n" +
        "- Only include characters that are actual named people from the inspiration. Descriptions, roles, professions, or clothing describe existing characters — do not make them separate characters.\n" +
        "- Never duplicate the same person as multiple characters.\n" +
        "- Keep the concept grounded in a recognizable genre. The premise should feel like something you'd find in a good novel, film, or TV show - not an abstract experiment. Avoid surreal, meta, or overly conceptual premises.";

    /// <summary>
    /// The checks run from coarsest to finest, and the first failure's message is returned. A null
    /// or empty list gets its own message before the count check, so a single character fails at
    /// the "at least 2" step. With three characters, two of them flagged IsPlayer, the result is "2
    /// characters have IsPlayer=true. Exactly one character must be the player."
    /// </summary>
    public string Validate()
    {
        if (Characters == null || Characters.Count == 0)
            return "Characters list is empty.";

        if (Characters.Count < 2)
            return "The game needs at least 2 characters (counting the player), preferably 3. Add more characters for the player to interact with.";

        // Counting players, rather than using Any, lets a single pass tell apart the "none" case
        // and the "more than one" case.
        var playerCount = Characters.Count(c => c.IsPlayer);
        if (playerCount == 0)
            return "No character has IsPlayer set to true. Exactly one character must be the player.";
        if (playerCount > 1)
            return $"{playerCount} characters have IsPlayer=true. Exactly one character must be the player.";

        // Null means valid; callers must treat any non-null string as a failure.
        return null;
    }
}
