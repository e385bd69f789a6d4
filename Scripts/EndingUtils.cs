using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Single source of truth for the ending-badge ordering invariant.
/// We need exactly one well-defined rule for "which endings appear in the
/// sprite sheet, in what order?" — otherwise the shape→step lookup at reveal
/// time and the sheet generation at once-per-game time risk a silent mismatch.
/// Defining it here means both sides call the same helper.
///
/// Current rule: all steps flagged IsFinalStep or carrying an Ending, in step order.
/// </summary>
public static class EndingUtils
{
    public static List<AIStep> GetOrderedEndings(AIGameDefinition gameDef) =>
        gameDef?.Steps?.Where(s => s.IsFinalStep || s.Ending != null).ToList()
        ?? new List<AIStep>();

    /// <summary>
    /// Returns -1 when the step is not among the ordered endings.
    /// </summary>
    public static int GetEndingIndex(AIGameDefinition gameDef, AIStep endingStep) =>
        GetOrderedEndings(gameDef).IndexOf(endingStep);
}
