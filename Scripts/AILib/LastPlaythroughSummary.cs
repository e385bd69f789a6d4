/*
 * Builds a plain-text recap of the game in AIGameDefinition.CurrentGame and holds it in the static
 * Current until the next capture or a Clear. Each optional detail is written only when present,
 * and long lists are cut down to their latest items.
 */
namespace AILib;

using System.Linq;
using System.Text;

public static class LastPlaythroughSummary
{
    public static string Current { get; private set; }

    /// <summary>
    /// Replaces Current on every call, and sets it to null when there is no current game.
    /// </summary>
    public static void CaptureFromCurrentGame()
    {
        var game = AIGameDefinition.CurrentGame;
        if (game == null)
        {
            Current = null;
            return;
        }

        var sb = new StringBuilder();

        var title = game.StoryBrief?.StoryTitle;
        // The game counts as completed only when some step is both final and complete. The "==
        // true" makes a null Steps list count as not completed.
        var isCompleted = game.Steps?.Any(s => s.IsFinalStep && s.Complete) == true;

        sb.AppendLine($"The player just finished playing a game called \"{title}\".");
        if (isCompleted)
            sb.AppendLine("They COMPLETED the game successfully!");
        else
            sb.AppendLine("They left before completing the game.");

        if (game.StoryBrief?.Overview?.FullPlotContext.IsSet() == true)
            sb.AppendLine($"The story was about: {game.StoryBrief.Overview.FullPlotContext}");

        if (game.Goal?.Description.IsSet() == true)
            sb.AppendLine($"Their goal was: {game.Goal.Description}");

        var completedSteps = game.Steps?.Where(s => s.Complete).Select(s => s.Description).ToList();
        if (completedSteps?.Count > 0)
        {
            sb.AppendLine($"They accomplished {completedSteps.Count} things:");
            // The header gives the full count, but only the last five steps are listed. For
            // example, eight completed steps print "8 things" followed by steps four through
            // eight.
            foreach (var step in completedSteps.TakeLast(5))
                sb.AppendLine($"  - {step}");
        }

        if (game.JournalEntries?.Count > 0)
        {
            sb.AppendLine("Recent events from their adventure:");
            foreach (var entry in game.JournalEntries.TakeLast(5))
                sb.AppendLine($"  - {entry}");
        }

        Current = sb.ToString();
    }

    public static void Clear()
    {
        Current = null;
    }
}
