using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using GameEvents.Internal;
using UnityEngine;
using UnityEngine.UIElements;

namespace StoryGraph.Internal
{
    internal static class StepContextMenu
    {
        private static VisualElement current;

        public static void Show(VisualElement parent, string stepName, Vector2 position, System.Action onCompleted)
        {
            // Only one menu exists at a time; opening another closes the previous one.
            Hide();

            current = new VisualElement();
            current.AddToClassList("sg-context-menu");
            current.style.position = Position.Absolute;
            current.style.left = position.x;
            current.style.top = position.y;
            // Stops the click that opens an item from reaching parent handlers, for example one
            // that would close the menu first.
            current.RegisterCallback<PointerDownEvent>(e => e.StopPropagation());

            AddItem("Complete Through Step", () =>
            {
                Hide();
                CompleteStepsAsync(parent, stepName, true, onCompleted).Forget();
            });

            AddItem("Complete Up To Step", () =>
            {
                Hide();
                CompleteStepsAsync(parent, stepName, false, onCompleted).Forget();
            });

            parent.Add(current);
        }

        public static void Hide()
        {
            current?.RemoveFromHierarchy();
            current = null;
        }

        private static void AddItem(string text, System.Action action)
        {
            var item = new Label(text);
            item.AddToClassList("sg-context-item");
            item.RegisterCallback<ClickEvent>(_ => action());
            current.Add(item);
        }

        private static async UniTaskVoid CompleteStepsAsync(VisualElement parent, string stepName,
            bool includeTarget, System.Action onCompleted)
        {
            var allSteps = AIGameDefinition.CurrentGame?.Steps;
            var target = allSteps?.FirstOrDefault(s => s.Name == stepName);
            if (target == null) return;

            // A conversation choice cannot be fast-forwarded, so this case is refused with a toast
            // instead of completing part of the chain.
            if (includeTarget && HasUnresolvedConversationBranch(target))
            {
                ShowToast(parent, "Cannot complete through a step that requires a conversation choice.");
                return;
            }

            // If the target has an unresolved explicit branch, it is not fast-forwarded:
            // its prerequisites are completed first, then the target is completed normally
            // so the user can see and choose the branch.
            bool targetHasExplicitBranch = includeTarget && HasUnresolvedExplicitBranch(target);

            var prereqs = StepCompleter.GetStepAndPrerequisites(allSteps, target, includeTarget);

            if (targetHasExplicitBranch)
            {
                // Don't fast-forward through the target — remove it from prereqs
                prereqs.Remove(target);
            }

            // If all prereqs are already complete, nothing to do
            bool allPrereqsComplete = prereqs.All(s => s.Complete);
            // When the target keeps an explicit branch, it still has to be completed normally even
            // if every prerequisite is already done.
            if (allPrereqsComplete && !targetHasExplicitBranch)
            {
                Debug.Log($"[StoryGraph] '{stepName}' already complete.");
                return;
            }

            // Complete the prerequisites first
            await StepCompleter.FastForwardSteps(prereqs, forceAll: true,
                exemptStepName: includeTarget ? null : stepName);
            // Runs after the prerequisites so the graph refreshes before the target's own
            // completion, which may wait for a branch choice.
            onCompleted?.Invoke();

            // If the target has an explicit branch, complete it normally so the
            // user gets the standard branch action.
            if (targetHasExplicitBranch)
            {
                // Disable FF mode that FastForwardSteps may have entered
                GameFlow.ActionQueue.Enqueue(() =>
                {
                    GameFlow.DisableFastForward();
                    return UniTask.CompletedTask;
                }, "DisableFF:BranchTarget").Forget();

                // Fire immediate events first so the user sees them
                var informEvents = target.Events?.Where(e => e.Timing == AIEventTiming.Immediate).ToList();
                if (informEvents?.Count > 0)
                    GameEventRunner.EnqueueEvents(informEvents, target);

                // Now do the normal completion
                await StepCompleter.Complete(target, overrideCheck: false);
                onCompleted?.Invoke();
            }
        }

        /// <summary>
        /// True only when options exist, the type is EXPLICIT and no branch has been chosen; a null
        /// Branches or Options yields false.
        /// </summary>
        private static bool HasUnresolvedExplicitBranch(AIStep step) =>
            step.Branches?.Options?.Count > 0
            && step.Branches.Type == BranchType.Explicit
            && !step.Branches.HasChosenBranch;

        private static bool HasUnresolvedConversationBranch(AIStep step) =>
            step.Branches?.Options?.Count > 0
            && step.Branches.Type == BranchType.Conversation
            && !step.Branches.HasChosenBranch;

        private static void ShowToast(VisualElement parent, string message)
        {
            var toast = new Label(message);
            toast.AddToClassList("sg-toast");
            parent.Add(toast);

            // The toast removes itself after 4 seconds.
            toast.schedule.Execute(() => toast.RemoveFromHierarchy()).ExecuteLater(4000);
            Debug.LogWarning($"[StoryGraph] {message}");
        }
    }
}
