using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanriNia.Internal.StoryBeatGeneration
{
    /// <summary>
    /// Recursively expands story branches into full sub-paths. When a phase presents
    /// N branch options, each one gets its own nested generation with optional PlayerChoice
    /// beats for further subdivision. This creates a tree of branching stories. Sub-path
    /// steps and branch options are parented directly onto the step at the fork point (via
    /// StepBranches).
    /// </summary>
    public static class BranchExpander
    {
        public const int MaxBranches = 3;
        public const int MaxBranchDepth = 3;
        public const int BranchMinBeats = 1;
        public const int BranchMaxBeats = 6;

        /// <summary>
        /// Thread-safe counter that hands out sequential PhaseResult.PhaseIndex values
        /// while branches run in parallel.
        /// </summary>
        public class Counter
        {
            private int value;
            public int Value => value;
            public void Increment() => Interlocked.Increment(ref value);
            /// <summary>
            /// Returns the post-increment value, so the first index issued is 1.
            /// </summary>
            public int IncrementAndGet() => Interlocked.Increment(ref value);
        }

        /// <summary>
        /// Thread-safe tracker of which BranchTypes have already appeared among the branches
        /// generated so far in this expansion pass. Used to detect when a later branch is
        /// missing a type the story hasn't explored yet.
        /// </summary>
        public class BranchTypeTracker
        {
            private readonly HashSet<BranchType> seen = new HashSet<BranchType>();
            private readonly object syncRoot = new object();

            public void Record(BranchType type)
            {
                lock (syncRoot) seen.Add(type);
            }

            public bool NeedsConversation
            {
                // Both hints stay false until at least one type is recorded, so the first fork
                // gets no bias.
                get { lock (syncRoot) return seen.Count > 0 && !seen.Contains(BranchType.Conversation); }
            }

            public bool NeedsExplicit
            {
                get { lock (syncRoot) return seen.Count > 0 && !seen.Contains(BranchType.Explicit); }
            }
        }

        /// <summary>
        /// Recursively expand branches. Called after the main Track beats are assembled.
        /// For each branch description, generates a sub-path with its own beats. A branch is
        /// forced to end when its EndingBudget is 1 or less or the maximum depth is reached;
        /// otherwise it must reach a decision point with its own BranchDescriptions so the
        /// budget can be distributed downward. Sub-path steps and branch options are parented
        /// onto the step at the fork point via StepBranches + AIStep.Branches.Options.
        /// </summary>
        /// <param name="parent">The phase result whose branch descriptions need expanding.</param>
        /// <param name="sharedPrompt">The shared story context prompt used for all phases.</param>
        /// <param name="allPhases">Accumulates all phases across the story.</param>
        /// <param name="allSteps">Accumulates all AIStep objects across the story.</param>
        /// <param name="usedNames">Tracks all beat names used so far (for dedup).</param>
        /// <param name="gameDef">The game definition for entity reference transformation.</param>
        /// <param name="depth">Current recursion depth (starts at 0).</param>
        /// <param name="parentThreadId">Thread ID shared by all branches at this fork level.</param>
        public static async Task ExpandBranches(StoryBeatGenerator.PhaseResult parent, string sharedPrompt,
            List<StoryBeatGenerator.PhaseResult> allPhases, List<AIStep> allSteps,
            HashSet<string> usedNames, AIGameDefinition gameDef, int depth, string parentThreadId,
            BranchTypeTracker branchTypes = null, Counter phaseCounter = null, List<AIStep> ancestorSteps = null)
        {
            if (parent.BranchDescriptions == null || parent.BranchDescriptions.Count == 0)
                return;

            // The top-level call creates the tracker and counter; recursive calls pass them down
            // so the whole tree shares one of each.
            branchTypes ??= new BranchTypeTracker();
            phaseCounter ??= new Counter();
            // Snapshot of every action step that comes before this fork, passed down into
            // each sub-branch's ConvertPhaseToSteps call as "priorSteps". Defaults to
            // everything generated so far.
            ancestorSteps ??= allSteps.ToList();

            // Extra branch descriptions beyond MaxBranches are dropped, along with any
            // EndingBudget they carried.
            var count = Math.Min(parent.BranchDescriptions.Count, MaxBranches);
            // Last throws if the parent has no PlayerAction beat, so callers must only pass phases
            // whose final fork is anchored on a PlayerAction.
            var parentBeatName = parent.Beats.Last(b => b.Type == BeatType.PlayerAction).Name;

            // A branch description with an EndingBudget greater than 1 is not allowed to end
            // while below MaxBranchDepth -- it must branch into further choices that carry its
            // endings (see forceEnding/needMoreBranches in the loop below).

            // Variety hints: track which BranchTypes have appeared so the branches at
            // each fork can be nudged toward an unexplored type. The tracker is shared
            // with any nested sub-branches spawned from inside this fork.
            var branchTypeBias = branchTypes.NeedsConversation
                ? "If this path branches, the branch type should be Conversation (outcome depends on how the player handles a dialog with a character). Make the final beat a conversation with a character whose outcome determines the branch.\n"
                : branchTypes.NeedsExplicit
                    ? "If this path branches, the branch type should be Explicit (player picks from a visual choice panel).\n"
                    : "";

            // Run up to MaxBranches (3) expansion tasks in parallel. Each task handles
            // generating a single branch's sub-path and its steps. allPhases and allSteps
            // are shared mutable state, so their updates are wrapped in brief locks.
            var branchTasks = new List<Task<BranchResult>>();

            for (var i = 0; i < count; i++)
            {
                var branchDesc = parent.BranchDescriptions[i];

                // Below MaxBranchDepth, a budget of 2 or more can never end; at depth 3 every
                // branch is forced to end regardless of budget. For example, budget 3 at depth 1
                // gives forceEnding false and needMoreBranches true.
                var forceEnding = branchDesc.EndingBudget <= 1 || depth >= MaxBranchDepth;

                // A branch with a budget of 2 or more, below the depth limit, must branch further.
                var needMoreBranches = branchDesc.EndingBudget >= 2 && depth < MaxBranchDepth;

                // The Guid suffix keeps thread ids unique even when two branches at the same depth
                // share a name.
                var threadId = $"Branch_{depth}_{branchDesc.Name}_{Guid.NewGuid():N}";
                LLMDefault.Instance.ForkThread(parentThreadId, threadId);

                // Build branch-specific prompt.
                var endingConstraint = forceEnding
                    ? "This path must end with a dramatic, satisfying conclusion that resolves the " +
                      "story threads built up along this path. Only the FINAL PlayerAction beat is the " +
                      "actual ending -- any beats before it are still building toward that ending and should NOT " +
                      "use finality/wrap-up language in their descriptions.\n"
                    : $"This path has an ending budget of {branchDesc.EndingBudget} and is not allowed to end yet. " +
                      "It should reach a meaningful choice point that " +
                      "branches the story further into genuinely different directions " +
                      "(set IsEnding=false and fill in the choice/branch fields). " +
                      $"Distribute those {branchDesc.EndingBudget} endings across the sub-branches via EndingBudget.\n";

                var nextDepth = depth + 1;
                var actLabel = forceEnding
                    ? $"ACT {nextDepth} (FINAL ACT): This is the last act of this story path. "
                    : $"ACT {nextDepth} (more acts follow): The story is still building. ";

                var pacingGuidance = forceEnding
                    ? "Bring the threads together and resolve with a satisfying ending that feels earned. " +
                      "Keep it tight -- use as few beats as the story needs. A single decisive beat is fine " +
                      "if the path is short; don't pad with filler. Only the final beat should read as " +
                      "the ending; earlier beats in this act should still feel like setup for that ending, not finales themselves.\n"
                    : "Develop consequences of the player's earlier choice, deepen character relationships, and " +
                      "introduce new complications. The story should feel like it's opening up, not closing down -- " +
                      "explore interesting directions this path makes possible. Avoid final wrap-up language and save " +
                      "ultimate resolutions for later acts. Use as few beats as the path needs -- a single beat between " +
                      "choices is fine if that's what the story calls for.\n";

                var branchPrompt = "At the choice point, the player chose: " + branchDesc.Name + " - " +
                                   branchDesc.Description + "\n" +
                                   actLabel + pacingGuidance +
                                   "Draw from the BranchingPossibilities in the story overview to give this " +
                                   "branch its own thematic direction. Different branches should explore different possibility threads.\n" +
                                   $"Now define {BranchMinBeats}-{BranchMaxBeats} beats for this branch path " +
                                   $"(at least {1} should be PlayerAction beats).\n" +
                                   endingConstraint +
                                   branchTypeBias +
                                   sharedPrompt;

                branchTasks.Add(GenerateSingleBranch(
                    branchDesc, branchPrompt, threadId, parentBeatName, parent.BranchType,
                    gameDef, ancestorSteps, usedNames,
                    forceEnding, needMoreBranches, phaseCounter));
            }

            // A failed branch yields null rather than throwing, so one failure does not cancel its
            // siblings; nulls are skipped below.
            var branchResults = await Task.WhenAll(branchTasks);

            // After all branches are generated in parallel, attach the results and start
            // sub-branch expansion for branches that succeeded. Sub-branch expansions are
            // started but NOT awaited yet so all sub-branch chains across the entire tree
            // run in parallel. We await them all after the loop.
            var subBranchTasks = new List<Task>();

            foreach (var result in branchResults)
            {
                if (result == null) continue;

                // allPhases and allSteps are shared with sibling and nested expansions that run
                // concurrently, so every mutation takes a lock on the list itself. Any other code
                // touching these lists while expansion runs must lock the same objects.
                lock (allPhases) allPhases.Add(result.Phase);
                lock (allSteps) allSteps.AddRange(result.Steps);

                // Parent every fork option directly onto the step at the fork point,
                // so it lives on the step's Branches block.
                AIStep forkStep;
                // The fork step is looked up by name after this branch's steps were appended. It
                // resolves to the first step with that name, so a duplicate name would parent the
                // option onto the earlier step. If no step matches, the option is silently not
                // attached, but the phase and steps are still recorded.
                lock (allSteps) forkStep = allSteps.FirstOrDefault(s => s.Name == parentBeatName);
                if (forkStep != null)
                {
                    // StepBranches is created lazily on the first result for this fork; later
                    // results reuse it. This runs sequentially inside the foreach, so the null
                    // check and the Options.Add do not race between siblings here.
                    var branches = forkStep.Branches ?? (forkStep.Branches = new StepBranches
                    {
                        StepName = forkStep.Name,
                        Type = parent.BranchType // Same branch type at this level
                    });

                    // BranchOption.UnlocksSteps holds the ROOT steps of the sub-branch.
                    branches.Options.Add(result.Option);
                }

                // Recursively expand if this branch has sub-decision points
                if (result.HasSubBranches)
                {
                    // Only branches that actually fork record their type, so a path that ends
                    // never counts toward the variety hints.
                    branchTypes.Record(result.Phase.BranchType);
                    // Each child gets its own ancestor list, this fork's ancestors plus this
                    // branch's steps, so sibling branches never see each other's steps as
                    // prerequisites.
                    var deeperAncestors = new List<AIStep>(ancestorSteps);
                    deeperAncestors.AddRange(result.Steps);
                    // The recursive call is started but not awaited here, so sub-trees of all
                    // siblings run concurrently and the method awaits them together below.
                    // Exceptions from any sub-tree surface at that final await.
                    subBranchTasks.Add(ExpandBranches(result.Phase, sharedPrompt, allPhases, allSteps, usedNames,
                        gameDef, depth + 1, result.ThreadId, branchTypes, phaseCounter, deeperAncestors));
                }
            }

            // Wait for all sub-branch chains across the entire tree to finish.
            if (subBranchTasks.Count > 0)
                await Task.WhenAll(subBranchTasks);
        }

        /// <summary>
        /// Defensive last-resort flip: if a fork with 2+ branching steps has no
        /// Explicit step (BranchType.Explicit), the last branching step in that
        /// fork is flipped to Explicit. Fallback mechanism when per-call prompting
        /// didn't produce an Explicit option on its own.
        /// </summary>
        public static void SafeFlipToExplicitIfNeeded(List<StoryBeat> beats)
        {
            var branchingBeats = beats.Where(b => b.IsBranchingStep).ToList();
            // With fewer than two branching steps there is nothing to diversify.
            if (branchingBeats.Count < 2)
                return;

            if (branchingBeats.Any(b => b.BranchType == BranchType.Explicit))
                return;

            // No Explicit step in this fork; flip the last branching step to Explicit.
            var lastConversation = branchingBeats.Last();
            // The log text assumes the flipped beat was Conversation; it may have been any
            // non-Explicit type.
            AIDebugLogger.Log($"<color=cyan>[StoryBeatGen] Branch diversity safety net: flipping '{lastConversation.Name}' from Conversation to Explicit</color>", AILogType.Warning);
            lastConversation.BranchType = BranchType.Explicit;
        }

        /// <summary>
        /// Generates a single branch path with its own beats and corresponding AIStep objects.
        /// Phases are generated with retry; if a branch fails after all retries, it's skipped (returns null).
        /// </summary>
        private static async Task<BranchResult> GenerateSingleBranch(
            StoryBeatGenerator.BranchDescription branchDesc, string branchPrompt, string threadId,
            string parentBeatName, BranchType parentBranchType,
            AIGameDefinition gameDef, List<AIStep> priorSteps, HashSet<string> usedNames,
            bool forceEnding, bool needMoreBranches, Counter phaseCounter)
        {
            // Generate the branch's own phase (with beats and sub-branch decision points)
            // Retries with error feedback are handled internally by GeneratePhase
            var path = await StoryBeatGenerator.GeneratePhase(
                branchPrompt, $"Generate Branch: {branchDesc.Name}", BranchMinBeats, BranchMaxBeats, needMoreBranches,
                forceEnding, branchDesc.EndingBudget, threadId);

            if (path == null)
            {
                AIDebugLogger.Log($"<color=red>[StoryBeatGen] Branch '{branchDesc.Name}' failed after all retries -- skipping</color>", AILogType.Error);
                return null;
            }

            path.BranchName = branchDesc.Name;
            path.ParentBeatName = parentBeatName;
            // Indexes are handed out in completion order across parallel branches, so they are
            // unique but not tree-ordered.
            path.PhaseIndex = phaseCounter.IncrementAndGet();

            List<AIStep> priorStepsSnapshot, steps;
            // Names of every PlayerAction beat in this branch's generated phase. Used to
            // decide whether a beat's prerequisite is internal to this path; beats without
            // such prerequisites are the roots of the branch.
            var branchActionNames = path.Beats.Where(b => b.Type == BeatType.PlayerAction)
                .Select(b => b.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A root is a PlayerAction whose prerequisites all lie outside this branch, either
            // directly or after mapping an event name to its action. The empty-string fallback
            // makes an unresolvable event count as external.
            var rootBeats = path.Beats.Where(b =>
                    b.Type == BeatType.PlayerAction &&
                    (b.RequiresSteps == null || !b.RequiresSteps.Any(r =>
                        branchActionNames.Contains(r) ||
                        branchActionNames.Contains(BeatPhaseAssembler.ResolveEventToAction(r, path.Beats, branchActionNames) ?? ""))))
                .ToHashSet();
            // Snapshot the prior steps under lock, since the list is shared with sibling branches
            lock (priorSteps) priorStepsSnapshot = priorSteps.ToList();
            steps = await StoryBeatGenerator.ConvertPhaseToSteps(path, gameDef, priorStepsSnapshot, usedNames, threadId);

            var rootNames = rootBeats.Select(b => b.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only roots that ConvertPhaseToSteps actually turned into steps are listed, so
            // UnlocksSteps may be empty if conversion renamed or dropped them.
            var subRootNames = steps.Where(s => rootNames.Contains(s.Name)).Select(s => s.Name).ToList();
            var branchOption = new BranchOption
            {
                Name = branchDesc.Name,
                Description = branchDesc.Description,
                UnlocksSteps = subRootNames
            };

            // At least two sub-descriptions and a set ChoiceDescription are required; a single
            // description is treated as not forking even when needMoreBranches was requested.
            var hasSubBranches = !forceEnding && path.BranchDescriptions?.Count >= 2
                                  && path.ChoiceDescription.IsSet();

            return new BranchResult { Phase = path, Steps = steps, Option = branchOption,
                                      HasSubBranches = hasSubBranches, ThreadId = threadId };
        }

        private class BranchResult
        {
            public StoryBeatGenerator.PhaseResult Phase;
            public List<AIStep> Steps;
            public BranchOption Option;
            public bool HasSubBranches;
            public string ThreadId;
        }
    }
}
