/*
 * Developer commands that fill, clear or inspect the companion's inspiration data, and that ask
 * the language model for a whole game idea. Each command first checks that the companion manager
 * and the part of it the command uses exist; if not, it logs a warning and returns. The AI-backed
 * commands build a prompt describing the JSON they want and await AIManager.Obj.LLM.Get<T>, which
 * returns the answer as a typed object. The commands then hand each entry to AddInspiration, or
 * hand the game to Tools.SuggestGame. Most commands also show floating text at the same screen
 * point, and the class keeps no state between commands.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using AILib;
using Utils;

[DevCommands]
public class CompanionCommands
{
    /// <summary>
    /// The shape the model's reply is read into when a prompt asks for an array of entries. Both
    /// multi-entry commands use it.
    /// </summary>
    private class RandomInspirationResult
    {
        public List<InspirationEntry> Entries { get; set; }
    }

    [DevCommand("Add Multiple Inspirations", "Companion")]
    public static async Task AddRandomInspirations()
    {
        // Each link of the chain is null-checked, so a missing manager, missing data or missing
        // inspiration store gives the same warning and nothing else runs.
        if (CompanionManager.Obj?.CompanionData?.Inspiration == null)
        {
            Debug.LogWarning("CompanionManager not available - are you in Companion mode?");
            return;
        }

        Debug.Log("Generating random inspiration with AI-chosen theme");

        string prompt = @"Choose a creative and unique theme for a game story, then generate inspiration for it.
Pick something unexpected - mix genres, time periods, or settings in novel ways.
Return a JSON object with these fields:
- entries: array of 3-5 InspirationEntry objects, each with:
  - Category: one of 'Character', 'Relationship', 'Objective', 'Location'
  - Inspiration: detailed description (50-150 words)
  - InspirationSummary: brief 3-5 word summary
  - Emojis: 1-3 relevant emojis
  - Progress: number 15-35 representing contribution to that category
  - CharacterName: lowercase_with_underscores name if Category is Character, otherwise empty string

Make the entries diverse across categories. Be creative and specific!";

        // The await yields until the model answers. A reply that cannot become this type is
        // handled by the null check below.
        var result = await AIManager.Obj.LLM.Get<RandomInspirationResult>(
            query: prompt,
            logTitle: "DevRandomInspiration",
            logType: AILogType.Request);

        // A missing list and an empty list both count as failure here, so no floating text appears
        // when nothing was added.
        if (result?.Entries == null || result.Entries.Count == 0)
        {
            Debug.LogError("AI returned no inspiration entries");
            return;
        }

        // Every returned entry is added, so the count ends equal to Entries.Count. For example,
        // four entries give "Added 4 inspirations!".
        int count = 0;
        foreach (var entry in result.Entries)
        {
            CompanionManager.Obj.CompanionData.Inspiration.AddInspiration(entry);
            count++;
            Debug.Log($"Added: [{entry.Category}] {entry.InspirationSummary} (+{entry.Progress})");
        }

        // The ?.Invoke skips the text when no handler is assigned. The position is the horizontal
        // centre at 60% of screen height; on a 1920×1080 screen that is (960, 648).
        UIInterface.CreateFloatingText?.Invoke(
            $"✨ Added {count} inspirations!",
            new Vector2(Screen.width * 0.5f, Screen.height * 0.6f),
            0f, true, 3f);
    }

    [DevCommand("Add Single Inspiration", "Companion")]
    public static async Task AddSingleInspiration()
    {
        if (CompanionManager.Obj?.CompanionData?.Inspiration == null)
        {
            Debug.LogWarning("CompanionManager not available - are you in Companion mode?");
            return;
        }

        // These four names are the same category names the prompts ask the model to use.
        var categories = new List<string> { "Character", "Relationship", "Objective", "Location" };
        // The chosen string comes back from the popup. It is lowercased inside the prompt sentence
        // and inserted unchanged as the required Category value.
        string selectedCategory = await UIInterface.PopupDropdown.Invoke(
            "Select inspiration category:",
            "Add Inspiration",
            categories,
            "Category:",
            0);

        // A null or empty choice ends the command quietly: no log and no AI request.
        if (string.IsNullOrEmpty(selectedCategory))
        {
            return;
        }

        // The progress range here is 20-40, higher than the 15-35 asked for per entry in the
        // multi-entry command.
        string prompt = $@"Generate one creative {selectedCategory.ToLower()} inspiration for a game story.
Return a JSON object with:
- Category: '{selectedCategory}'
- Inspiration: detailed description (50-100 words)
- InspirationSummary: brief 3-5 word summary  
- Emojis: 1-3 relevant emojis
- Progress: number 20-40
- CharacterName: lowercase_with_underscores name if Character, otherwise empty string

Be creative and specific!";

        // The reply is read straight into one InspirationEntry, with no wrapping entries array.
        var result = await AIManager.Obj.LLM.Get<InspirationEntry>(
            query: prompt,
            logTitle: "DevSingleInspiration",
            logType: AILogType.Request);

        // Only a null result is rejected; the fields of a returned entry are passed on as the
        // model gave them.
        if (result == null)
        {
            Debug.LogError("AI returned no inspiration");
            return;
        }

        CompanionManager.Obj.CompanionData.Inspiration.AddInspiration(result);
        Debug.Log($"Added: [{result.Category}] {result.InspirationSummary} (+{result.Progress})");
    }

    /// <summary>
    /// Asks for one cohesive story with exactly one entry per category and larger progress values
    /// (40-60) than the other commands.
    /// </summary>
    [DevCommand("Fill All Categories", "Companion")]
    public static async Task FillAllCategories()
    {
        if (CompanionManager.Obj?.CompanionData?.Inspiration == null)
        {
            Debug.LogWarning("CompanionManager not available - are you in Companion mode?");
            return;
        }

        Debug.Log("Filling all categories with AI-chosen theme");

        string prompt = @"Choose a creative and unique theme for a game story, then generate comprehensive inspiration for it.
Pick something unexpected - mix genres, time periods, or settings in novel ways.
Return a JSON object with entries array containing EXACTLY 4 entries, one for each category:
1. Character - a main character with personality and backstory
2. Relationship - a key relationship or dynamic  
3. Objective - the main goal or conflict
4. Location - the primary setting

Each entry needs:
- Category: the category name
- Inspiration: detailed description (80-150 words)
- InspirationSummary: brief 3-5 word summary
- Emojis: 1-3 relevant emojis  
- Progress: 40-60 (substantial progress)
- CharacterName: lowercase_with_underscores name for Character entries, empty string otherwise

Make it cohesive - all entries should work together for one story!";

        var result = await AIManager.Obj.LLM.Get<RandomInspirationResult>(
            query: prompt,
            logTitle: "DevFillAllCategories",
            logType: AILogType.Request);

        // Only a missing list is rejected here. An empty list still reaches the floating text,
        // which then reads "Filled 0 categories!".
        if (result?.Entries == null)
        {
            Debug.LogError("AI returned no entries");
            return;
        }

        foreach (var entry in result.Entries)
        {
            CompanionManager.Obj.CompanionData.Inspiration.AddInspiration(entry);
            Debug.Log($"Added: [{entry.Category}] {entry.InspirationSummary} (+{entry.Progress})");
        }

        // The count shown is however many entries the model returned, which need not be the four
        // the prompt asked for.
        UIInterface.CreateFloatingText?.Invoke(
            $"🌈 Filled {result.Entries.Count} categories!",
            new Vector2(Screen.width * 0.5f, Screen.height * 0.6f),
            0f, true, 3f);
    }

    /// <summary>
    /// Needs only CompanionData, not its Inspiration member, because clearing goes through
    /// ClearPrompt on the data object itself.
    /// </summary>
    [DevCommand("Clear All Inspiration", "Companion")]
    public static void ClearAllInspiration()
    {
        if (CompanionManager.Obj?.CompanionData == null)
        {
            Debug.LogWarning("CompanionManager not available");
            return;
        }

        CompanionManager.Obj.CompanionData.ClearPrompt();
        Debug.Log("Cleared all inspiration");

        UIInterface.CreateFloatingText?.Invoke(
            "🗑️ Inspiration cleared",
            new Vector2(Screen.width * 0.5f, Screen.height * 0.6f),
            0f, true, 2f);
    }

    [DevCommand("Show Inspiration Score", "Companion")]
    public static void ShowInspirationScore()
    {
        if (CompanionManager.Obj?.CompanionData?.Inspiration == null)
        {
            Debug.LogWarning("CompanionManager not available");
            return;
        }

        var inspiration = CompanionManager.Obj.CompanionData.Inspiration;
        // Score is read once, so every line of the report comes from the same score object.
        var score = inspiration.Score;

        // The image lines print the constant 1.5 whenever the flag is set, and "0.0#" renders it
        // as "1.5". P0 turns a multiplier such as 1.25 into "125%", with spacing set by the
        // current culture.
        Debug.Log($"=== Inspiration Score ===\n" +
                 $"Total Score: {score.TotalScore:F1}\n" +
                 $"Base Score: {score.BaseScore:F1}\n" +
                 $"Diversity Multiplier: {score.DiversityMultiplier:P0}\n" +
                 $"Character Image: {(score.HasCharacterImage ? $"×{1.5f:0.0#}" : "none")}\n" +
                 $"Location Image: {(score.HasLocationImage ? $"×{1.5f:0.0#}" : "none")}\n" +
                 $"Detail Bonus: +{score.DetailBonusValue:F0}\n" +
                 $"Categories: {score.CategoriesWithProgress}/4\n" +
                 $"Entries: {inspiration.InspirationEntries.Count}\n" +
                 $"Images: {inspiration.InspirationImages.Count}");

        // F0 rounds the total, so 123.6 shows as "Score: 124".
        UIInterface.CreateFloatingText?.Invoke(
            $"Score: {score.TotalScore:F0}",
            new Vector2(Screen.width * 0.5f, Screen.height * 0.6f),
            0f, true, 3f);
    }

    [DevCommand("Make Random Game", "Companion")]
    public static async Task MakeRandomGame()
    {
        // This command checks Tools rather than Inspiration, because its result goes to
        // Tools.SuggestGame.
        if (CompanionManager.Obj?.Tools == null)
        {
            Debug.LogWarning("CompanionManager not available - are you in Companion mode?");
            return;
        }

        Debug.Log("Generating random game with themed inspiration seeds...");

        // The text is shown before the request so something is on screen while the model call is
        // awaited.
        UIInterface.CreateFloatingText?.Invoke(
            "🎲 Creating random game...",
            new Vector2(Screen.width * 0.5f, Screen.height * 0.6f),
            0f, true, 2f);

        // Fetch random inspiration seeds as a single string
        string inspirations = RandomAIUtils.GenerateInspirationSeeds(3);

        // The seed text is placed on its own line, between the request for an unexpected theme and
        // the list of game constraints.
        string prompt = $@"Create a completely original and creative game idea. Be inventive and surprising!
Pick an unexpected theme - mix genres, time periods, or settings in novel ways.
{inspirations}
Notes on the type of game that can be generated:
- The entire game takes place in exactly one room. There are no other rooms, secret rooms, hidden rooms, adjacent areas, or areas to discover or travel to.
- The game must have at least 2 characters (counting the player), preferably 3, and at most 4.
- The game must have a clear objective that the player is trying to achieve.
- The player will always be in the room, but other characters will be able to enter and exit the room, and also die.
- Every character must have a proper given name fitting the genre (e.g. 'Elena', 'Maro', 'Thorne'). Role labels like 'Player', 'Hero', 'Protagonist', or 'Adventurer' are not valid names.
- Only include characters that are actual named people from the inspiration. Descriptions, roles, professions, or clothing describe existing characters — do not make them separate characters.
- Never duplicate the same person as multiple characters.
- Keep the concept grounded in a recognizable genre. The premise should feel like something you'd find in a good novel, film, or TV show - not an abstract experiment. Avoid surreal, meta, or overly conceptual premises.";

        var result = await AIManager.Obj.LLM.Get<GameSuggestion>(
            query: prompt,
            logTitle: "Make Random Game",
            logType: AILogType.Request);

        // Unlike the other commands, this failure is reported on screen as well as in the log.
        if (result == null)
        {
            Debug.LogError("AI returned no game suggestion");
            UIInterface.CreateFloatingText?.Invoke(
                "❌ Failed to generate game",
                new Vector2(Screen.width * 0.5f, Screen.height * 0.6f),
                0f, true, 2f);
            return;
        }

        Debug.Log($"Generated: {result.Title} - {result.StorySummary}");
        // The whole GameSuggestion object is passed on; only its Title and StorySummary are logged
        // here.
        CompanionManager.Obj.Tools.SuggestGame(result);
    }
}
