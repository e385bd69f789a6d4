using System.Linq;

/// <summary>Picks the next step MovieMode performs: lowest phase first, then generation order.
/// Skips a step that is awaiting a conversation handoff.</summary>
internal static class MovieModeStepSelector {
    internal static AIStep NextStep() {
        // Drive the linear backbone (story phases) before exploring the branches; generation
        // order breaks ties within a phase (and is the whole order in a single-phase game).
        var generationOrder = GameplayStepsManager.AllSteps.ToList();
        // Returns null when every hintable step is awaiting a handoff or none is open.
        return GameplayStepsManager.HintableOpenSteps
            .Where(s => !MovieModeHandoff.IsAwaiting(s))
            .OrderBy(s => s.PhaseIndex)
            .ThenBy(s => generationOrder.IndexOf(s))
            .FirstOrDefault();
    }
}
