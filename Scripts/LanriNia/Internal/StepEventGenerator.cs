/*
 * Asks the language model for the game events of a phase's steps and appends the valid ones to
 * each step's Events. The prompt lists each step with the event texts StepConverter attached to
 * it. The answer comes back as one entry per step and is matched to the steps by name, ignoring
 * case. An answer is rejected only when its step list is missing; everything else is filtered
 * entry by entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AILib;
using PelnoRo;

namespace LanriNia.Internal
{
    /// <summary>
    /// Writes the game events of a phase's steps: the Event beats described on each step become
    /// events played when the step opens or completes, and a step may get a consequence of its own.
    /// </summary>
    public static class StepEventGenerator
    {
        /// <summary>
        /// One entry of the answer, tying a list of events to a step by name.
        /// </summary>
        private class StepEvents
        {
            [Description("Name of the step these events belong to.")]
            [TreatAsID]
            public string StepName;

            [Description("The events of this step, in the order they play. Empty if nothing happens around the player.")]
            [AllowEmpty]
            public List<AIGameEvent> Events;
        }

        private class StepEventsList
        {
            [Description("The events of each step, one entry per step.")]
            public List<StepEvents> Steps;
        }

        public static async Task GenerateEvents(List<AIStep> steps, List<AIStep> priorSteps, AIGameDefinition gameDef, string threadId = "Default")
        {
            // With no steps the model is not called.
            if (steps == null || steps.Count == 0)
                return;

            // A single request covers all steps of the phase, so one answer carries every step's
            // events.
            var answer = await LLMDefault.Instance.Get<StepEventsList>(BuildPrompt(steps, priorSteps, gameDef), "Generate Step Events",
                AILogType.Story, (ImageData[])null, 1024, null, threadId,
                list => Task.FromResult(list?.Steps == null ? "Write an entry for each step, with an empty event list where nothing happens." : null));

            foreach (var entry in answer?.Steps ?? new List<StepEvents>())
            {
                // Entries naming no step of this phase are ignored, and steps without an entry
                // keep the events they had.
                var step = steps.FirstOrDefault(s => string.Equals(s.Name, entry?.StepName, StringComparison.OrdinalIgnoreCase));
                if (step == null || entry.Events == null) continue;
                // New events are appended after any the step already holds.
                step.Events ??= new List<AIGameEvent>();
                foreach (var evt in entry.Events.Where(e => e != null))
                {
                    // An invalid event is dropped on its own rather than failing the whole answer.
                    var reason = evt.Validate();
                    // A non-null reason means the event failed its own validation.
                    if (reason != null)
                    {
                        AIDebugLogger.Log($"<color=yellow>[StepEvents] Dropping invalid event '{evt.EventType}' on step '{step.Name}': {reason}</color>", AILogType.Warning);
                        continue;
                    }
                    step.Events.Add(evt);
                }
            }
        }

        private static string BuildPrompt(List<AIStep> steps, List<AIStep> priorSteps, AIGameDefinition gameDef)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Now write the game events for these steps. A step with described events must get those events; other steps get an event only when the action has a visible consequence in the scene.");
            sb.AppendLine("Use OnStepAvailable for events that set the step up (e.g. a character entering so the player can talk to them) and OnStepCompleted for events that result from the player's action.");
            sb.AppendLine("Pick whichever event types best serve each moment (the EventType schema describes what each does). At most one Cutscene per step.");
            sb.AppendLine();
            var characters = gameDef?.AllElements?.Where(e => e.IsCharacter).Select(e => $"\"{e.Name}\"").ToList() ?? new List<string>();
            if (characters.Count > 0) sb.AppendLine($"Characters: {string.Join(", ", characters)}");
            // Only the names of earlier steps are given, as context for this phase.
            if (priorSteps?.Count > 0)
                sb.AppendLine($"Earlier steps: {priorSteps.Select(s => s.Name).CommaList()}");
            sb.AppendLine($"Create {steps.Count} entries, one each for the following {steps.Count} step(s):");
            for (int i = 0; i < steps.Count; i++)
            {
                // Event texts come from StepConverter's event beats; a step without any gets only
                // its name and description line.
                var described = steps[i].EventDescriptions ?? new List<string>();
                sb.AppendLine($"{i + 1}. {steps[i].Name}: {steps[i].Description}" + (described.Count > 0 ? " Described events: " + string.Join(" ", described) : ""));
            }
            return sb.ToString();
        }
    }
}
