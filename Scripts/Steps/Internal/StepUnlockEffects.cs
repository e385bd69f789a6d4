using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using AILib;

namespace Steps.Internal
{
    // =================================================================
    // STEP UNLOCK EFFECTS
    //
    // Applies gameplay effects when a step changes state. When a step
    // unlocks, its custom verb is offered as a player action on the verb's
    // target. When a step completes, its onCompleted events run, and the
    // item grants, consumption and final-step transition are queued.
    // =================================================================
    public static class StepUnlockEffects
    {
        static bool isSubscribed = false;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        public static void Init()
        {
            // Subscription waits for room initialization; the null is passed through unchanged.
            RoomManager.RoomInitialized.RunIfOrWhenInitialized(null,Subscribe);
        }

        static void Subscribe()
        {
            // Subscribe can be reached more than once, so this guard keeps OnStepUnlocked from
            // being attached twice and firing twice per unlock.
            if (isSubscribed) return;
            GameplayStepsManager.StepUnlockedEvent += OnStepUnlocked;
            isSubscribed = true;
            // Steps already open before the subscription never raise StepUnlockedEvent, so they
            // are replayed here to get their custom actions.
            foreach (var step in GameplayStepsManager.OpenSteps)
            {
                OnStepUnlocked(step);
            }
        }

        // =================================================================
        // STEP UNLOCKED → add this step's custom verb to its target story
        // element as a player action, highlight it and notify listeners.
        // The action is added only once and is removed again when the step
        // completes. Steps whose target is not in the game are a no-op.
        // =================================================================
        static void OnStepUnlocked(AIStep step)
        {
            // A game definition is assumed to exist whenever a step unlocks; a null CurrentGame
            // would throw when the target is looked up.
            var gameDef = AIGameDefinition.CurrentGame;

            LogStepChange("Unlocked", step);

            AIVerb verb = step.Verb;
            if (verb is CustomVerb custom && TextUtils.IsSet(custom.Target))
            {
                var target = gameDef.GetStory(custom.Target);
                // The check by CustomVerbName keeps a replayed or repeated unlock from adding a
                // duplicate action. A target that is not in the game is skipped silently.
                if (target != null && !target.CustomPlayerActions.Any(x => x.CustomVerbName == custom.CustomVerbName))
                {
                    target.CustomPlayerActions.Add(custom);
                    // The definition is marked updated before the highlight and the change event,
                    // so listeners see the changed action list.
                    gameDef.MarkUpdated();
                    CustomActionHighlight.Apply(custom.Target, custom.CustomVerbName);
                    CustomPlayerActionsEvents.RaiseChanged();
                }
            }
        }

        // =================================================================
        // STEP COMPLETED → remove the step's custom action and run its
        // onCompleted events (filtered by the chosen branch). Then queue a
        // single item on GameFlow.ActionQueue that grants the pickup target
        // and the received items, consumes the consumed items and triggers
        // game completion for the final step.
        // =================================================================
        public static void QueueStepCompletionEffects(AIStep step, bool triggerCutscene = true)
        {
            // Completion is dropped entirely while the game is exiting, so neither the action
            // removal nor the events nor the items run.
            if (Singleton<GameManager>.Obj.Exiting) return;
            // The fast-forward flag is captured now, because it may have changed by the time the
            // queued work runs; the log text uses this captured value.
            bool fastForward = GameFlow.FastForward;

            // Stop the custom action when completing
            RemoveCustomAction(step);

            // Execute completion events for the step.
            var completionEvents = step.Events?
                .Where(e => e.Timing == AIEventTiming.OnStepCompleted && EventMatchesBranch(e, step))
                .ToList();
            LogStepChange("Completed", step, AIEventTiming.OnStepCompleted);

            // A null Events list gives a null list here, and the null-conditional Count comparison
            // then yields false, so nothing is queued.
            if (completionEvents?.Count > 0)
            {
                // Under fast-forward, re-enable it from the queue so it is
                // active when the queue reaches this step.
                if (fastForward)
                {
                    // This entry is enqueued before the completion events so that it runs ahead of
                    // them in the same queue.
                    GameFlow.ActionQueue.Enqueue(() =>
                    {
                        GameFlow.EnableFastForward();
                        return Cysharp.Threading.Tasks.UniTask.CompletedTask;
                    }, $"EnableFF:{step.Name}").Forget();
                }
                GameEvents.Internal.GameEventRunner.EnqueueEvents(
                    completionEvents, step, AIEventTiming.OnStepCompleted);
            }

            // Items handoff:
            // - a pickup verb grants its target to the player.
            // - step.ReceiveItems — items the step gives to the player.
            // - step.ConsumeItems — items the step consumes; removed from the game.
            // Grants, consumes and the final-step transition run as one queue item.
            var pickUpTarget = (step.Verb as PickUpVerb)?.Target;
            // The queue item is created only when at least one handoff or the final-step
            // transition applies, which avoids empty queue entries.
            if ((step.ReceiveItems?.Count > 0)
                || (step.ConsumeItems?.Count > 0)
                || step.IsFinalStep
                || TextUtils.IsSet(pickUpTarget))
            {
                // Grants, consumes and game completion run in this order inside one queue item, so
                // game completion always comes after that step's inventory changes.
                GameFlow.ActionQueue.Enqueue(() =>
                {
                    // The exit check is repeated because the game may start exiting between
                    // enqueueing and running.
                    if (Singleton<GameManager>.Obj.Exiting) return Cysharp.Threading.Tasks.UniTask.CompletedTask;
                    var player = Singleton<RoomManager>.Obj.Player;
                    var log = GameConfig.Obj.DebugOpts.Events;
                    if (TextUtils.IsSet(pickUpTarget))
                    {
                        // An item already in the inventory is not transferred again, and no pickup
                        // event is raised for it. A null Inventory counts as not containing the
                        // item.
                        if (player.Inventory?.Contains(pickUpTarget) != true)
                        {
                            if (log) Debug.Log($"<color=#88aaff>[Steps]</color> Granting pickup target '{pickUpTarget}' from '{step.Name}'{(fastForward ? " [FF]" : "")}");
                            // A null source is passed to TransferItem for the grant.
                            Singleton<GameManager>.Obj.TransferItem(pickUpTarget, null, player.Name);
                            // A synthetic pickup verb is raised so listeners react as if the
                            // player had picked the item up.
                            GameFlow.TriggerVerbPerformedEvent(new PickUpVerb { Target = pickUpTarget });
                        }
                    }
                    foreach (var item in step.ReceiveItems ?? Enumerable.Empty<string>())
                    {
                        if (TextUtils.IsSet(item) && player.Inventory?.Contains(item) != true)
                        {
                            if (log) Debug.Log($"<color=#88aaff>[Steps]</color> Granting '{item}' from '{step.Name}'{(fastForward ? " [FF]" : "")}");
                            Singleton<GameManager>.Obj.TransferItem(item, null, player.Name);
                            GameFlow.TriggerVerbPerformedEvent(new PickUpVerb { Target = item });
                        }
                    }
                    // Consume items: remove them from the player's inventory
                    // and from the object holding them, and hide them.
                    foreach (var item in step.ConsumeItems ?? Enumerable.Empty<string>())
                    {
                        // Unset names are skipped. Consuming an item the player does not hold
                        // still removes it from its holder and hides it.
                        if (TextUtils.IsSet(item))
                        {
                            if (log) Debug.Log($"<color=#88aaff>[Steps]</color> Consuming '{item}' from '{step.Name}'{(fastForward ? " [FF]" : "")}");
                            ConsumeFromGame(item);
                        }
                    }
                    // Perform final step transition
                    if (step.IsFinalStep)
                    {
                        GameFlow.TriggerGameCompletionEvent();
                    }
                    return Cysharp.Threading.Tasks.UniTask.CompletedTask;
                }, $"Give/consume items for '{step.Name}'").Forget();
            }
        }

        // Removes an item from the game: takes it out of the player's
        // inventory and out of the inventory of the object whose story says
        // it holds the item, releases any target reservation on it and hides
        // its object.
        static void ConsumeFromGame(string itemName)
        {
            var player = Singleton<RoomManager>.Obj.Player;
            // A null inventory counts as not holding the item.
            if (player.Inventory?.Contains(itemName) ?? false)
            {
                player.RemoveItem(itemName);
            }

            var story = AIGameDefinition.CurrentGame.GetElement(itemName)?.Story as AIStoryObject;
            // The holder comes from the item's story data rather than a scene search. Nothing is
            // removed when that name is unset or has no registered object.
            if (story != null && TextUtils.IsSet(story.InInventoryOfCharacterOrObject)
                && Singleton<GameManager>.Obj.NameToObject.TryGetValue(story.InInventoryOfCharacterOrObject, out var holder))
            {
                holder.RemoveItem(itemName);
            }

            // Disable the actual mesh so it stops rendering.
            if (Singleton<GameManager>.Obj.NameToObject.TryGetValue(itemName, out var dreamObj))
            {
                // Any target reservation on the object is evicted before it is deactivated, so
                // nothing stays reserved on an inactive object.
                TargetReservations.ForceEvict(dreamObj);
                dreamObj.Placed = false;
                dreamObj.gameObject.SetActive(false);
            }
            GameEvents.Internal.GameEventRunner.Log($"Consumed '{itemName}' from game");
        }

        // Removes the current step's custom action from its target story element.
        static void RemoveCustomAction(AIStep step)
        {
            AIStoryElementBase target;

            var verb = step.Verb;
            if (verb is CustomVerb custom && TextUtils.IsSet(custom.Target))
            {
                target = AIGameDefinition.CurrentGame.GetStory(custom.Target);
                if (target == null) return;
                // Nothing is marked updated, highlighted or raised when no action with this verb
                // name was present.
                if (target.CustomPlayerActions.RemoveAll(x => x.CustomVerbName == custom.CustomVerbName) == 0) return;
            }
            else return;

            AIGameDefinition.CurrentGame.MarkUpdated();
            // The highlight is removed only when the target has no custom actions left.
            CustomActionHighlight.RemoveIfNoCustomActions(custom.Target);
            CustomPlayerActionsEvents.RaiseChanged();
        }

        static bool EventMatchesBranch(AIGameEvent evt, AIStep step)
        {
            if (!TextUtils.IsSet(evt.RequiresBranch)) return true; // unconditional
            // An event that requires a branch is skipped when the step has no branch data.
            if (step.Branches == null) return false; // branched event but no branch data
            return step.Branches.ChosenBranch == evt.RequiresBranch;
        }

        static void LogStepChange(string action, AIStep step, AIEventTiming? timing = null)
        {
            // The summary is built only when event debug logging is on, which avoids the string
            // work otherwise.
            if (!GameConfig.Obj.DebugOpts.Events) return;
            var parts = new System.Collections.Generic.List<string>();
            var target = step.Verb?.GetTarget();
            if (step.Verb != null) parts.Add($"verb: {step.Verb.VerbName}{(TextUtils.IsSet(target) ? "(" + target + ")" : "")}");
            if (step.Events?.Count > 0)
            {
                // With a timing given, only that timing's events are listed; without one, both
                // onAvailable and onCompleted are listed.
                if (timing != null)
                {
                    var names = step.Events.Where(e => e.Timing == timing.Value).Select(e => e.EventType.ToString()).ToList();
                    if (names.Count > 0) parts.Add($"events: [{names.CommaList()}]");
                }
                else
                {
                    var avail = step.Events.Where(e => e.Timing == AIEventTiming.OnStepAvailable).Select(e => e.EventType.ToString()).ToList();
                    var done = step.Events.Where(e => e.Timing == AIEventTiming.OnStepCompleted).Select(e => e.EventType.ToString()).ToList();
                    if (avail.Count > 0) parts.Add($"onAvailable: [{avail.CommaList()}]");
                    if (done.Count > 0) parts.Add($"onCompleted: [{done.CommaList()}]");
                }
            }
            if (step.ReceiveItems?.Count > 0) parts.Add($"gives: [{step.ReceiveItems.CommaList()}]");
            if (step.ConsumeItems?.Count > 0) parts.Add($"consumes: [{step.ConsumeItems.CommaList()}]");
            if (step.IsFinalStep) parts.Add("FINAL STEP");
            var suffix = parts.Count > 0 ? " — " + string.Join(", ", parts) : "";
            var ff = GameFlow.FastForward ? " <color=orange>[FF]</color>" : "";
            Debug.Log($"<color=#88aaff>[Steps]</color> {action}: '<b>{step.Name}</b>'{suffix}{ff}");
        }
    }
}
