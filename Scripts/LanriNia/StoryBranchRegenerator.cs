/*
 * Regenerates the story from a choice step onward, using two or three edited options. It first
 * collects every step that depends on the choice step, directly or transitively, through
 * RequiresSteps. It removes those steps and their story beats and clears the choice's cached
 * state. It then wraps the choice as a one-beat parent phase that carries the edited options and
 * hands it to BranchExpander. New beats are merged into the story brief, and the shared
 * post-processing and fixup passes run over all steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanriNia.Internal;
using LanriNia.Internal.StoryBeatGeneration;
using Cysharp.Threading.Tasks;
using static LanriNia.Internal.StoryBeatGeneration.BranchExpander;

namespace LanriNia
{
    public static class StoryBranchRegenerator
    {
        /// <summary>
        /// Order matters here. The downstream set must be computed before anything is removed.
        /// existingNames is built after removal, so it excludes the names of the removed steps.
        /// </summary>
        public static async UniTask RegenerateFrom(AIGameDefinition game, AIStep choiceStep,
            IList<BranchOption> editedOptions)
        {
            if (game == null)
                throw new ArgumentNullException(nameof(game));
            if (choiceStep?.Branches == null)
                throw new ArgumentException("Choice step must have a Branches definition", nameof(choiceStep));
            if (editedOptions == null || editedOptions.Count < 2)
                throw new ArgumentException("At least 2 edited options are required", nameof(editedOptions));
            if (editedOptions.Count > 3)
                throw new ArgumentException(
                    $"At most {3} options allowed, got {editedOptions.Count}",
                    nameof(editedOptions));

            var downstream = ComputeDownstreamSteps(game.Steps, choiceStep.Name);
            var downstreamNames = downstream.Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Counts final or ending steps in the removed subtree, and this count becomes the
            // total ending budget for the new options. For example, 5 removed endings with 2
            // options give budgets of 3 and 2.
            var existingEndings = downstream.Count(s => s.IsFinalStep || s.Ending != null);

            // Names match case-insensitively, so a step is removed if its name equals any
            // downstream name ignoring case.
            game.Steps.RemoveAll(s => downstreamNames.Contains(s.Name));
            game.StoryBrief?.StoryBeats?.RemoveAll(b => downstreamNames.Contains(b.Name));

            ClearChoiceState(choiceStep);

            var synthetic = BuildSyntheticParent(choiceStep, editedOptions, existingEndings);
            var prompt = StoryBeatGenerator.BuildSharedPrompt(game.Prompt, game);
            var existingNames = new HashSet<string>(game.Steps.Select(s => s.Name), StringComparer.OrdinalIgnoreCase);
            // The synthetic phase sits at index 0. MergeNewBeatsIntoStoryBrief skips that entry
            // because its only beat is the existing choice step.
            var allPhases = new List<StoryBeatGenerator.PhaseResult> { synthetic };
            // allSteps is the same list as game.Steps, so steps added during expansion land
            // directly in the game. allBeats is a separate snapshot copy.
            var allSteps = game.Steps;
            var allBeats = allSteps.ToList();
            var typeTracker = new BranchTypeTracker();
            // Seeds the tracker with the choice's existing branch type before expansion.
            typeTracker.Record(choiceStep.Branches.Type);

            await BranchExpander.ExpandBranches(synthetic, prompt,
                allPhases, allSteps, existingNames, game,
                1, "Default", typeTracker,
                new Counter(), allBeats);

            MergeNewBeatsIntoStoryBrief(game, allPhases);
            StepConverter.PostProcess(allSteps, game);
            await StoryGenerator.GenerateStepPostProcessing(allSteps, game);
            await StoryGenerator.DoAIFixups(game);
        }

        /// <summary>
        /// Walks the RequiresSteps graph in reverse, breadth-first, starting from rootName.
        /// incoming maps a step name to the steps that list it as a requirement, and each dequeued
        /// name enqueues its dependents not yet visited. visited stops repeats and loops. For
        /// example, if B requires A and C requires B, starting from A yields B and then C.
        /// </summary>
        private static List<AIStep> ComputeDownstreamSteps(List<AIStep> allSteps, string rootName)
        {
            if (allSteps == null || allSteps.Count == 0)
                return new List<AIStep>();

            var incoming = new Dictionary<string, List<AIStep>>(StringComparer.OrdinalIgnoreCase);
            foreach (var candidate in allSteps)
            {
                if (candidate.RequiresSteps == null)
                    continue;
                foreach (var req in candidate.RequiresSteps)
                {
                    if (!incoming.TryGetValue(req, out var list))
                        incoming[req] = list = new List<AIStep>();
                    list.Add(candidate);
                }
            }

            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var queue = new Queue<string>();
            queue.Enqueue(rootName);

            var reachable = new List<AIStep>();
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (!incoming.TryGetValue(current, out var children))
                    continue;
                foreach (var child in children)
                {
                    if (!visited.Add(child.Name))
                        continue;
                    reachable.Add(child);
                    queue.Enqueue(child.Name);
                }
            }

            return reachable;
        }

        /// <summary>
        /// Clears the options, the chosen branch and the cached media paths so nothing tied to the
        /// old options remains. CachedOptionVoicePaths is left untouched when it is null.
        /// </summary>
        private static void ClearChoiceState(AIStep choiceStep)
        {
            var branches = choiceStep.Branches;
            branches.Options.Clear();
            branches.ChosenBranch = null;
            branches.CachedImagePath = null;
            branches.CachedVideoPath = null;
            branches.CachedTitleVoicePath = null;
            branches.CachedOptionVoicePaths?.Clear();
        }

        /// <summary>
        /// Wraps the choice step as a single-beat phase whose BranchDescriptions carry the edited
        /// options, each with its ending budget in the same order, so BranchExpander can expand it
        /// as a parent.
        /// </summary>
        private static StoryBeatGenerator.PhaseResult BuildSyntheticParent(AIStep choiceStep,
            IList<BranchOption> editedOptions, int existingEndings)
        {
            var budgets = DistributeBudget(existingEndings, editedOptions.Count);
            // The prompt falls back from ChoicePrompt to ConversationHint, then to a fixed
            // question.
            var choicePrompt = choiceStep.Branches.ChoicePrompt.IsSet() ? choiceStep.Branches.ChoicePrompt :
                choiceStep.Branches.ConversationHint.IsSet() ? choiceStep.Branches.ConversationHint : "What do you do?";
            var branchDescriptions = editedOptions.Select((o, i) => new StoryBeatGenerator.BranchDescription
            {
                Name = o.Name,
                Description = o.Description ?? "",
                EndingBudget = budgets[i],
            }).ToList();

            return new StoryBeatGenerator.PhaseResult
            {
                Beats = new List<StoryBeat>
                {
                    new StoryBeat
                    {
                        Name = choiceStep.Name,
                        Description = choiceStep.Description ?? "",
                        Type = BeatType.PlayerAction,
                        IsBranchingStep = true,
                        BranchType = choiceStep.Branches.Type,
                        BranchDescription = choicePrompt,
                    },
                },
                BranchType = choiceStep.Branches.Type,
                ChoiceDescription = choicePrompt,
                BranchDescriptions = branchDescriptions,
                BranchName = choiceStep.PhaseName.IsSet() ? choiceStep.PhaseName : "Trunk",
                PhaseIndex = choiceStep.PhaseIndex,
                ParentBeatName = choiceStep.Name,
            };
        }

        /// <summary>
        /// Gives each option at least one ending, then deals the remainder round-robin starting at
        /// index 0. total is first raised to count, so 0 endings with 3 options gives [1,1,1], and
        /// 7 endings with 3 options gives [3,2,2].
        /// </summary>
        private static int[] DistributeBudget(int total, int count)
        {
            total = Math.Max(total, count);
            var budgets = new int[count];
            for (int i = 0; i < count; i++) budgets[i] = 1;
            for (int i = 0; i < total - count; i++) budgets[i % count]++;
            return budgets;
        }

        /// <summary>
        /// Does nothing when the game has no story brief. Otherwise it creates the beat list if
        /// needed and appends the beats of every phase after the first.
        /// </summary>
        private static void MergeNewBeatsIntoStoryBrief(AIGameDefinition game,
            List<StoryBeatGenerator.PhaseResult> allPhases)
        {
            if (game.StoryBrief == null)
                return;

            var brief = game.StoryBrief;
            brief.StoryBeats ??= new List<StoryBeat>();
            foreach (var phase in allPhases.Skip(1))
            {
                if (phase?.Beats == null)
                    continue;
                game.StoryBrief.StoryBeats.AddRange(phase.Beats);
            }
        }
    }
}
