/*
 * Packages a game event's cutscene data into a context whose OnRendered callback writes the
 * rendered results back. ToCutsceneContext copies the event's description and both cutscene
 * descriptions. The callback later pushes the context's descriptions to that event and to the
 * matching event in the pristine game, located by step name and indices, and then persists the
 * pristine game.
 */
using System;
using AILib;
using Backend;

public class CutsceneContext
{
    public string Name;
    public string Description;
    public CutsceneDescription CutsceneDescription;
    public UltraCutsceneDescription UltraCutsceneDescription;

    public Action<CutsceneContext> OnRendered;
}

public static class CutsceneContextExtensions
{
    public static CutsceneContext ToCutsceneContext(this AIGameEvent evt, string stepName = null, int eventIndex = -1, int? optionIndex = null, string name = "opening_cutscene")
        => new()
        {
            Name = name,
            Description = evt.Description ?? "A dramatic moment unfolds",
            CutsceneDescription = evt.CutsceneData,
            UltraCutsceneDescription = evt.UltraCutsceneData,
            OnRendered = ctx =>
            {
                evt.CutsceneData = ctx.CutsceneDescription;
                evt.UltraCutsceneData = ctx.UltraCutsceneDescription;
                // The captured event may be a different object from the pristine game's copy, so
                // both are updated; a failed lookup leaves the pristine copy unchanged, but it is
                // still persisted.
                var liveEvent = AIGameEventUtils.FindEventByAddress(AIGameDefinition.CurrentPristineGame, stepName, eventIndex, optionIndex);
                if (liveEvent != null)
                {
                    liveEvent.CutsceneData = ctx.CutsceneDescription;
                    liveEvent.UltraCutsceneData = ctx.UltraCutsceneDescription;
                }
                GamePersistenceClient.PersistPristineGame();
            }
        };
}
