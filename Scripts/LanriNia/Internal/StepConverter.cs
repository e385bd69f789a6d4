/*
 * Converts one phase's story beats into AIStep objects by asking the language model for one step
 * per PlayerAction beat. It then sets each step's name, prerequisites and lists from its beat, so
 * the graph follows the beats rather than the model. ConvertBeats runs once per phase and passes
 * every answer through Validate. After all phases, PostProcess cleans the combined step list,
 * checks it for cycles and trims redundant prerequisites. Event beats never become steps;
 * AttachEventBeats records them as text on an owning step for StepEventGenerator to expand later.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AILib;
using PelnoRo;
using LanriNia.Internal.StoryBeatGeneration;

namespace LanriNia.Internal
{
    /// <summary>
    /// Turns a phase's story beats into playable steps: each PlayerAction beat becomes one AIStep
    /// whose verb, items and clue the model writes; the beat's prerequisites become the step's
    /// RequiresSteps, and the Event beats become event descriptions on the step they follow.
    /// </summary>
    public static class StepConverter
    {
        public class ConversionResult
        {
            /// <summary>
            /// Holds the steps in the order of their action beats; a beat the model wrote nothing
            /// for has no step here.
            /// </summary>
            public List<AIStep> Steps = new List<AIStep>();
        }

        /// <summary>The model's answer: one step per PlayerAction beat.</summary>
        private class StepList
        {
            [Description("One step for each PlayerAction beat, in the same order, each named exactly like its beat.")]
            public List<AIStep> Steps;
        }

        public static async Task<ConversionResult> ConvertBeats(List<StoryBeat> beats, AIGameDefinition gameDef, List<AIStep> priorSteps, string threadId = "Default")
        {
            var result = new ConversionResult();
            var actionBeats = beats?.Where(b => b.Type == BeatType.PlayerAction).ToList() ?? new List<StoryBeat>();
            // With no action beats the model is not called and the result is empty.
            if (actionBeats.Count == 0)
                return result;

            // The prompt takes all beats, events included, so the model sees what happens around
            // each action.
            string prompt = BuildPrompt(beats, actionBeats, gameDef, priorSteps);
            var known = gameDef?.AllElements.Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>();
            // Validate judges each answer against the beats and the game's element names; a
            // non-null return describes what is wrong.
            var answer = await LLMDefault.Instance.Get<StepList>(prompt, "Convert Beats to Steps", AILogType.Story,
                (ImageData[])null, 1024, null, threadId, list => Task.FromResult(Validate(list, actionBeats, known)));

            // Null steps in the answer are dropped before matching.
            var generated = answer?.Steps?.Where(s => s != null).ToList() ?? new List<AIStep>();
            var actionNames = actionBeats.Select(b => b.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Steps are matched to beats by name; any left over are matched in order, so a renamed
            // step still lands on the beat it was written for.
            var unmatched = generated.Where(s => !actionNames.Contains(s.Name ?? "")).ToList();
            foreach (var beat in actionBeats)
            {
                // Example: for beats Find key and Open door, an answer of Find key and Unlock door
                // leaves Unlock door unmatched, so it lands on Open door. A second step also named
                // Find key is neither matched nor unmatched, so it is dropped.
                var step = generated.FirstOrDefault(s => string.Equals(s.Name, beat.Name, StringComparison.OrdinalIgnoreCase));
                if (step == null && unmatched.Count > 0)
                {
                    step = unmatched[0];
                    unmatched.RemoveAt(0);
                }
                if (step == null)
                {
                    AIDebugLogger.Log($"<color=orange>[StepConverter] No step was written for beat '{beat.Name}' -- skipped</color>", AILogType.Warning);
                    continue;
                }

                // The beat's name is forced so that prerequisites, which use beat names, resolve
                // to this step.
                step.Name = beat.Name;
                if (!step.Description.IsSet()) step.Description = beat.Description;
                // Prerequisites always come from the beat, replacing any the model wrote.
                step.RequiresSteps = beat.RequiresSteps?.ToList() ?? new List<string>();
                step.ReceiveItems ??= new List<string>();
                step.ConsumeItems ??= new List<string>();
                step.Events ??= new List<AIGameEvent>();
                // Cleared on every conversion, so AttachEventBeats starts from an empty list.
                step.EventDescriptions = new List<string>();
                result.Steps.Add(step);
            }

            // Runs after all steps exist, since an event may belong to any action in the phase.
            AttachEventBeats(beats, actionNames, result.Steps);
            return result;
        }

        /// <summary>
        /// After every phase is converted: drops prerequisites that name no step (or the step
        /// itself), fills empty lists, logs dependency cycles and prunes prerequisites implied by
        /// longer chains.
        /// </summary>
        public static void PostProcess(List<AIStep> allSteps, AIGameDefinition gameDef)
        {
            // Names are gathered across all phases, so a prerequisite on a step from an earlier
            // phase is kept.
            var names = allSteps.Select(s => s.Name).Where(n => n.IsSet()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var step in allSteps)
            {
                step.ReceiveItems ??= new List<string>();
                step.ConsumeItems ??= new List<string>();
                step.Events ??= new List<AIGameEvent>();
                var requires = step.RequiresSteps ?? new List<string>();
                // Example: step B requiring A, a, B and Z, where only A exists, keeps A once, and
                // B and Z are logged as dropped.
                var kept = requires.Where(r => r.IsSet() && names.Contains(r) && !string.Equals(r, step.Name, StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                foreach (var dropped in requires.Except(kept, StringComparer.OrdinalIgnoreCase))
                    FixupLog.Log($"Dropped requirement '{dropped}' from step '{step.Name}' (no such step)");
                step.RequiresSteps = kept;
            }

            // Steps sharing a name, compared ignoring case, count once when looking for a cycle,
            // with the first one winning.
            var cycle = AIStepUtils.CheckForCircularDependencies(allSteps
                .GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
                .Select(s => new AIStepUtils.StepRequirements { Id = s.Name, RequiresSteps = s.RequiresSteps }).ToList());
            // Redundant prerequisites are trimmed only when no cycle was found; a cycle is only
            // logged.
            if (cycle != null)
                FixupLog.LogError($"Step dependencies: {cycle}");
            else
                AIStepUtils.ReduceTransitiveDependencies(allSteps);
        }

        /// <summary>
        /// Each Event beat is described on the action step it follows (its own prerequisite, or the
        /// nearest action before it), for the event generator to turn into game events.
        /// </summary>
        private static void AttachEventBeats(List<StoryBeat> beats, HashSet<string> actionNames, List<AIStep> steps)
        {
            foreach (var beat in beats.Where(b => b.Type == BeatType.Event))
            {
                // When no owning action is found, the phase's first step takes the event; with no
                // steps at all the event is not attached anywhere.
                string owner = BeatPhaseAssembler.ResolveEventToAction(beat.Name, beats, actionNames)
                               ?? steps.FirstOrDefault()?.Name;
                var step = steps.FirstOrDefault(s => string.Equals(s.Name, owner, StringComparison.OrdinalIgnoreCase));
                // Descriptions are appended in beat order, so a step's list follows the story.
                step?.EventDescriptions.Add(beat.Description);
            }
        }

        private static string Validate(StepList list, List<StoryBeat> actionBeats, HashSet<string> known)
        {
            // Checks run in order, and the first problem found is the message returned.
            if (list?.Steps == null || list.Steps.Count == 0)
                return "No steps were written. Write one step for each PlayerAction beat.";
            // Fewer steps than action beats fail, while extra steps pass and are later matched or
            // dropped.
            if (list.Steps.Count < actionBeats.Count)
                return $"Write one step for each of the {actionBeats.Count} PlayerAction beats ({actionBeats.Select(b => b.Name).CommaList()}), got {list.Steps.Count}.";
            foreach (var step in list.Steps)
            {
                if (step?.Verb == null)
                    return $"Step '{step?.Name}' has no Verb. Every step needs the verb the player performs.";
                if (step.Verb is IValidated validated && validated.Validate() is string error)
                    return $"Step '{step.Name}': {error}";
                // Targets and items must be characters or objects of the game.
                var unknown = new[] { step.Verb.GetTarget(), (string)step.Verb.GetCharacter() }.Concat(step.Verb.AllItemsReferenced)
                    .Concat(step.ReceiveItems ?? new List<string>()).Concat(step.ConsumeItems ?? new List<string>())
                    .FirstOrDefault(n => n.IsSet() && known.Count > 0 && !known.Contains(n));
                // Missing or blank names were skipped above, and with no known elements the
                // reference check is off.
                if (unknown != null)
                    return $"Step '{step.Name}' refers to '{unknown}', which is not a character or object of this game. Valid references are:\n  " +
                           string.Join("\n  ", known.Select(k => $"'{k}'"));
            }
            return null;
        }

        private static string BuildPrompt(List<StoryBeat> beats, List<StoryBeat> actionBeats, AIGameDefinition gameDef, List<AIStep> priorSteps)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Now turn each PlayerAction beat below into a playable step: the verb the player performs (with its target character or object), the items the player receives or uses up, what they learn, and a short clue.");
            sb.AppendLine("Name each step exactly like its beat. Use only the characters and objects listed below as targets and items; characters are never items.");
            sb.AppendLine();
            var events = beats.Where(b => b.Type == BeatType.Event).ToList();
            if (events.Count > 0)
                sb.AppendLine("Events in this part of the story (not steps; they happen around the player): " + string.Join(" ", events.Select(e => e.Description)));

            var elements = gameDef?.AllElements?.ToList() ?? new List<AIElement>();
            var characters = elements.Where(e => e.IsCharacter).Select(e => $"\"{e.Name}\"").ToList();
            var objects = elements.Where(e => !e.IsCharacter).Select(e => $"\"{e.Name}\"").ToList();
            if (characters.Count > 0) sb.AppendLine($"Characters: {string.Join(", ", characters)}");
            if (objects.Count > 0) sb.AppendLine($"Objects and items: {string.Join(", ", objects)}");
            if (gameDef?.PlayerName != null) sb.AppendLine($"The player is {gameDef.PlayerName}; the player never targets themselves.");

            // Items are gathered from all earlier steps, deduplicated by exact text, and offered
            // to the model as items the player may already hold.
            var earlierItems = priorSteps?.SelectMany(s => s.AllProvidedItems).Where(i => i.IsSet()).Distinct().ToList();
            if (earlierItems?.Count > 0)
                sb.AppendLine($"Items the player may already have from earlier steps: {string.Join(", ", earlierItems)}");
            sb.AppendLine($"Create {actionBeats.Count} entries, one each for the following {actionBeats.Count} PlayerAction beat(s):");
            // Beats are numbered from 1, in the order the answer is asked to follow.
            for (int i = 0; i < actionBeats.Count; i++)
                sb.AppendLine($"{i + 1}. {actionBeats[i].Name}: {actionBeats[i].Description}");
            return sb.ToString();
        }
    }
}
