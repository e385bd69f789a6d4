using System;
using System.Collections.Generic;
using System.Linq;
using LanriNia;

namespace AILib;

/// <summary>
/// Utilities for walking the event lists in an <see cref="AIGameDefinition"/>, whose
/// events live in scattered places (intro opening events, each step, and each branch).
/// </summary>
public static class AIGameEventUtils
{
    /// <summary>
    /// Yields each event list along with a short human-readable label describing where
    /// it lives ("OpeningEvents", "step 'Act1'", or "branch 'Take' in step 'Act1'").
    /// 
    /// Branch lists are included so callers that lint or transform events don't miss
    /// content tucked under a branch.
    /// </summary>
    public static IEnumerable<(List<AIGameEvent> Events, string Label)> AllEventLists(this AIGameDefinition game)
    {
        // The opening list comes first, so labels and event order follow the play order: intro,
        // then steps, with each step's branches after its own events.
        var opening = game.StoryBrief?.Intro?.OpeningEvents;
        // Empty or missing lists are skipped rather than yielded, so callers never receive an
        // empty list.
        if (opening?.Count > 0)
            yield return (opening, "OpeningEvents");

        if (game.Steps == null)
            yield break;

        foreach (var step in game.Steps)
        {
            if (step.Events?.Count > 0)
                yield return (step.Events, $"step '{step.Name}'");

            // Branch lists are labelled with the branch and step names; two steps with the same
            // name produce identical labels.
            if (step.Branches?.Options != null)
            {
                foreach (var option in step.Branches.Options)
                {
                    if (option.Events?.Count > 0)
                        yield return (option.Events, $"branch '{option.Name}' in step '{step.Name}'");
                }
            }
        }
    }

    /// <summary>
    /// Flattens <see cref="AllEventLists"/> into a flat enumeration of events.
    /// </summary>
    public static IEnumerable<AIGameEvent> AllEvents(AIGameDefinition game)
    {
        // Empty lists were already skipped, so this flattens only non-empty lists.
        return AllEventLists(game).SelectMany(x => x.Events);
    }

    /// <summary>
    /// Enumerates all events in a step including branch option events.
    /// Used for character-scoped presence checks where branch events should count.
    /// </summary>
    public static IEnumerable<AIGameEvent> AllStepEvents(this AIStep step)
    {
        // Unlike AllEventLists, null lists are skipped but empty ones need no special case; step
        // events always come before branch events.
        if (step.Events != null)
        {
            foreach (var evt in step.Events)
                yield return evt;
        }

        if (step.Branches?.Options != null)
        {
            foreach (var option in step.Branches.Options)
            {
                if (option.Events != null)
                {
                    foreach (var evt in option.Events)
                        yield return evt;
                }
            }
        }
    }

    /// <summary>
    /// Resolves an event from its static address: which step (or the game's intro opening
    /// events when stepName is null) and its index in that step's event list (or a branch
    /// option's list when optionIndex is set).
    /// 
    /// Event lists only grow while a game is being generated and the AI never reorders
    /// existing events, so an (eventIndex, optionIndex) pair is a stable address — unlike
    /// an event id, which collides whenever the AI's safety retry produces an identical
    /// event twice.
    /// </summary>
    public static AIGameEvent? FindEventByAddress(AIGameDefinition? game, string? stepName, int eventIndex, int? optionIndex)
    {
        if (game == null || eventIndex < 0)
            return null;

        // A null stepName means the intro. An unknown step name gives a null list, so the lookup
        // returns null instead of throwing.
        var list = stepName == null
            ? game.StoryBrief?.Intro?.OpeningEvents
            : game.Steps?.FirstOrDefault(s => s.Name == stepName)?.Events;

        // optionIndex is ignored for intro lookups because the intro has no branches; for a step,
        // the option's list replaces the step's own list.
        if (optionIndex != null && stepName != null)
        {
            var options = game.Steps?.FirstOrDefault(s => s.Name == stepName)?.Branches?.Options;
            // A negative optionIndex is not rejected here, and indexing with it throws.
            if (options == null || optionIndex.Value >= options.Count)
                return null;
            list = options[optionIndex.Value].Events;
        }

        // Out-of-range indexes return null, so a stale address gives no event rather than an
        // exception.
        return list != null && eventIndex < list.Count ? list[eventIndex] : null;
    }

    /// <summary>
    /// Names of objects destroyed by DestroyObject events anywhere in the game (step events and branches).
    /// </summary>
    public static IEnumerable<string> CollectDestroyedObjectNames(IEnumerable<AIStep>? steps, IEqualityComparer<string>? comparer = null)
    {
        // Case-insensitive by default, so "Vase" and "vase" are reported once, and the first
        // spelling found is the one kept.
        comparer ??= StringComparer.OrdinalIgnoreCase;

        if (steps == null)
            return Enumerable.Empty<string>();

        return steps
            .SelectMany(AllStepEvents)
            .Where(evt => evt.EventType == AIGameEventType.DestroyObject && evt.Target.IsSet())
            .Select(evt => evt.Target!.GetValue())
            .Distinct(comparer);
    }

    /// <summary>
    /// Returns true if any step has a CharacterEntrance event for the given character.
    /// </summary>
    public static bool HasEntranceEvent(this IEnumerable<AIStep>? steps, string characterName)
    {
        if (steps == null) return false;
        // Compared with ==, unlike the opening-event checks, which ignore case; "Bob" does not
        // match "bob" here.
        return steps.SelectMany(AllStepEvents)
            .Any(evt => evt.EventType == AIGameEventType.CharacterEntrance 
                     && evt.Target == characterName);
    }

    /// <summary>
    /// Returns true if the opening (pre-step-0) events include a CharacterEntrance for the given character.
    /// This means the character will be in the world from the very beginning.
    /// </summary>
    public static bool HasOpeningEntranceEvent(IEnumerable<AIGameEvent>? openingEvents, string characterName)
    {
        if (openingEvents == null) return false;
        return openingEvents.Any(evt => evt.EventType == AIGameEventType.CharacterEntrance
                                     && string.Equals(evt.Target, characterName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns true if the opening events start with the player making an entrance, but only if that
    /// is the first event period — meaning nothing else happens before the player enters.
    /// </summary>
    public static bool IsFirstEventPlayerEntrance(IEnumerable<AIGameEvent>? openingEvents, string playerName)
    {
        // Only the very first event is checked; a player entrance in second place returns false.
        var first = openingEvents?.FirstOrDefault();
        if (first == null) return false;
        return first.EventType == AIGameEventType.CharacterEntrance
            && string.Equals(first.Target, playerName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true if any step has a CharacterExit event for the given character.
    /// </summary>
    public static bool HasExitEvent(IEnumerable<AIStep>? steps, string characterName)
    {
        if (steps == null) return false;
        return steps.SelectMany(AllStepEvents)
            .Any(evt => evt.EventType == AIGameEventType.CharacterExit
                     && evt.Target == characterName);
    }

    /// <summary>
    /// Returns true if any step has a CharacterDeath event for the given character.
    /// </summary>
    public static bool HasDeathEvent(IEnumerable<AIStep>? steps, string characterName)
    {
        if (steps == null) return false;
        return steps.SelectMany(AllStepEvents)
            .Any(evt => evt.EventType == AIGameEventType.CharacterDeath
                     && evt.Target == characterName);
    }

    /// <summary>
    /// Returns the total number of CharacterEntrance events across all steps and branches.
    /// </summary>
    public static int CountEntranceEvents(IEnumerable<AIStep>? steps)
    {
        if (steps == null) return 0;
        return steps.SelectMany(AllStepEvents)
            .Count(evt => evt.EventType == AIGameEventType.CharacterEntrance);
    }

    /// <summary>
    /// Validates that character entrance events come before the step that interacts with them.
    /// Returns an error message if a character is targeted before they enter, or null if valid.
    /// </summary>
    public static string? ValidateCharacterEventTiming(List<AIStep>? steps)
    {
        // Null or empty step lists have nothing to order and count as valid.
        if (steps == null || steps.Count == 0)
            return null;

        // Build entrance index: characterName -> earliest step index where they enter
        var entranceStepIndex = new Dictionary<string, int>();
        // Also track entrance event timing: characterName -> OnStepCompleted or OnStepAvailable
        var entranceEventTiming = new Dictionary<string, AIEventTiming>();
        // Build exit index: characterName -> latest step index where they exit
        var exitStepIndex = new Dictionary<string, int>();
        // Build death index: characterName -> latest step index where they die via a CharacterDeath event (the player is excluded)
        var deathStepIndex = new Dictionary<string, int>();
        // Build murder index: characterName -> latest step index where they are killed via a Kill interaction (the player is excluded)
        var murderStepIndex = new Dictionary<string, int>();

        // Branch events count as if they always happen, so an entrance in any branch of step 2
        // places the character there, whichever branch is taken.
        for (int i = 0; i < steps.Count; i++)
        {
            var step = steps[i];
            CollectCharacterEvents(step.Events, i, entranceStepIndex, entranceEventTiming, exitStepIndex, deathStepIndex, murderStepIndex);
            
            // Also check branch options for character events that count as entrance/exit/death
            if (step.Branches?.Options != null)
            {
                foreach (var option in step.Branches.Options)
                {
                    CollectCharacterEvents(option.Events, i, entranceStepIndex, entranceEventTiming, exitStepIndex, deathStepIndex, murderStepIndex);
                }
            }
        }

        // Check each step for targeted verbs
        for (int i = 0; i < steps.Count; i++)
        {
            var step = steps[i];
            var targetedVerb = step.Verb as ITargetedVerb;
            var target = targetedVerb?.Target;

            // Steps whose verb is not targeted, or has no target, are never checked.
            if (!target.IsSet())
                continue;

            // If this character enters in a later step, this interaction is too early
            if (entranceStepIndex.TryGetValue(target, out var enteredAtStep))
            {
                // Step numbers in messages are one-based; entering at index 2 reads as "step 3".
                if (i < enteredAtStep)
                {
                    return $"Step {i + 1} targets '{target}' but they don't enter until step {enteredAtStep + 1}. Move the interaction after their entrance event.";
                }
                
                // Special case: if character enters on the same step with OnStepCompleted timing,
                // they won't be present until the step completes, but the verb targets them at the start
                if (i == enteredAtStep && entranceEventTiming.TryGetValue(target, out var timing))
                {
                    if (timing == AIEventTiming.OnStepCompleted)
                    {
                        return $"Step {i + 1} targets '{target}' but their entrance event on the same step has OnStepCompleted timing, so they won't be present for the interaction. Change the entrance timing to OnStepAvailable, or move the entrance to an earlier step.";
                    }
                }
            }

            // If this character exits on an earlier step than the interaction, it's too late
            if (exitStepIndex.TryGetValue(target, out var exitedAtStep))
            {
                // Exit, death and murder record the latest step, so a character who exits in step
                // 2 and again in step 5 may be targeted up to step 5. Targeting on the same step
                // is allowed.
                if (i > exitedAtStep)
                {
                    return $"Step {i + 1} targets '{target}' but they exited in step {exitedAtStep + 1}. Move the interaction before their exit event.";
                }
            }

            // If this character's death event happens on an earlier step than the interaction, it's too late
            if (deathStepIndex.TryGetValue(target, out var diedAtStep))
            {
                if (i > diedAtStep)
                {
                    return $"Step {i + 1} targets '{target}' but they died in step {diedAtStep + 1}. Move the interaction before their death event.";
                }
            }

            // If this character is murdered (via a Kill interaction) on an earlier step than the interaction, it's too late
            if (murderStepIndex.TryGetValue(target, out var murderedAtStep))
            {
                if (i > murderedAtStep)
                {
                    return $"Step {i + 1} targets '{target}' but they were murdered in step {murderedAtStep + 1}. Move the interaction before their murder event.";
                }
            }
        }

        // Only the first problem found is returned, in step order, with entrance checks before
        // exit, death and murder checks.
        return null;
    }

    /// <summary>
    /// Collects character entrance/exit/death info from a list of events into the provided dictionaries.
    /// </summary>
    private static void CollectCharacterEvents(
        List<AIGameEvent>? events,
        int stepIndex,
        Dictionary<string, int> entranceStepIndex,
        Dictionary<string, AIEventTiming> entranceEventTiming,
        Dictionary<string, int> exitStepIndex,
        Dictionary<string, int> deathStepIndex,
        Dictionary<string, int> murderStepIndex)
    {
        if (events == null) return;

        // Without a current game, playerName is null and no name matches it, so deaths and murders
        // of any character are recorded.
        var playerName = AIGameDefinition.CurrentGame?.PlayerName;

        foreach (var evt in events)
        {
            // Kill interactions need a set Target too, even though the recorded name comes from
            // SecondaryTarget.
            if (!evt.Target.IsSet())
                continue;

            if (evt.EventType == AIGameEventType.CharacterEntrance)
            {
                // Strict less-than keeps the first entrance collected when two fall on the same
                // step, so step events take priority over branch events.
                if (!entranceStepIndex.ContainsKey(evt.Target!) || stepIndex < entranceStepIndex[evt.Target!])
                {
                    entranceStepIndex[evt.Target!] = stepIndex;
                    entranceEventTiming[evt.Target!] = evt.Timing;
                }
            }
            else if (evt.EventType == AIGameEventType.CharacterExit)
            {
                if (!exitStepIndex.ContainsKey(evt.Target!) || stepIndex > exitStepIndex[evt.Target!])
                {
                    exitStepIndex[evt.Target!] = stepIndex;
                }
            }
            else if (evt.EventType == AIGameEventType.CharacterDeath)
            {
                // The player is never recorded as dead, so steps that target the player after a
                // player death are not rejected.
                if (!string.Equals(evt.Target, playerName, StringComparison.OrdinalIgnoreCase) &&
                    (!deathStepIndex.ContainsKey(evt.Target!) || stepIndex > deathStepIndex[evt.Target!]))
                {
                    deathStepIndex[evt.Target!] = stepIndex;
                }
            }
            else if (evt.EventType == AIGameEventType.CharacterInteraction
                && evt.InteractionType == CharacterInteractionType.Kill
                && evt.SecondaryTarget.IsSet())
            {
                var killedName = evt.SecondaryTarget!.GetValue();
                if (!string.Equals(killedName, playerName, StringComparison.OrdinalIgnoreCase)
                    && (!murderStepIndex.ContainsKey(killedName) || stepIndex > murderStepIndex[killedName]))
                {
                    murderStepIndex[killedName] = stepIndex;
                }
            }
        }
    }
}
