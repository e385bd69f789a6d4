using System;
using System.Threading.Tasks;
using AILib;
using PelnoRo;

namespace LanriNia;

/// <summary>
/// Makes up a whole game idea without the companion conversation ("surprise me"): the model writes
/// a game suggestion, which becomes a fresh game prompt.
/// </summary>
public static class GamePromptGenerator
{
    /// <summary>A new prompt from a random game idea; null when the model gave nothing usable.</summary>
    public static async Task<GamePrompt> GenerateRandomPrompt()
    {
        string query = "Invent an original game idea of a random genre, with a fresh premise and memorable characters.\n" +
                       "Notes on the type of game that can be generated:\n" + GameSuggestion.Notes;
        GameSuggestion suggestion;
        try
        {
            suggestion = await LLMDefault.Instance.Get<GameSuggestion>(query, "Random Game Idea", AILogType.Creative,
                (ImageData[])null, 1024, null, null);
        }
        catch (LLMException ex)
        {
            AIDebugLogger.LogError("[GamePromptGenerator] Random game idea failed: " + ex.Message, AILogType.Creative);
            return null;
        }
        if (suggestion == null || !suggestion.Title.IsSet())
            return null;

        return new GamePrompt
        {
            GameTitle = suggestion.Title,
            GameSummary = suggestion.StorySummary,
            GameDescription = suggestion.GameDescription,
            GameFictionGenre = suggestion.FictionGenre,
            GameVisualStyle = suggestion.VisualStyle,
            Objective = suggestion.Objective,
            Room = suggestion.Room,
            Characters = suggestion.Characters,
        };
    }
}
