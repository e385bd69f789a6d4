/*
 * Plays the cutscene attached to one event and waits for it, unless fast-forward is on.
 * HandleCutscene starts RunCutscene without awaiting it, then polls each frame until a completion
 * source is set or fast-forward turns on. If fast-forward turned on, it stops the cutscene and
 * closes the player. RunCutscene finds where the event sits: in the step's main events, in one of
 * its branch options, or among the opening events when no step is given. It builds a cutscene name
 * from that address, plays it, and signals completion in its finally block.
 */
using System;
using Cysharp.Threading.Tasks;
using AILib;

namespace GameEvents.Internal
{
    public static class CutsceneHandler
    {
        public static async UniTask HandleCutscene(AIGameEvent evt, AIStep contextStep = null)
        {
            if (GameFlow.FastForward)
            {
                GameEventRunner.Log($"Cutscene skipped: '{evt.Target}'");
                return;
            }

            GameEventRunner.Log($"Cutscene starting: target='{evt.Target}', contextStep={contextStep?.Name ?? "null"}, hasCutsceneData={evt.CutsceneData != null}");

            var tcs = new UniTaskCompletionSource();
            RunCutscene(evt, contextStep, tcs).Forget();

            // Polling instead of awaiting tcs.Task directly lets fast-forward, if it is enabled
            // mid-play, end the wait on the next frame.
            while (!tcs.Task.Status.IsCompleted() && !GameFlow.FastForward)
                await UniTask.Yield();

            if (GameFlow.FastForward)
            {
                GameEventRunner.Log("Cutscene interrupted by FastForward mid-play");
                CutsceneManager.Stop();
                UIInterface.CloseCutscenePlayer?.Invoke();
            }
        }

        private static async UniTaskVoid RunCutscene(AIGameEvent evt, AIStep contextStep, UniTaskCompletionSource tcs)
        {
            try
            {
                var (evtIndex, optIndex) = ResolveEventAddress(evt, contextStep);
                string cutsceneName = BuildCutsceneName(contextStep, evtIndex, optIndex);
                var ctx = evt.ToCutsceneContext(contextStep?.Name, evtIndex, optIndex, cutsceneName);

                GameEventRunner.Log($"Cutscene context: name='{ctx.Name}', desc='{ctx.Description?.Truncate(60)}', hasRenderedData={ctx.CutsceneDescription != null}, eventIndex={evtIndex}, optionIndex={optIndex?.ToString() ?? "null"}");

                await CutsceneManager.Play(ctx);
                GameEventRunner.Log($"Cutscene finished: '{ctx.Name}'");
            }
            finally
            {
                // Set in finally, so an exception from the address lookup or from Play still ends
                // the polling loop in HandleCutscene.
                tcs.TrySetResult();
            }
        }

        /// <summary>
        /// Matching is by reference. Returns the event's index in step.Events with a null option,
        /// otherwise its index inside the first branch option that holds it, together with that
        /// option's index. Returns (-1, null) when the event is not found.
        /// </summary>
        private static (int eventIndex, int? optionIndex) ResolveEventAddress(AIGameEvent evt, AIStep step)
        {
            if (step == null)
                return ResolveOpeningEventAddress(evt);

            // Check main events
            int idx = IndexOf(step.Events, evt);
            if (idx >= 0)
                return (idx, null);

            // Check branch options
            if (step.Branches?.Options != null)
            {
                for (int opt = 0; opt < step.Branches.Options.Count; opt++)
                {
                    idx = IndexOf(step.Branches.Options[opt].Events, evt);
                    if (idx >= 0)
                        return (idx, opt);
                }
            }

            return (-1, null);
        }

        private static (int eventIndex, int? optionIndex) ResolveOpeningEventAddress(AIGameEvent evt)
        {
            int idx = IndexOf(AIGameDefinition.CurrentPristineGame?.StoryBrief?.Intro?.OpeningEvents, evt);
            return (idx, null);
        }

        private static string BuildCutsceneName(AIStep step, int eventIndex, int? optionIndex)
        {
            if (step == null)
                return "opening_cutscene";

            // Example: option 1 named "flee" with eventIndex 0 gives "branch_flee_cutscene_0", and
            // step "intro" with no option gives "intro_cutscene_0". An unfound event gives a "-1"
            // suffix.
            if (optionIndex.HasValue && step.Branches?.Options != null && optionIndex.Value < step.Branches.Options.Count)
                return $"branch_{step.Branches.Options[optionIndex.Value].Name}_cutscene_{eventIndex}";

            return $"{step.Name}_cutscene_{eventIndex}";
        }

        private static int IndexOf(System.Collections.Generic.List<AIGameEvent> list, AIGameEvent evt)
        {
            if (list == null)
                return -1;
            for (int i = 0; i < list.Count; i++)
                if (ReferenceEquals(list[i], evt))
                    return i;
            return -1;
        }
    }
}
