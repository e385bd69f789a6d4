/*
 * Drives whole-game generation as an ordered list of awaited steps, followed by AI fixups, voice
 * lookup and validation. On a fresh game (no story brief yet) it starts logging and runs the steps
 * in order, reporting progress over the first 45 percent of the bar, and it always detaches the
 * log handler and finishes the log files afterwards. An existing game only skips cast generation
 * before the shared post-processing. Steps pass data through the game definition and two captured
 * locals, so each relies on earlier ones having filled them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using PelnoRo;
using AILib;
using System.Threading.Tasks;
using LanriNia.Internal;
using Newtonsoft.Json;

namespace LanriNia;


public class GameGenerator
{
    /// <summary>
    /// Single shared instance.
    /// </summary>
    public static GameGenerator Obj { get; } = new GameGenerator();

    /// <summary>
    /// Receives the step label and the start and end progress fractions for that step.
    /// </summary>
    public static event Action<string, float, float> OnGenerationProgressed;

    public async Task GenerateGame(GamePrompt prompt, AIGameDefinition game)
    {
        await DoGenerateGame(prompt, game);
    }

    private async Task DoGenerateGame(GamePrompt prompt, AIGameDefinition game)
    {
        // Assigning a brief right away means a later call on the same game takes the non-fresh
        // branch.
        bool freshGeneration = game.StoryBrief == null;
        if (freshGeneration)
        {
            game.StoryBrief = new AIStoryBrief();
            StartLogging(game);
            GenerationTimingTracker.StartGeneration();

            // Captured by the step lambdas below: one step assigns each local and a later step
            // reads it.
            AIStoryScreenplay screenplay = null;
            VisualGenerator.StyledObjects linkedVisuals = null;

            (Func<Task> action, string label)[] steps =
            {
                (() => SubmitGameAndInspiration(prompt), "Submitting inspiration"),
                (() => AICastGenerator.GenerateCast(game, prompt), "Creating cast"),
                (() => StoryBriefGenerator.GenerateStoryBrief(game.StoryBrief, prompt), "Writing story brief"),
                (async () => game.RoomDescription = await StoryGenerator.GenerateRoomDescription(prompt), "Designing room"),
                (() => VisualGenerator.GenerateNeededVisuals(game), "Generating room visuals"),
                (async () =>
                {
                    screenplay = await StoryGenerator.GenerateScreenplay(game.StoryBrief);
                    // Elements are registered only once the screenplay exists; this also promotes
                    // a player story if none was assigned.
                    RegisterElements(game, screenplay);
                }, "Writing screenplay"),
                (() => StoryBriefGenerator.GenerateIntro(game.StoryBrief), "Writing story intro"),
                (async () => game.Steps = await StoryBriefGenerator.GenerateBeatsAndSteps(game.StoryBrief, prompt, game), "Planning story beats & steps"),
                (() => RoomGen.NPCJobGenerator.GenerateJobs(game), "Creating jobs for NPC's"),
                (async () =>
                {
                    game.Goal = await StoryGenerator.GenerateGoal();
                    // The icon task is stored without being awaited here.
                    game.GoalIconTask = GoalIconGenerator.Generate(game);
                }, "Defining goal"),
                (async () =>
                {
                    await StoryGenerator.GenerateStepPostProcessing(game.Steps, game);
                    // Alternate state descriptions are filled only after step post-processing has
                    // run.
                    LanriNia.Internal.EventFixupProcessor.PopulateAlternateStateDescriptions(game);
                }, "Finalizing steps"),
                (() => VisualGenerator.GenerateMissingObjectStories(game), "Generating missing stories"),
                (async () => linkedVisuals = await VisualGenerator.LinkVisualsToNeededItems(game, prompt), "Linking visuals"),
                (() => VisualGenerator.GenerateMissingVisuals(game, linkedVisuals, prompt), "Finalizing visuals"),
                (() => VisualGenerator.GenerateLightData(game), "Generating light data"),
                (() => CollectFeatureFeedback(game), "Collecting feedback"),
            };

            // Set before the loop because the screenplay step reads game.Prompt when promoting the
            // player.
            game.Prompt = prompt;

            try
            {
                for (int i = 0; i < steps.Length; ++i)
                {
                    // There are sixteen steps, so step 0 spans 0 to 0.028125 and step 15 spans
                    // 0.421875 to 0.45.
                    float start = (i / (float)steps.Length) * 0.45f;
                    float end = ((i + 1) / (float)steps.Length) * 0.45f;
                    OnGenerationProgressed?.Invoke(steps[i].label, start, end);
                    await steps[i].action();
                }

                // Relies on the intro step having set StoryBrief.Intro.
                game.JournalEntries.Add(game.StoryBrief.Intro.FirstJournalEntry);
            }
            finally
            {
                // This cleanup also runs when a step throws; the exception still propagates, and
                // the fixups below then do not run.
                AIDebugLogger.LogUpdated -= OnAILogReceived;
                AILogFiles.Finish(AIGameDefinition.CurrentGameId);
            }
        }
        else
        {
            AICastGenerator.SkipCastGeneration(game);
        }

        // Cleared right before DoAIFixups, so the summary lists only changes made from here on.
        FixupLog.Clear();
        Dictionary<string, string> implicitStepsByItem =
            await StoryGenerator.DoAIFixups(game);
        await CleanGameDef(game);
        await GameValidator.Validate(game);

        AppendFixupSummary(game, implicitStepsByItem);

        // Listeners are told only after fixups, voice lookup, validation and the summary have
        // completed.
        AIGameDefinition.OnGameDefGeneratedOrUpdated.Invoke(game);
    }

    /// <summary>
    /// Writes a banner with the phase, exception type, message and stack trace to the summary file,
    /// the AI log files and the debug log.
    /// </summary>
    public static void LogFatalError(string phase, Exception ex)
    {
        string msg = "\n************************************************************\n[FATAL] " +
                     phase + ": " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace +
                     "\n************************************************************\n";
        // A failure writing the summary file is ignored so the other two logs are still written.
        try { GenerationSummaryFile.Append(msg); } catch { }
        AILogFiles.Log(msg, AILogType.Error);
        AIDebugLogger.LogError("[Generation] " + phase + " failed: " + ex.Message, AILogType.GameGeneration);
    }

    private void StartLogging(AIGameDefinition game)
    {
        GameGenerationInfo info = game.GenerationInfo;
        GenerationSummaryFile.Reset($"=== Game Generation: {info.GeneratedAt:yyyy-MM-dd HH:mm:ss} | User: {info.GeneratedBy} ===\n\n");

        // Removing before adding keeps a single subscription when logging starts more than once.
        AIDebugLogger.LogUpdated -= OnAILogReceived;
        AIDebugLogger.LogUpdated += OnAILogReceived;

        AILogFiles.Start();
        GenerationErrorLog.Clear();
    }

    private void RegisterElements(AIGameDefinition game, AIStoryScreenplay screenplay)
    {
        foreach (AIStoryElementBase story in screenplay.AllStories)
        {
            AIElement element = game.GetOrAddElement(story.Name);
            element.Story = story;
        }

        EnsurePlayerStory(game);
    }

    // Backup: if no player was assigned, promote the prompt's player
    // character to a player story.
    private static void EnsurePlayerStory(AIGameDefinition game)
    {
        if (game.PlayerName != null) return;

        // Takes the first prompt character flagged as player; any null along the chain yields
        // null, and the method returns.
        string candidate = game.Prompt?.Characters?.FirstOrDefault(c => c.IsPlayer)?.NameID;
        if (!candidate.IsSet()) return;

        AIElement element = game.GetOrAddElement(candidate);
        // The existing story is passed as AIStoryCharacter, which is null when it has another
        // type.
        element.Story = AIStoryCharacterPlayer.PromoteFrom(element.Story as AIStoryCharacter);
        FixupLog.Log($"Promoted '{candidate}' to player (AI didn't assign correct story type)");
    }

    private void OnAILogReceived(string log, AILogType logType)
    {
        // Tags are stripped and the text trimmed before matching, and the four image-generation
        // request and response lines are dropped so they do not reach the summary or log files.
        string stripped = log.StripTags().Trim();
        if (stripped.StartsWith("Gemini Image Generation Request")) return;
        if (stripped.Contains("Gemini Request:Image Generation")) return;
        if (stripped.Contains("Gemini Response:Image Generation")) return;
        if (stripped.StartsWith("Gemini returned text along with images")) return;

        GenerationSummaryFile.Append(stripped + "\n\n");
        AILogFiles.Log(stripped, logType);
    }

    private void AppendFixupSummary(AIGameDefinition game, Dictionary<string, string> implicitStepsByItem)
    {
        // A null summary means no errors were logged and nothing is appended.
        string errorSummary = GenerationErrorLog.BuildSummary();
        if (errorSummary != null)
        {
            GenerationSummaryFile.Append("\n" + errorSummary);
            AILogFiles.Log(errorSummary, AILogType.Error);
        }

        var sb = new StringBuilder();
        sb.AppendLine("=== Post-Generation Fixup Summary ===");
        FixupLog.AppendChangeBullets(sb);
        StepDependencyLogger.AppendPostFixupGraphSection(sb, game, implicitStepsByItem);
        sb.AppendLine("=== End Post-Generation Fixup Summary ===");

        string text = sb.ToString().TrimEnd();
        AIDebugLogger.Log("<color=cyan>[Fixup]</color>\n" + text);
        GenerationSummaryFile.Append("\n" + text + "\n");
        // The fixup summary is always written with the Error log type.
        AILogFiles.Log(text.StripTags().Trim(), AILogType.Error);
    }

    /// <summary>
    /// Starts every narrator and character voice lookup at once and waits for all of them; the
    /// returned ids are not used here.
    /// </summary>
    private async Task CleanGameDef(AIGameDefinition game)
    {
        var voices = new List<Task<string>>();

        if (game.StoryBrief?.Intro?.NarratorVoice != null)
            voices.Add(game.StoryBrief.Intro.NarratorVoice.GetVoiceIdAsync("Narrator"));

        foreach (AIVisualCharacter character in game.Characters)
        {
            if (character.Voice != null)
                voices.Add(character.Voice.GetVoiceIdAsync(character.Name));
        }

        await Task.WhenAll(voices);
    }

    private async Task SubmitGameAndInspiration(GamePrompt prompt)
    {
        // The conversation is reset so the inspiration becomes the first stored context for every
        // later generation call.
        LLMDefault.Instance.ResetConversation();

        string inspirationPrompt = BuildInspirationPrompt(prompt);
        string summaryBlock =
            "=== Game Prompt (fed to AI) ===\n" + inspirationPrompt + "\n=== End Game Prompt ===\n\n";
        GenerationSummaryFile.Append(summaryBlock);

        // The prompt is stored as context only, without asking for a reply.
        await LLMDefault.Instance.StoreContextOnly(inspirationPrompt, AILogType.Story);
    }

    /// <summary>
    /// Tells the model the game is set in one room, that the player acts in every step, and that
    /// feature feedback will be asked for later, then appends the prompt as YAML.
    /// </summary>
    private static string BuildInspirationPrompt(GamePrompt prompt)
    {
        var sb = new StringBuilder();
        sb.AppendLine("You are a game generator that is going to create an amazing game for the player based on inspiration for their life! I will supply you the");
        sb.AppendLine("inspiration now, and then you can use it in the generation calls I will make afterwards.  The entire game takes place in exactly one room. There are no other rooms, secret rooms, hidden rooms, adjacent areas, or areas to discover or travel to.");
        sb.AppendLine("\nThe player character is the actor in every step. TalkTo steps should target other characters, not the player (the player can't talk to themselves). Other verbs like Examine, UseOn, or Custom may target the player.");
        sb.AppendLine("\nNote: At the end of generation, I'll ask you for feature feedback. As you generate, keep track of specific moments where you wished you had a capability that wasn't available, including what you were trying to do and what you had to do instead.");
        sb.AppendLine("\nGame Prompt:\n" + prompt.ToStringPretty(0, SerializationType.Yaml));
        return sb.ToString();
    }

    private async Task CollectFeatureFeedback(AIGameDefinition game)
    {
    }
}
