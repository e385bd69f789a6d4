/*
 * Finishes one generated story phase by turning its beats into a consistent dependency graph among
 * player actions. AssemblePhase runs the steps in a fixed order: it renames duplicate names
 * against a set shared across phases, redirects non-action requirements onto actions through
 * ResolveEventToAction, makes the last player action depend on every action that would otherwise
 * dangle, and marks that action as a branching point or an ending. Beats and their RequiresSteps
 * lists are changed in place, and name matching is case-insensitive except in usedNames, which
 * keeps the caller's comparer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanriNia.Internal.StoryBeatGeneration
{
    internal static class BeatPhaseAssembler
    {
        /// <summary>
        /// usedNames is both read and extended, so calling this for successive phases with the same
        /// set keeps names unique across all of them.
        /// </summary>
        internal static void AssemblePhase(StoryBeatGenerator.PhaseResult phase, HashSet<string> usedNames)
        {
            // Renaming must run first, because the action-name set built during resolution and the
            // final-beat search both read the renamed names.
            DisambiguateNames(phase, usedNames);
            ResolvePhraseDependencies(phase);

            // The last player action in list order becomes the phase's final beat; a phase with no
            // player action gets no wiring and no branch or ending flag.
            var lastAction = phase.Beats.LastOrDefault(b => b.Type == BeatType.PlayerAction);
            if (lastAction == null)
            {
                return;
            }

            WireOrphanBeatsToFinalBeat(phase.Beats, lastAction);
            MarkBranchingOrEnding(phase, lastAction);
        }

        /// <summary>
        /// Strips each action's requirement on itself, then passes copies of the action requirement
        /// lists to CheckForCircularDependencies and returns its string. Only player actions enter
        /// the checked graph; event beats are left out.
        /// </summary>
        internal static string ValidateBeatDependencies(List<StoryBeat> beats)
        {
            var actionBeats = beats.Where(b => b.Type == BeatType.PlayerAction).ToList();

            foreach (var actionBeat in actionBeats)
            {
                actionBeat.RequiresSteps?.RemoveAll(r =>
                    string.Equals(r, actionBeat.Name, StringComparison.OrdinalIgnoreCase));
            }

            var stepRequirements = actionBeats
                .Select(b => new AIStepUtils.StepRequirements
                {
                    Id = b.Name,
                    RequiresSteps = b.RequiresSteps?.ToList(),
                })
                .ToList();

            return AIStepUtils.CheckForCircularDependencies(stepRequirements);
        }

        /// <summary>
        /// Maps a beat name to an action name by three rules in order: the first action found by
        /// following its requirements depth-first, else the nearest action listed before it, else
        /// the first action with no requirements. Returns null for an unknown or already visited
        /// name. Example: beats [A action, E event without requirements, B action requiring E] give
        /// A for E, because A is the last action before E.
        /// </summary>
        internal static string ResolveEventToAction(string eventName, List<StoryBeat> beats,
            HashSet<string> actionNames, HashSet<string> visited = null)
        {
            visited ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // visited is shared across the recursion, so a requirement cycle among events stops
            // here instead of recursing forever.
            if (!visited.Add(eventName))
            {
                return null;
            }

            var eventBeat = beats.FirstOrDefault(b => string.Equals(b.Name, eventName, StringComparison.OrdinalIgnoreCase));
            if (eventBeat == null)
            {
                return null;
            }

            if (eventBeat.RequiresSteps != null)
            {
                foreach (var req in eventBeat.RequiresSteps)
                {
                    if (actionNames.Contains(req))
                    {
                        return req;
                    }

                    // A recursive call also applies the position fallbacks below for that
                    // requirement, so its answer can end the search before later requirements are
                    // tried.
                    var resolved = ResolveEventToAction(req, beats, actionNames, visited);
                    if (resolved != null)
                    {
                        return resolved;
                    }
                }
            }

            string patternInsertionPoint = null;
            // Scans in list order up to the event and keeps the last action seen; if no action
            // precedes the event, nothing is recorded.
            foreach (var b in beats)
            {
                if (string.Equals(b.Name, eventName, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
                if (b.Type == BeatType.PlayerAction)
                {
                    patternInsertionPoint = b.Name;
                }
            }

            if (patternInsertionPoint != null)
            {
                return patternInsertionPoint;
            }

            var firstUnrequiredAction = beats.FirstOrDefault(b =>
                b.Type == BeatType.PlayerAction &&
                (b.RequiresSteps == null || b.RequiresSteps.Count == 0));
            return firstUnrequiredAction?.Name;
        }

        /// <summary>
        /// On a clash, tries Name_branch1, Name_branch2 and so on until one is free, e.g. a second
        /// 'OpenDoor' becomes 'OpenDoor_branch1'. Every requirement in this phase that matches the
        /// old name by text is rewritten to the new one.
        /// </summary>
        private static void DisambiguateNames(StoryBeatGenerator.PhaseResult phase, HashSet<string> usedNames)
        {
            foreach (var beat in phase.Beats)
            {
                if (usedNames.Add(beat.Name))
                {
                    continue;
                }

                var originalName = beat.Name;
                var suffix = 1;
                string newName;
                do
                {
                    newName = $"{originalName}_branch{suffix++}";
                } while (usedNames.Contains(newName));

                AIDebugLogger.Log(
                    $"<color=orange>[StoryBeatGen] Renamed duplicate beat '{originalName}' -> '{newName}' in branch '{phase.BranchName}'</color>",
                    AILogType.Progress);
                beat.Name = newName;
                usedNames.Add(newName);

                foreach (var other in phase.Beats)
                {
                    if (other.RequiresSteps == null) continue;
                    for (int i = 0; i < other.RequiresSteps.Count; i++)
                    {
                        if (string.Equals(other.RequiresSteps[i], originalName, StringComparison.OrdinalIgnoreCase))
                        {
                            other.RequiresSteps[i] = newName;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Afterwards each action requires only actions of this phase, plus possibly the parent
        /// beat. Unresolvable names are dropped, and ResolveEventToAction only ever returns action
        /// names.
        /// </summary>
        private static void ResolvePhraseDependencies(StoryBeatGenerator.PhaseResult phase)
        {
            var parentName = phase.ParentBeatName;
            var actionNames = phase.Beats
                .Where(b => b.Type == BeatType.PlayerAction)
                .Select(b => b.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var beat in phase.Beats)
            {
                if (beat.Type != BeatType.PlayerAction) continue;

                beat.RequiresSteps ??= new List<string>();
                // Walks backwards so RemoveAt does not shift entries still to be visited.
                for (int i = beat.RequiresSteps.Count - 1; i >= 0; i--)
                {
                    var req = beat.RequiresSteps[i];
                    if (string.Equals(req, beat.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        beat.RequiresSteps.RemoveAt(i);
                        continue;
                    }
                    if (!actionNames.Contains(req))
                    {
                        var resolved = ResolveEventToAction(req, phase.Beats, actionNames);
                        // A resolution back to the beat itself is dropped instead of becoming a
                        // self-dependency.
                        if (resolved != null && !string.Equals(resolved, beat.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            beat.RequiresSteps[i] = resolved;
                        }
                        else
                        {
                            beat.RequiresSteps.RemoveAt(i);
                        }
                    }
                }
                // Several events can resolve to the same action, so duplicates are removed,
                // ignoring case.
                beat.RequiresSteps = beat.RequiresSteps.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                // Actions left with no requirement inside the phase are its entry points; they are
                // tied to ParentBeatName unless they already list it.
                if (parentName != null)
                {
                    var hasActionDependency = beat.RequiresSteps.Any(r => actionNames.Contains(r));
                    var alreadyDeclaresParent = beat.RequiresSteps.Contains(parentName, StringComparer.OrdinalIgnoreCase);
                    if (!hasActionDependency && !alreadyDeclaresParent)
                    {
                        beat.RequiresSteps.Add(parentName);
                    }
                }
            }
        }

        private static void WireOrphanBeatsToFinalBeat(List<StoryBeat> beats, StoryBeat lastAction)
        {
            var nonFinalActions = beats.Where(b => b.Type == BeatType.PlayerAction && b != lastAction).ToList();
            if (nonFinalActions.Count == 0)
            {
                return;
            }

            // Breadth-first closure of everything the final beat already needs, directly or
            // indirectly; the set doubles as the visited check, so cycles stop.
            var transitiveRequirements = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var queue = new Queue<string>(lastAction.RequiresSteps ?? Enumerable.Empty<string>());
            while (queue.Count > 0)
            {
                var name = queue.Dequeue();
                if (transitiveRequirements.Add(name))
                {
                    var b = beats.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (b?.RequiresSteps != null)
                    {
                        foreach (var r in b.RequiresSteps)
                        {
                            queue.Enqueue(r);
                        }
                    }
                }
            }

            lastAction.RequiresSteps ??= new List<string>();
            foreach (var candidate in nonFinalActions)
            {
                // Any action not already reached, and not itself depending on the final one, is
                // added directly as a prerequisite of the final one.
                if (!transitiveRequirements.Contains(candidate.Name) &&
                    !ReachesThroughRequirements(beats, candidate, lastAction.Name))
                {
                    lastAction.RequiresSteps.Add(candidate.Name);
                    AIDebugLogger.Log(
                        $"<color=cyan>[StoryBeatGen] Wired orphan beat '{candidate.Name}' as requirement of phase-final '{lastAction.Name}'</color>",
                        AILogType.Progress);
                }
            }
        }

        /// <summary>
        /// Breadth-first search over requirement names starting from start's own requirements;
        /// returns true as soon as targetName is dequeued. Names with no matching beat are dead
        /// ends, and seen skips repeats in a cycle.
        /// </summary>
        private static bool ReachesThroughRequirements(List<StoryBeat> beats, StoryBeat start, string targetName)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var queue = new Queue<string>(start.RequiresSteps ?? Enumerable.Empty<string>());
            while (queue.Count > 0)
            {
                var name = queue.Dequeue();
                if (string.Equals(name, targetName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                if (!seen.Add(name))
                {
                    continue;
                }
                var b = beats.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (b?.RequiresSteps != null)
                {
                    foreach (var r in b.RequiresSteps)
                    {
                        queue.Enqueue(r);
                    }
                }
            }
            return false;
        }

        private static void MarkBranchingOrEnding(StoryBeatGenerator.PhaseResult phase, StoryBeat lastAction)
        {
            // A null BranchDescriptions makes the lifted comparison false, so the beat becomes an
            // ending; branching needs two or more branches and a set choice text.
            var hasBranches = phase.BranchDescriptions?.Count >= 2 && TextUtils.IsSet(phase.ChoiceDescription);
            if (hasBranches)
            {
                lastAction.IsBranchingStep = true;
                lastAction.BranchType = phase.BranchType;
                // Example: choice 'Pick a door.' with branches Red and Blue gives 'Pick a door.
                // Branches: Red: ...; Blue: ...'.
                lastAction.BranchDescription = $"{phase.ChoiceDescription} Branches: {string.Join("; ", phase.BranchDescriptions.Select(b => $"{b.Name}: {b.Description}"))}";
            }
            else
            {
                lastAction.IsEndingStep = true;
            }
        }
    }
}
