/*
 * Repairs which characters are in the room across a game definition's opening events, steps and
 * branch events, so that entrances, exits and step targets agree. Validate runs seven passes in a
 * fixed order, and each edits the same game in place by flipping StartsInRoom flags, removing
 * events or inserting entrance events. Several passes build an in-room set from the StartsInRoom
 * flags and replay events in story order: the opening first, then each step in list order. Later
 * passes read the flags and events left by earlier ones, so reordering the passes changes the
 * results. Changes are reported through FixupLog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AILib;

namespace LanriNia.Internal
{
    /// <summary>
    /// The class is static and keeps no state between calls; all working state lives in locals of
    /// each pass.
    /// </summary>
    internal static class CharacterPresenceValidator
    {
        /// <summary>
        /// Order matters: bad entrances and exits are removed before any entrance is added, and the
        /// timing check runs last so it sees the flags and entrances settled by the earlier passes.
        /// </summary>
        public static void Validate(AIGameDefinition game)
        {
            RemoveInvalidEntranceAndExitEvents(game);
            EnsurePlayerEntersInOpening(game);
            EnsureEntranceEventsExist(game);
            EnsureOpeningReferencesArePresent(game);
            EnsureTargetedCharactersArePresent(game);
            EnsureExitedCharactersReturnBeforeTargeted(game);
            ValidateCharacterEntranceTiming(game);
        }

        /// <summary>
        /// Replays the opening and then each step, tracking who is present and which names have
        /// been referenced so far, and drops entrance and exit events that contradict that state.
        /// </summary>
        private static void RemoveInvalidEntranceAndExitEvents(AIGameDefinition game)
        {
            var openingEvents = game.StoryBrief?.Intro?.OpeningEvents;
            var steps = game.Steps;
            var playerName = game.PlayerName;

            // Starting presence is the characters flagged StartsInRoom; names compare
            // case-insensitively in both sets of this method.
            var inRoom = game.AllElements
                .Where(e => e.Story is AIStoryCharacter { StartsInRoom: true })
                .Select(e => e.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Names already mentioned as a target, secondary target, dialog speaker or dialog
            // target, or as a step verb's target; removed events never add to it.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void FilterEvents(List<AIGameEvent> events, string context)
            {
                if (events == null) return;
                // The index only advances when the event is kept, because RemoveAt shifts the next
                // event into slot i.
                for (int i = 0; i < events.Count;)
                {
                    if (ShouldRemove(events[i], context))
                        events.RemoveAt(i);
                    else
                    {
                        // Names are recorded after the decision, so an event's own names never
                        // count as earlier references for itself.
                        RecordSeen(events[i]);
                        i++;
                    }
                }
            }

            // Decides removal and updates inRoom as a side effect; events without a target, and
            // event types other than entrance, exit and reveal, are kept.
            bool ShouldRemove(AIGameEvent evt, string context)
            {
                if (!evt.Target.IsSet()) return false;

                switch (evt.EventType)
                {
                    case AIGameEventType.CharacterEntrance:
                    {
                        // The first entrance of someone absent is valid and puts them in the room.
                        if (!inRoom.Contains(evt.Target!))
                        {
                            inRoom.Add(evt.Target!);
                            return false;
                        }

                        // Entering while already present: if nothing has named the character yet,
                        // their start flag is turned off instead and the entrance stays, e.g. a
                        // StartsInRoom character whose first mention is this entrance now starts
                        // absent; they remain in inRoom because they are present after it.
                        if (!seen.Contains(evt.Target!) && TrySetStartsInRoom(game, evt.Target!, false))
                        {
                            FixupLog.Log($"Set StartsInRoom=false for '{evt.Target}' - entrance in {context} with no earlier references");
                            return false;
                        }

                        // Reached when the name was referenced earlier or no character element
                        // carries it, so the entrance is treated as a duplicate.
                        FixupLog.Log($"Removed invalid CharacterEntrance for '{evt.Target}' from {context} - already in room and referenced earlier");
                        return true;
                    }
                    case AIGameEventType.CharacterExit:
                    {
                        // An exit is valid only for someone present and takes them out of the set,
                        // so the second of two exits in a row is removed.
                        if (!inRoom.Contains(evt.Target!))
                        {
                            FixupLog.Log($"Removed invalid CharacterExit for '{evt.Target}' from {context} - character not in room");
                            return true;
                        }
                        inRoom.Remove(evt.Target!);
                        return false;
                    }
                    case AIGameEventType.CharacterReveal:
                    {
                        // A reveal is kept but, like an exit, removes the target from presence, so
                        // a later entrance for them is accepted.
                        inRoom.Remove(evt.Target!);
                        return false;
                    }
                }

                return false;
            }

            // Collects every name in a kept event, including each dialog line's speaker and
            // target.
            void RecordSeen(AIGameEvent evt)
            {
                if (evt.Target.IsSet()) seen.Add(evt.Target);
                if (evt.SecondaryTarget.IsSet()) seen.Add(evt.SecondaryTarget);
                foreach (var line in evt.AllDialogLines)
                {
                    if (line.Speaker.IsSet()) seen.Add(line.Speaker!);
                    if (line.Target.IsSet()) seen.Add(line.Target!);
                }
            }

            //
            // Branch events: an entrance for a character already in the current room 
            // is removed (and never recorded as seen). An exit for a character not in 
            // the room is removed. Exits for in-room characters are left as-is.
            //
            bool ShouldRemoveBranchEvent(AIGameEvent evt, string context)
            {
                if (!evt.Target.IsSet()) return false;

                if (evt.EventType == AIGameEventType.CharacterEntrance)
                {
                    if (inRoom.Contains(evt.Target!))
                    {
                        FixupLog.Log($"Removed invalid CharacterEntrance for '{evt.Target}' from {context}");
                        return true;
                    }
                    return false;
                }

                if (evt.EventType == AIGameEventType.CharacterExit)
                {
                    if (!inRoom.Contains(evt.Target!))
                    {
                        FixupLog.Log($"Removed invalid CharacterExit for '{evt.Target}' from {context}");
                        return true;
                    }
                    return false;
                }

                return false;
            }

            // Opening events are replayed first, so step events are judged against the presence
            // the opening leaves behind.
            FilterEvents(openingEvents, "OpeningEvents");

            if (steps != null)
            {
                foreach (var step in steps)
                {
                    // The verb target counts as a reference before this step's events are
                    // filtered, so an entrance in the same step for a StartsInRoom character is
                    // removed rather than turning the flag off.
                    var target = (step.Verb as ITargetedVerb)?.Target;
                    if (target.IsSet()) seen.Add(target!);

                    var characterRef = (step.Verb as ICharacterTargetVerb)?.Character;
                    if (characterRef.IsSet()) seen.Add(characterRef!);

                    FilterEvents(step.Events, $"step '{step.Name}'");

                    if (step.Branches?.Options != null)
                    {
                        foreach (var branch in step.Branches.Options)
                        {
                            //
                            // Branch events could be entrance/exit events - apply validation
                            // to them too.
                            //
                            if (branch.Events != null)
                            {
                                // Branch checks only read inRoom and never record names or change
                                // presence, so one branch's events don't affect other branches or
                                // later steps.
                                for (int i = 0; i < branch.Events.Count;)
                                {
                                    if (ShouldRemoveBranchEvent(branch.Events[i], $"branch '{branch.Name}' in step '{step.Name}'"))
                                        branch.Events.RemoveAt(i);
                                    else
                                        i++;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the first element whose name matches case-insensitively; returns false and changes
        /// nothing when none matches or its story isn't a character.
        /// </summary>
        private static bool TrySetStartsInRoom(AIGameDefinition game, string characterName, bool value)
        {
            var element = game.AllElements.FirstOrDefault(e => string.Equals(e.Name, characterName, StringComparison.OrdinalIgnoreCase));
            if (element?.Story is not AIStoryCharacter character) return false;
            character.StartsInRoom = value;
            return true;
        }

        /// <summary>
        /// Gives a player who doesn't start in the room an opening entrance; does nothing if the
        /// player starts present, isn't a character, has no name, or already enters in the opening.
        /// </summary>
        private static void EnsurePlayerEntersInOpening(AIGameDefinition game)
        {
            var playerStory = game.Player?.Story as AIStoryCharacter;
            if (playerStory == null || playerStory.StartsInRoom) return;

            var openingEvents = game.StoryBrief?.Intro?.OpeningEvents;
            var playerName = game.PlayerName;

            if (!playerName.IsSet()) return;

            if (openingEvents?.Any(e =>
                e.EventType == AIGameEventType.CharacterEntrance &&
                string.Equals((string?)e.Target, (string?)playerName, StringComparison.OrdinalIgnoreCase)) == true)
            {
                return;
            }

            // Without StoryBrief or Intro there is no opening to add to, so the entrance check that
            // follows places the entrance in the first step. Only OpeningEvents itself is created
            // when missing.
            var intro = game.StoryBrief?.Intro;
            if (intro == null) return;
            if (openingEvents == null)
                openingEvents = intro.OpeningEvents = new List<AIGameEvent>();

            // Inserted at index 0 so the player enters before any other opening event.
            openingEvents.Insert(0, new AIGameEvent
            {
                EventType = AIGameEventType.CharacterEntrance,
                Target = playerName,
                Description = "enters the scene",
                Timing = AIEventTiming.OnStepAvailable
            });

            FixupLog.Log($"Added player entrance for '{playerName}' to opening events - player has StartsInRoom=false");
        }

        /// <summary>
        /// Makes sure each character flagged not to start in the room has an entrance somewhere,
        /// adding missing ones to the first step that requires no other steps.
        /// </summary>
        private static void EnsureEntranceEventsExist(AIGameDefinition game)
        {
            var steps = game.Steps;
            if (steps == null || steps.Count == 0) return;

            var missing = new List<string>();
            foreach (var element in game.AllElements)
            {
                //
                // If the character doesn't start the game in the room
                // then make sure they have an entrance event somewhere,
                // either in a step or in the opening
                //
                if (element?.Story is not AIStoryCharacter { StartsInRoom: false })
                    continue;

                if (!steps.HasEntranceEvent(element.Name) &&
                    !AIGameEventUtils.HasOpeningEntranceEvent(game.StoryBrief?.Intro?.OpeningEvents, element.Name))
                {
                    missing.Add(element.Name);
                }
            }

            if (missing.Count == 0) return;

            // The initial step is the first in list order whose RequiresSteps is null or empty.
            var firstStep = steps.FirstOrDefault(s => s.RequiresSteps == null || s.RequiresSteps.Count == 0);
            if (firstStep == null)
            {
                FixupLog.LogWarning($"[GameValidator] No initial step found for {missing.Count} missing entrance event(s)");
                return;
            }

            firstStep.Events ??= new List<AIGameEvent>();
            foreach (var name in missing)
            {
                // Each insert goes to index 0, so missing names end up reversed and ahead of
                // existing events, e.g. missing A then B gives B, A, then the original events.
                firstStep.Events.Insert(0, new AIGameEvent
                {
                    EventType = AIGameEventType.CharacterEntrance,
                    Target = name,
                    Description = "enters the scene",
                    Timing = AIEventTiming.OnStepAvailable
                });
                FixupLog.Log($"Added entrance event for '{name}' to initial step '{firstStep.Name}'");
            }
        }

        /// <summary>
        /// Walks the opening in order to find characters named before anything brings them in;
        /// those are switched to StartsInRoom=true and their opening entrances deleted.
        /// </summary>
        private static void EnsureOpeningReferencesArePresent(AIGameDefinition game)
        {
            var openingEvents = game.StoryBrief?.Intro?.OpeningEvents;
            if (openingEvents == null || openingEvents.Count == 0) return;

            var allCharacters = game.AllElements
                .Where(e => e.Story is AIStoryCharacter)
                .Select(e => e.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // This set only grows: entrances add to it, and opening exits are not tracked here.
            var presentInRoom = game.AllElements
                .Where(e => e.Story is AIStoryCharacter { StartsInRoom: true })
                .Select(e => e.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // A set, so a character named several times is fixed and logged once.
            var fixed_ = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var evt in openingEvents)
            {
                var entering = evt.EventType == AIGameEventType.CharacterEntrance
                    ? evt.Target
                    : null;

                foreach (var charName in ReferencedCharacters(evt))
                {
                    if (!allCharacters.Contains(charName)) continue;
                    if (presentInRoom.Contains(charName)) continue;
                    // ReferencedCharacters yields an entrance's own target, but that isn't an
                    // early reference; e.g. an entrance of an absent B is fine, whereas a dialog
                    // line spoken by B before that entrance flags B.
                    if (string.Equals(charName, entering, StringComparison.OrdinalIgnoreCase)) continue;

                    fixed_.Add(charName);
                }

                // Presence is updated only after the event is checked, so names in the entrance's
                // dialog lines are checked against the state before it.
                if (entering.IsSet()) presentInRoom.Add(entering);
            }

            foreach (var charName in fixed_)
            {
                // When the flag can't be set, the opening entrances for that name are left
                // untouched.
                if (!TrySetStartsInRoom(game, charName, true)) continue;
                RemoveOpeningEntranceEvents(openingEvents, charName);
                FixupLog.Log($"Character '{charName}' referenced in opening before their own entrance - set StartsInRoom=true and removed opening entrance (would frame the void otherwise)");
            }
        }

        /// <summary>
        /// Yields lazily: target, secondary target, then each dialog line's speaker and target; the
        /// same name can come out more than once.
        /// </summary>
        private static IEnumerable<string> ReferencedCharacters(AIGameEvent evt)
        {
            if (evt.Target.IsSet()) yield return evt.Target!;
            if (evt.SecondaryTarget.IsSet()) yield return evt.SecondaryTarget!;

            foreach (var line in evt.AllDialogLines)
            {
                if (line.Speaker.IsSet()) yield return line.Speaker!;
                if (line.Target.IsSet()) yield return line.Target!;
            }
        }

        /// <summary>
        /// Removes every opening entrance for the character, not only the first.
        /// </summary>
        private static void RemoveOpeningEntranceEvents(List<AIGameEvent> openingEvents, string characterName)
        {
            openingEvents.RemoveAll(e =>
                e.EventType == AIGameEventType.CharacterEntrance &&
                string.Equals((string?)e.Target, characterName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Settles characters flagged to start absent: with no entrance anywhere they are switched
        /// to start present, and if a step targets them before their first step entrance, with no
        /// opening entrance, they start present and all their step and branch entrances are
        /// removed.
        /// </summary>
        private static void EnsureTargetedCharactersArePresent(AIGameDefinition game)
        {
            var steps = game.Steps;

            var entranceTargets = AIGameEventUtils.AllEvents(game)
                .Where(e => e.EventType == AIGameEventType.CharacterEntrance && e.Target.IsSet())
                .Select(e => (string)e.Target!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var firstTargetedStep = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var targetedCharacters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (steps != null)
            {
                for (int i = 0; i < steps.Count; i++)
                {
                    // The target comes from ITargetedVerb.Target, falling back to
                    // ICharacterTargetVerb.Character when that is null or the verb isn't targeted.
                    var targeted = (steps[i].Verb as ITargetedVerb)?.Target ?? (string?)(steps[i].Verb as ICharacterTargetVerb)?.Character;
                    if (!targeted.IsSet()) continue;

                    targetedCharacters.Add(targeted);
                    // Only the earliest step index per character is kept.
                    if (!firstTargetedStep.ContainsKey(targeted))
                        firstTargetedStep[targeted] = i;
                }
            }

            // The earliest step index holding an entrance for each name, taken from the events
            // AllStepEvents yields for that step.
            var firstEntranceStep = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (steps != null)
            {
                for (int i = 0; i < steps.Count; i++)
                {
                    foreach (var e in AIGameEventUtils.AllStepEvents(steps[i]))
                    {
                        if (e.EventType == AIGameEventType.CharacterEntrance && e.Target.IsSet() && !firstEntranceStep.ContainsKey(e.Target!))
                            firstEntranceStep[e.Target!] = i;
                    }
                }
            }

            foreach (var element in game.AllElements)
            {
                if (element?.Story is not AIStoryCharacter { StartsInRoom: false } charNode) continue;

                if (entranceTargets.Contains(element.Name))
                {
                    // The comparison is strict, so a target and entrance in the same step are left
                    // to the timing pass; e.g. targeted at step 1 with the first entrance at step
                    // 3 makes the character start present. If steps is null, both dictionaries are
                    // empty and the steps! uses below are never reached.
                    if (!AIGameEventUtils.HasOpeningEntranceEvent(game.StoryBrief?.Intro?.OpeningEvents, element.Name) &&
                        firstTargetedStep.TryGetValue(element.Name, out var targetStepIdx) &&
                        firstEntranceStep.TryGetValue(element.Name, out var entranceStepIdx) &&
                        targetStepIdx < entranceStepIdx)
                    {
                        charNode.StartsInRoom = true;
                        RemoveEntranceEvents(steps!, element.Name);
                        FixupLog.Log($"Character '{element.Name}' targeted at step '{steps![targetStepIdx].Name}' but entrance at later step '{steps[entranceStepIdx].Name}' - set StartsInRoom=true and removed entrance");
                    }
                    continue;
                }

                // With no entrance anywhere the flag is switched whether or not a step targets
                // them; targeting only changes the log text.
                var targetedByStep = targetedCharacters.Contains(element.Name);
                charNode.StartsInRoom = true;
                FixupLog.Log(targetedByStep
                    ? $"Character '{element.Name}' targeted by step but had StartsInRoom=false with no entrance - set to StartsInRoom=true"
                    : $"Character '{element.Name}' had StartsInRoom=false with no entrance event - set to StartsInRoom=true");
            }
        }

        /// <summary>
        /// Replays presence through the opening and each step, and when a step targets a character
        /// who is absent at that point, inserts a re-entrance at the front of that step's events.
        /// </summary>
        private static void EnsureExitedCharactersReturnBeforeTargeted(AIGameDefinition game)
        {
            var steps = game.Steps;
            if (steps == null || steps.Count == 0) return;

            var allCharacters = game.AllElements
                .Where(e => e.Story is AIStoryCharacter)
                .Select(e => e.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Presence starts from the flags as earlier passes left them, and the opening events
            // are applied before the first step.
            var inRoom = game.AllElements
                .Where(e => e.Story is AIStoryCharacter { StartsInRoom: true })
                .Select(e => e.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var openingEvents = game.StoryBrief?.Intro?.OpeningEvents;
            if (openingEvents != null)
            {
                foreach (var kv in openingEvents)
                    ApplyPresenceChange(kv, inRoom);
            }

            foreach (var step in steps)
            {
                var targetCharacter = (step.Verb as ITargetedVerb)?.Target ?? (string?)(step.Verb as ICharacterTargetVerb)?.Character;

                // Only the step's own events count; branch events are neither checked nor applied
                // to presence in this pass.
                var entersAtThisStep = step.Events?.Any(e =>
                    e.EventType == AIGameEventType.CharacterEntrance &&
                    string.Equals((string?)e.Target, (string?)targetCharacter, StringComparison.OrdinalIgnoreCase)) == true;

                // Uses presence before this step's events apply, e.g. a character who exited at
                // step 2 and is targeted at step 4 with no entrance between gets a re-entrance at
                // step 4.
                if (targetCharacter.IsSet() &&
                    allCharacters.Contains(targetCharacter) &&
                    !inRoom.Contains(targetCharacter) &&
                    !entersAtThisStep)
                {
                    step.Events ??= new List<AIGameEvent>();
                    step.Events.Insert(0, new AIGameEvent
                    {
                        EventType = AIGameEventType.CharacterEntrance,
                        Target = targetCharacter,
                        Description = "re-enters the scene",
                        Timing = AIEventTiming.OnStepAvailable
                    });
                    // Applying the step's events below adds the name again, which the set ignores;
                    // an exit later in the same step still removes it.
                    inRoom.Add(targetCharacter);
                    FixupLog.Log($"Inserted CharacterEntrance for '{targetCharacter}' at step '{step.Name}' - character was absent (exited earlier or never entered) but step targets them");
                }

                if (step.Events != null)
                {
                    foreach (var e in step.Events)
                        ApplyPresenceChange(e, inRoom);
                }
            }
        }

        /// <summary>
        /// Entrances add the target, while exits and reveals remove it; other types and unset
        /// targets change nothing.
        /// </summary>
        private static void ApplyPresenceChange(AIGameEvent evt, HashSet<string> inRoom)
        {
            if (!evt.Target.IsSet()) return;
            switch (evt.EventType)
            {
                case AIGameEventType.CharacterEntrance:
                    inRoom.Add(evt.Target!);
                    break;
                case AIGameEventType.CharacterExit:
                case AIGameEventType.CharacterReveal:
                    inRoom.Remove(evt.Target!);
                    break;
            }
        }

        /// <summary>
        /// Removes the character's entrances from every step's events and every branch's events;
        /// opening events are not touched.
        /// </summary>
        private static void RemoveEntranceEvents(List<AIStep> steps, string characterName)
        {
            foreach (var step in steps)
            {
                step.Events?.RemoveAll(e =>
                    e.EventType == AIGameEventType.CharacterEntrance &&
                    string.Equals((string?)e.Target, (string?)characterName, StringComparison.OrdinalIgnoreCase));

                if (step.Branches?.Options != null)
                {
                    foreach (var branch in step.Branches.Options)
                    {
                        branch.Events?.RemoveAll(e =>
                            e.EventType == AIGameEventType.CharacterEntrance &&
                            string.Equals((string?)e.Target, (string?)characterName, StringComparison.OrdinalIgnoreCase));
                    }
                }
            }
        }

        /// <summary>
        /// Compares each step's target with the earliest step where that character enters: a target
        /// before the entrance is only logged as an error, while an entrance on the same step gets
        /// its timing changed.
        /// </summary>
        private static void ValidateCharacterEntranceTiming(AIGameDefinition game)
        {
            var steps = game.Steps;
            if (steps == null || steps.Count == 0) return;

            var charactersInRoom = new HashSet<string>(
                game.AllElements
                    .Where(e => e.Story is AIStoryCharacter { StartsInRoom: true })
                    .Select(e => e.Name),
                StringComparer.OrdinalIgnoreCase);

            var characterEntranceSteps = new Dictionary<string, (int stepIndex, AIGameEvent evt)>();

            for (int i = 0; i < steps.Count; i++)
            {
                var step = steps[i];
                foreach (var evt in AIGameEventUtils.AllStepEvents(step).Where(e => e.EventType == AIGameEventType.CharacterEntrance && e.Target.IsSet()))
                {
                    // Characters flagged StartsInRoom are skipped, so only entrances of characters
                    // who start absent are timed.
                    if (!charactersInRoom.Contains(evt.Target!))
                    {
                        // Steps are scanned in rising order, so the first entrance found for a
                        // name is the one kept.
                        if (!characterEntranceSteps.ContainsKey(evt.Target!) ||
                            i < characterEntranceSteps[evt.Target!].stepIndex)
                        {
                            characterEntranceSteps[evt.Target!] = (i, evt);
                        }
                    }
                }
            }

            // There is nothing to compare when no absent-starting character has a step entrance.
            if (characterEntranceSteps.Count == 0) return;

            for (int i = 0; i < steps.Count; i++)
            {
                var step = steps[i];
                var targetName = (step.Verb as ITargetedVerb)?.Target ?? (step.Verb as ICharacterTargetVerb)?.Character;

                if (!targetName.IsSet() || !characterEntranceSteps.TryGetValue(targetName, out var entrance)) continue;

                var (entranceStepIndex, entranceEvent) = entrance;

                // An early target is reported but not repaired; the message gives a one-based step
                // number, e.g. index 2 shows as step 3.
                if (i < entranceStepIndex)
                {
                    FixupLog.LogError($"Step '{step.Name}' targets '{targetName}' but they don't enter until step {entranceStepIndex + 1} - game may be unwinnable");
                }
                else if (i == entranceStepIndex && entranceEvent.Timing != AIEventTiming.OnStepAvailable)
                {
                    FixupLog.Log($"Step '{step.Name}' targets '{targetName}' who enters on the same step - fixed entrance timing to OnStepAvailable");
                    // Sets OnStepAvailable, the timing every entrance inserted by this class uses.
                    entranceEvent.Timing = AIEventTiming.OnStepAvailable;
                }
            }
        }
    }
}
