using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using SwitchboardConfigExtensions = PelnoRo.SwitchboardConfigExtensions;

namespace GameEditor.Internal
{
    /// <summary>
    /// Editor-side orchestration for regenerating the story branches that follow a choice step.
    /// When the session was opened from play and the player has already played through the
    /// choice, a warning is shown first; after a successful regen in that case all runtime
    /// state is reset and the editor closes back to the library.
    /// </summary>
    internal static class StoryRegenOrchestrator
    {
        /// <summary>
        /// Regen from a choice step's current options.
        /// Confirms once (no retype step — empty <c>RegenField</c> list), picks a tier,
        /// spends coins, then runs StoryBranchRegenerator under a synchronous ActiveQualityLevel override.
        /// Returns true when the regen completed.
        /// </summary>
        public static async UniTask<bool> Run(EditSession session, AIStep choiceStep, VisualElement modalHost)
        {
            // Fewer than two options is not a real choice, so nothing runs and no coins are spent.
            if (choiceStep?.Branches?.Options == null || choiceStep.Branches.Options.Count < 2)
            {
                return false;
            }
            // The options are copied before any awaits so the regenerator gets the list as it
            // stood when the call started.
            var editedOptions = choiceStep.Branches.Options.ToList();

            bool playedThrough = session.ReturnContext == ReturnContext.InPlay
                && IsPlayedThrough(session.Game, choiceStep);
            if (playedThrough)
            {
                bool proceed = await PopupUI.YesNo(
                    "Regenerating will discard your current playthrough — you'll return to the "
                    + "library and can start over from this choice point. Continue?",
                    "Reset playthrough?",
                    null,
                    null,
                    "Reset and Regenerate",
                    "Cancel");
                if (!proceed)
                {
                    return false;
                }
            }

            // An empty field list means the modal only asks for a tier and shows the cost.
            var result = await RegenWithCostModal.Show(
                modalHost,
                "Regenerate from this choice",
                new List<RegenField>(),
                SwitchboardConfigExtensions.ActiveQualityLevel,
                tier => RegenCostController.ComputeCost(tier, DisplayCategory.CutscenePic));
            if (!result.Confirmed)
            {
                return false;
            }

            // Coins are spent only after confirmation and before generation, so a failure beyond
            // this point has already charged the player.
            if (!await RegenCostController.SpendForRegen(DisplayCategory.CutscenePic, result.Tier))
            {
                return false;
            }

            try
            {
                // The override must wrap the whole awaited call; leaving the scope restores the
                // earlier tier even when the call throws.
                using (TierOverrideScope.Push(result.Tier))
                {
                    await LanriNia.StoryBranchRegenerator.RegenerateFrom(session.Game, choiceStep, editedOptions);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[StoryRegen] Regeneration failed: {e}");
                await PopupUI.PopupOk(
                    "The story regeneration failed. Your coins were spent but the change couldn't be applied. Please try again.",
                    "Regeneration failed");
                return false;
            }

            // Played-through in-play sessions need their runtime state reset before dropping back to the library.
            if (playedThrough)
            {
                // This runs only after a successful regen, and only when the player was warned
                // that the choice had been played through.
                ResetRuntimeStateForFreshStart(session.Game);
                Singleton<GameEditorUI>.Obj?.CloseToLibrary();
            }
            return true;
        }

        /// <summary>
        /// True iff the player has actually experienced this choice — either a branch has
        /// already been chosen, or any step reachable downstream from the choice step has been
        /// visited (<c>Complete</c>).
        /// <para>
        /// Walk downstream via RequiresSteps so chosen and completed-downstream both count as
        /// "played through."
        /// </para>
        /// </summary>
        public static bool IsPlayedThrough(AIGameDefinition game, AIStep choiceStep)
        {
            if (choiceStep.Branches?.HasChosenBranch ?? false)
            {
                return true;
            }
            var downstreamNames = ComputeDownstreamNames(game.Steps, choiceStep.Name);
            // The root is excluded from the downstream set, so the choice step's own Complete flag
            // does not count here.
            return game.Steps.Any(s => downstreamNames.Contains(s.Name) && s.Complete);
        }

        /// <summary>
        /// Names of every step that lists rootName in its <c>RequiresSteps</c> graph
        /// (transitively). Excludes the root itself.
        /// </summary>
        private static HashSet<string> ComputeDownstreamNames(List<AIStep> steps, string rootName)
        {
            // Build forward adjacency: parentName -> [childNames].
            var children = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in steps)
            {
                if (s.RequiresSteps == null) continue;
                foreach (var req in s.RequiresSteps)
                {
                    if (!children.TryGetValue(req, out var list))
                    {
                        children[req] = list = new List<string>();
                    }
                    list.Add(s.Name);
                }
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var queue = new Queue<string>();
            queue.Enqueue(rootName);
            while (queue.Count > 0)
            {
                var cur = queue.Dequeue();
                if (!children.TryGetValue(cur, out var kids)) continue;
                foreach (var kid in kids)
                {
                    // The seen set stops cycles in the requirement graph from looping forever.
                    if (seen.Add(kid))
                    {
                        queue.Enqueue(kid);
                    }
                }
            }
            return seen;
        }

        /// <summary>
        /// Wipe per-session runtime markers (Complete, Open, ChosenBranch) on every step so the
        /// library picks up a "fresh start" view when the orchestrator closes back to it.
        /// </summary>
        private static void ResetRuntimeStateForFreshStart(AIGameDefinition game)
        {
            if (game?.Steps == null) return;
            foreach (var s in game.Steps)
            {
                s.Complete = false;
                s.Open = false;
                if (s.Branches != null)
                {
                    s.Branches.ChosenBranch = null;
                }
            }
        }
    }

    /// <summary>
    /// RAII helper for temporarily overriding <see cref="SwitchboardConfigExtensions.ActiveQualityLevel"/>
    /// for the duration of an edit-model call. Re-applies the AIManager switchboard config on enter and
    /// exit so the underlying generator picks up the new tier.
    ///
    /// Usage: <c>using (TierOverrideScope.Push(tier)) { await LanriNia.StoryBranchRegenerator.RegenerateFrom(...); }</c>
    /// </summary>
    internal readonly struct TierOverrideScope : IDisposable
    {
        private readonly GenerationQuality previous;
        private readonly bool didChange;

        public static TierOverrideScope Push(GenerationQuality tier)
        {
            var previous = SwitchboardConfigExtensions.ActiveQualityLevel;
            // When the tier is unchanged, the config is neither reapplied nor restored.
            if (previous == tier)
            {
                return new TierOverrideScope(previous, didChange: false);
            }
            SwitchboardConfigExtensions.ActiveQualityLevel = tier;
            // The generator reads the tier from the reapplied config, so setting the value alone
            // is not enough.
            Singleton<AIManager>.Obj?.ReapplySwitchboardConfig();
            return new TierOverrideScope(previous, didChange: true);
        }

        private TierOverrideScope(GenerationQuality prev, bool didChange)
        {
            previous = prev;
            this.didChange = didChange;
        }

        public void Dispose()
        {
            // A default-constructed scope has didChange false, so disposing it does nothing.
            if (!didChange) return;
            SwitchboardConfigExtensions.ActiveQualityLevel = previous;
            Singleton<AIManager>.Obj?.ReapplySwitchboardConfig();
        }
    }
}
