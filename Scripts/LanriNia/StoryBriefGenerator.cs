/*
 * Builds the story brief through a chain of typed model requests, copying each answer onto the
 * brief. GenerateStoryBrief fills Overview first and then the details. GenerateIntro reads
 * brief.OpeningOverview, so it needs GenerateStoryBrief to have run for the opening line to reach
 * its request. Both methods take the cast from AIGameDefinition.CurrentGame, and with no current
 * game the cast lists are empty. GenerateBeatsAndSteps hands the work to StoryBeatGenerator and
 * splits its result between the brief and the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AILib;
using LanriNia.Internal;
using PelnoRo;

namespace LanriNia;

/// <summary>
/// Writes the story brief of a game being generated: the overview, title, tone, music and
/// background prompts, then the intro (narrator, journal and opening events), then the story
/// beats and their steps. Each call continues the generation conversation on the default thread.
/// </summary>
public static class StoryBriefGenerator
{
    /// <summary>
    /// Answer type for the details request. The whole object may come back null, which
    /// GenerateStoryBrief handles field by field.
    /// </summary>
    private class BriefDetails
    {
        [Description("The title of the story, shown on the title screen. A few evocative words.")]
        public string StoryTitle;

        [Description("The tone of the story in a few words (e.g. 'tense and eerie', 'warm and whimsical').")]
        public string Tone;

        [Description("What the player sees and feels in the first moments of the game, in 2-3 sentences.")]
        public string OpeningOverview;

        public AIMusicDescriptions Music;

        public AISplatBackground SplatBackground;
    }

    /// <summary>
    /// Wraps the opening events in one object so the model answers with a single list, which
    /// GenerateIntro then filters.
    /// </summary>
    private class OpeningEventList
    {
        [Description("The events that play when the game starts, in order.")]
        public List<AIGameEvent> Events;
    }

    public static async Task GenerateStoryBrief(AIStoryBrief brief, GamePrompt prompt)
    {
        using var _ = GenerationTimingTracker.Track("Story Brief", "Story");
        var game = AIGameDefinition.CurrentGame;
        // Elements split by IsCharacter. The character list feeds both the numbered prompt lines
        // and the overview validator, so the validator checks against the same names the model was
        // asked for.
        var castCharacters = game?.AllElements.Where(e => e.IsCharacter).Select(e => e.Name).ToList() ?? new List<string>();
        var castObjects = game?.AllElements.Where(e => !e.IsCharacter).Select(e => e.Name).ToList() ?? new List<string>();

        var sb = new StringBuilder();
        sb.AppendLine("Now write the story overview of this game.");
        sb.AppendLine("The entire game takes place in exactly one room. There are no other rooms, secret rooms, hidden rooms, adjacent areas, or areas to discover or travel to.");
        if (prompt.GameTitle.IsSet()) sb.AppendLine($"Game idea: {prompt.GameTitle}. {prompt.GameDescription}");
        if (prompt.Objective.IsSet()) sb.AppendLine($"Objective: {prompt.Objective}");
        if (castObjects.Count > 0)
            sb.AppendLine($"Objects in the room: {string.Join(", ", castObjects)}");
        if (castCharacters.Count > 0)
        {
            // The cast is listed last, one line each, so every cast character gets its entry under its exact name.
            var player = prompt.Characters?.FirstOrDefault(c => c.IsPlayer);
            // Player id falls back in order: NameID, then the player's Name normalised, then the
            // game's PlayerName. It is matched case-insensitively below, so "Ada" marks the cast
            // entry "ada" as the player.
            var playerId = player?.NameID ?? (player?.Name.IsSet() == true ? Validator.NormalizeIdString(player.Name) : game?.PlayerName);
            sb.AppendLine($"Every cast character must have an entry in Characters under its exact name; exactly one is the player. Create {castCharacters.Count} entries, one each for the following {castCharacters.Count} item(s):");
            for (int i = 0; i < castCharacters.Count; i++)
                sb.AppendLine($"{i + 1}. {castCharacters[i]}" + (string.Equals(castCharacters[i], playerId, StringComparison.OrdinalIgnoreCase) ? " (the player)" : ""));
        }

        // The validator receives the prompt and the exact cast list so a returned overview can be
        // checked against them.
        brief.Overview = await LLMDefault.Instance.Get<AIStoryOverview>(sb.ToString(), "Generate Story Overview", AILogType.Story,
            (ImageData[])null, 1024, null, "Default",
            overview => StoryBriefValidator.ValidateStoryOverview(overview, prompt, castCharacters));

        var details = await LLMDefault.Instance.Get<BriefDetails>(
            "Now give the story its title and tone, describe its opening moments, and write the prompts for its theme song, background music and the world around the room.",
            "Generate Story Details", AILogType.Story);
        // With a null details object or an unset title, the title falls back to the prompt's
        // GameTitle. The other fields simply stay null.
        brief.StoryTitle = details?.StoryTitle.IsSet() == true ? details.StoryTitle : prompt.GameTitle;
        brief.Tone = details?.Tone;
        brief.OpeningOverview = details?.OpeningOverview;
        brief.Music = details?.Music;
        brief.SplatBackground = details?.SplatBackground;
    }

    public static async Task GenerateIntro(AIStoryBrief brief)
    {
        using var _ = GenerationTimingTracker.Track("Story Intro", "Story");
        var game = AIGameDefinition.CurrentGame;

        var intro = await LLMDefault.Instance.Get<AIStoryIntro>(
            "Now write the intro of the game: the narrator's voice, the title the player gave their journal, and its first entry.",
            "Generate Story Intro", AILogType.Story);
        // A null answer becomes an empty intro, so OpeningEvents can still be set and brief.Intro
        // is never left null.
        intro ??= new AIStoryIntro();

        var sb = new StringBuilder();
        sb.AppendLine("Now write the opening events that play when the game starts, before the player's first action. Keep it to 1-4 events.");
        if (brief.OpeningOverview.IsSet()) sb.AppendLine($"Opening: {brief.OpeningOverview}");
        // Elements whose story is an AIStoryCharacter with StartsInRoom false count as entering
        // later. Only the player among them gets an explicit instruction line.
        var entering = game?.AllElements
            .Where(e => e.Story is AIStoryCharacter { StartsInRoom: false })
            .Select(e => e.Name).ToList() ?? new List<string>();
        if (game?.PlayerName != null && entering.Contains(game.PlayerName))
            sb.AppendLine($"The player \"{game.PlayerName}\" is not in the room yet: the first event is the player's CharacterEntrance.");
        // Characters not entering later, each name quoted, so the model uses the exact names.
        var inRoom = game?.AllElements.Where(e => e.IsCharacter && !entering.Contains(e.Name)).Select(e => $"\"{e.Name}\"").ToList() ?? new List<string>();
        if (inRoom.Count > 0) sb.AppendLine($"Characters already in the room: {string.Join(", ", inRoom)}");

        var opening = await LLMDefault.Instance.Get<OpeningEventList>(sb.ToString(), "Generate Opening Events", AILogType.Story);
        // Drops null events and any whose Validate returns a non-null result. For example, three
        // events with one invalid leave two, and a null answer leaves an empty list.
        intro.OpeningEvents = (opening?.Events ?? new List<AIGameEvent>())
            .Where(e => e != null && e.Validate() == null)
            .ToList();
        brief.Intro = intro;
    }

    /// <summary>The story beats go on the brief; the steps made from them are returned.</summary>
    public static async Task<List<AIStep>> GenerateBeatsAndSteps(AIStoryBrief brief, GamePrompt prompt, AIGameDefinition game)
    {
        using var _ = GenerationTimingTracker.Track("Beats and Steps", "Story");
        // Only the beats are stored on the brief. The steps go back to the caller, and this method
        // does not add them to the game.
        var (beats, steps) = await StoryBeatGenerator.Generate(prompt, game);
        brief.StoryBeats = beats;
        return steps;
    }
}
