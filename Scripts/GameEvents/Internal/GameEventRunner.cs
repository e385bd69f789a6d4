/*
 * Runs story events one at a time through the shared GameFlow action queue and owns the UI and
 * Escape state around them. EnqueueEvents filters the events and queues each as its own entry.
 * When an entry runs, RunSingleEvent claims exclusive UI if it is not already held, plays any
 * attached narration with or before the event, and dispatches the event to its type's handler.
 * Afterwards it clears speech, cutscene and interaction UI. The claim stays held across
 * consecutive events and is released when the queue reports idle or when Cleanup runs. While the
 * queue executes, Escape offers a popup that can switch on fast-forward.
 */
using System.Collections.Generic;
using System.Linq;
using LanriNia;
using Cysharp.Threading.Tasks;
using Gameplay.GameFramework;
using UnityEngine;
using AILib;

namespace GameEvents.Internal
{
    public static class GameEventRunner
    {
        // Exclusive UI claim: held while events run
        static readonly object exclusiveLock = new();
        /// <summary>
        /// Release callback returned by ClaimExclusiveUI. Null means no claim is held, which
        /// EnsureExclusiveClaim and ReleaseExclusiveControl both rely on.
        /// </summary>
        static System.Action releaseExclusiveClaim;

        // Escape handler identity token for Register/Unregister
        static readonly object escapeOwner = new();

        // Guards against opening the popup again if Escape is pressed while it is open.
        static bool skipPopupOpen;

        /// <summary>
        /// Runs once, before the class is first used, and subscribes to queue busy changes, so idle
        /// notifications release the claim without any caller wiring them up.
        /// </summary>
        static GameEventRunner()
        {
            GameFlow.ActionQueue.BusyChanged += OnActionQueueBusyChanged;
        }

        private static void OnActionQueueBusyChanged(bool busy)
        {
            Log(busy
                ? "ActionQueue became busy (executing or queued work)"
                : "ActionQueue idle (no pending actions)");

            // Only the switch to idle matters; becoming busy leaves the claim to whichever event
            // runs first.
            if (busy)
                return;

            ReleaseExclusiveControl();
        }

        /// <summary>
        /// Registers an escape handler. Escape shows the skip popup while the action queue
        /// is executing; otherwise the handler is dormant.
        /// </summary>
        public static void RegisterEscapeHandler()
        {
            // canHandle is checked per press. The handler applies only while the queue is
            // executing and no skip popup is already showing; otherwise it does not take the
            // press.
            EscapeHandler.Register(
                priority: EscapeHandler.Priority.StoryRunner,
                canHandle: () => GameFlow.ActionQueue.IsExecuting && !skipPopupOpen,
                onPress: OfferSkipEvent,
                owner: escapeOwner);
        }

        public static void UnregisterEscapeHandler()
        {
            EscapeHandler.Unregister(escapeOwner);
        }

        /// <summary>
        /// Called by the escape handler. Shows a confirmation popup while story work is active.
        /// </summary>
        public static void OfferSkipEvent()
        {
            // Set synchronously, before the popup opens, so a second Escape press fails canHandle
            // at once instead of stacking another popup.
            skipPopupOpen = true;
            OfferSkipEventAsync().Forget();
        }

        private static async UniTaskVoid OfferSkipEventAsync()
        {
            bool skip = await UIInterface.Popup.Invoke(
                "Skip events?",
                "Skip Events",
                null,
                null,
                "Yes",
                "No");

            // Cleared on either answer so Escape can offer the popup again. A true result turns on
            // fast-forward; a false one changes nothing else.
            skipPopupOpen = false;

            if (skip)
                GameFlow.EnableFastForward();
        }

        /// <summary>
        /// Enqueues events into the shared ActionQueue. Each event becomes its own entry
        /// so escape can detect mid-execution cancellation at any granularity.
        /// </summary>
        /// <param name="timing">Whether events run with the step start (animate in) or
        /// step completion (animate out). Null for cross-step events fired manually, which
        /// don't correspond to a specific animation phase.
        /// </param>
        public static void EnqueueEvents(IEnumerable<AIGameEvent> events, AIStep contextStep = null, AIEventTiming? timing = null)
        {
            if (events == null)
                return;

            // Null entries and events of type None are dropped. If nothing remains, nothing is
            // logged or queued.
            var list = events.Where(e => e != null && e.EventType != AIGameEventType.None).ToList();

            if (list.Count == 0)
                return;

            string source = contextStep != null ? $"'{contextStep.Name}'" : "opening";
            var eventLines = list.Select(e => "  - " + DescribeEvent(e));
            Log($"Queued {list.Count} events for {source}{TimingLabel(timing)}:\n{string.Join("\n", eventLines)}");

            foreach (var evt in list)
            {
                // Each event gets its own queue entry, labelled by EventLabel. evt is a new
                // variable on each foreach pass, so each lambda runs its own event. The returned
                // task is discarded, so this method does not wait for any event to run.
                GameFlow.ActionQueue.Enqueue(
                    () => RunSingleEvent(evt, contextStep, timing),
                    EventLabel(evt)
                ).Forget();
            }
        }

        public static void EnableFastForward()
        {
            GameFlow.EnableFastForward();
        }

        /// <summary>
        /// Unlike EnableFastForward, this also releases the exclusive claim and closes speech,
        /// cutscene and interaction UI immediately.
        /// </summary>
        public static void TriggerFastForward()
        {
            GameFlow.EnableFastForward();
            Cleanup();
        }

        private static async UniTask RunSingleEvent(AIGameEvent evt, AIStep contextStep, AIEventTiming? timing = null)
        {
            // Claimed lazily by the first event that runs. Later events reuse the held claim until
            // the queue goes idle.
            EnsureExclusiveClaim();

            try
            {
                string stepLabel = contextStep != null ? $" from '{contextStep.Name}'" : "";
                Log($"Running: {DescribeEvent(evt)}{stepLabel}{TimingLabel(timing)}");
                await UniTaskBridge.Track(ExecuteEvent(evt, contextStep), $"Event: {evt.EventType}");
                Log($"Finished: {DescribeEvent(evt)}{stepLabel}{TimingLabel(timing)}");
            }
            catch (System.Exception ex)
            {
                // Logged here and rethrown so the failure still propagates to the queue entry,
                // while the finally block below clears UI either way.
                Debug.LogError($"[Events] Event failed (before cleanup): {DescribeEvent(evt)}. Exception: {ex.Message}\n{ex.StackTrace}");
                throw;
            }
            finally
            {
                // Runs after every event, whether it succeeded or threw, so a speech bubble,
                // cutscene player or interaction target left by one event does not carry into the
                // next.
                CleanupAfterEachEvent();
            }
        }

        private static async UniTask ExecuteEvent(AIGameEvent evt, AIStep contextStep = null)
        {
            // Narration events speak through HandleNarration; this branch covers narration text
            // attached to any other type. Example: a DestroyObject with narration text narrates
            // and destroys at the same time, while a Soliloquy finishes the narration before its
            // character speaks.
            if (evt.EventType != AIGameEventType.Narration && evt.NarrationText.IsSet())
            {
                if (IsSpeakingEvent(evt.EventType))
                {
                    await NarrationHandler.SpeakNarration(evt.NarrationText);
                    await DispatchEvent(evt, contextStep);
                }
                else
                {
                    await UniTask.WhenAll(
                        NarrationHandler.SpeakNarration(evt.NarrationText),
                        DispatchEvent(evt, contextStep)
                    );
                }
                return;
            }

            await DispatchEvent(evt, contextStep);
        }

        private static bool IsSpeakingEvent(AIGameEventType type) =>
            type == AIGameEventType.ScriptedConversation || type == AIGameEventType.Soliloquy;

        /// <summary>
        /// Maps each event type to its handler and awaits it. Types without a case, such as None,
        /// complete at once and do nothing.
        /// </summary>
        private static async UniTask DispatchEvent(AIGameEvent evt, AIStep contextStep = null)
        {
            switch (evt.EventType)
            {
                case AIGameEventType.Narration:
                    await NarrationHandler.HandleNarration(evt);
                    break;
                case AIGameEventType.CharacterEntrance:
                    await CharacterEntranceHandler.HandleEntrance(evt);
                    break;
                case AIGameEventType.CharacterExit:
                    await CharacterExitHandler.HandleExit(evt);
                    break;
                case AIGameEventType.CharacterDeath:
                    await CharacterDeathHandler.HandleDeath(evt);
                    break;
                case AIGameEventType.Cutscene:
                    await CutsceneHandler.HandleCutscene(evt, contextStep);
                    break;
                case AIGameEventType.Soliloquy:
                    await SoliloquyHandler.HandleSoliloquy(evt);
                    break;
                case AIGameEventType.ScriptedConversation:
                    await ScriptedConversationHandler.HandleScriptedConversation(evt);
                    break;
                case AIGameEventType.CharacterInteraction:
                    await CharacterInteractionHandler.HandleInteraction(evt);
                    break;
                case AIGameEventType.ApplyEffect:
                    await VisualEffectHandler.HandleApplyEffect(evt);
                    break;
                case AIGameEventType.RemoveEffect:
                    await VisualEffectHandler.HandleRemoveEffect(evt);
                    break;
                case AIGameEventType.ApplyRoomEffect:
                    await RoomEffectHandler.HandleApplyEffect(evt);
                    break;
                case AIGameEventType.RemoveRoomEffect:
                    await RoomEffectHandler.HandleRemoveEffect(evt);
                    break;
                case AIGameEventType.ObjectInteraction:
                    await ObjectInteractionHandler.HandleInteraction(evt);
                    break;
                case AIGameEventType.ChangeObjectState:
                    await ChangeStateHandler.HandleChangeState(evt);
                    break;
                case AIGameEventType.DestroyObject:
                    await DestroyObjectHandler.HandleDestroyObject(evt);
                    break;
            }
        }

        /// <summary>
        /// Public reset that drops the exclusive claim and closes event UI without waiting for the
        /// queue to go idle.
        /// </summary>
        public static void Cleanup()
        {
            ReleaseExclusiveControl();
            CleanupAfterEachEvent();
        }

        /// <summary>
        /// Closes the speech display and cutscene player and clears the interact target. UI hooks
        /// that are null are skipped by the null-conditional calls.
        /// </summary>
        private static void CleanupAfterEachEvent()
        {
            UIInterface.SpeechDisplay?.Exit();
            UIInterface.CloseCutscenePlayer?.Invoke();
            GameState.SetInteractTarget(null);
        }

        private static void EnsureExclusiveClaim()
        {
            if (releaseExclusiveClaim != null)
                return;

            // If no claim hook is set, the field stays null and the next event tries to claim
            // again.
            releaseExclusiveClaim = UIInterface.ClaimExclusiveUI?.Invoke(exclusiveLock);
        }

        public static void Log(string message)
        {
            // Does nothing unless the Events debug option is on. Output carries an [FF] tag while
            // fast-forward is active and the real time since startup to two decimals, e.g.
            // [rt=12.34s].
            if (!GameConfig.Obj.DebugOpts.Events)
                return;

            string ffTag = GameFlow.FastForward ? " <color=orange>[FF]</color>" : "";
            Debug.Log($"<color=#ADD8E6>[Events]</color> {message}{ffTag}  <color=#666666>[rt={Time.realtimeSinceStartup:F2}s]</color>");
        }

        /// <summary>
        /// Null timing and any unlisted value add no suffix.
        /// </summary>
        private static string TimingLabel(AIEventTiming? timing) => timing switch
        {
            AIEventTiming.OnStepAvailable => " (start)",
            AIEventTiming.OnStepCompleted => " (completion)",
            _ => "",
        };

        /// <summary>
        /// Short label for the action queue entry, with text cut to 30 characters; DescribeEvent
        /// gives the longer log form. Cutscenes show the target when it is set, otherwise the
        /// description.
        /// </summary>
        private static string EventLabel(AIGameEvent evt)
        {
            return evt.EventType switch
            {
                AIGameEventType.Narration => $"Narration: \"{evt.NarrationText?.Truncate(30)}\"",
                AIGameEventType.CharacterEntrance => $"Entrance: {evt.Target}",
                AIGameEventType.CharacterExit => $"Exit: {evt.Target}",
                AIGameEventType.CharacterDeath => $"Death: {evt.Target}",
                AIGameEventType.Cutscene => $"Cutscene: {(evt.Target.IsSet() ? evt.Target.ToString() : evt.Description?.Truncate(30))}",
                AIGameEventType.Soliloquy => $"Soliloquy: {evt.Target}",
                AIGameEventType.ScriptedConversation => $"Conversation: {evt.Target} → {evt.SecondaryTarget}",
                AIGameEventType.CharacterInteraction => $"Interaction: {evt.Target} {evt.InteractionType} → {evt.SecondaryTarget}",
                AIGameEventType.ApplyEffect => $"ApplyEffect: {evt.EffectType} on {evt.Target}{(evt.EffectDurationSeconds > 0f ? $" ({evt.EffectDurationSeconds:0.##}s)" : "")}",
                AIGameEventType.RemoveEffect => $"RemoveEffect: {evt.EffectType} on {evt.Target}",
                AIGameEventType.ApplyRoomEffect => $"ApplyRoomEffect: {evt.RoomEffectType}",
                AIGameEventType.RemoveRoomEffect => $"RemoveRoomEffect: {evt.RoomEffectType}",
                AIGameEventType.ObjectInteraction => $"Interaction: {evt.Target} → {evt.TargetObject}",
                AIGameEventType.ChangeObjectState => $"ChangeState: {evt.Target}",
                AIGameEventType.DestroyObject => $"DestroyObject: {evt.Target} ({evt.EffectType})",
                _ => $"Event: {evt.EventType}"
            };
        }

        /// <summary>
        /// Log-only description with longer truncation (50 to 60 characters) and extra detail such
        /// as entrance source, line count or state text. Unlisted types fall back to type and
        /// target.
        /// </summary>
        private static string DescribeEvent(AIGameEvent evt)
        {
            return evt.EventType switch
            {
                AIGameEventType.Narration => $"Narration: \"{evt.NarrationText?.Truncate(60)}\"",
                AIGameEventType.CharacterEntrance => $"Entrance: '{evt.Target}'{(evt.EntranceObject.IsSet() ? $" from '{evt.EntranceObject}'" : " via door")}",
                AIGameEventType.CharacterExit => $"Exit: '{evt.Target}'",
                AIGameEventType.CharacterDeath => $"Death: '{evt.Target}' — {evt.Description?.Truncate(50)}",
                AIGameEventType.Cutscene => $"Cutscene: target='{evt.Target}', desc='{evt.Description?.Truncate(60)}', hasData={evt.CutsceneData != null}",
                AIGameEventType.Soliloquy => $"Soliloquy: '{evt.Target}' says \"{evt.SoliloquyLine?.Truncate(50)}\" ({evt.SoliloquyStyle})",
                AIGameEventType.ScriptedConversation => $"Conversation: '{evt.Target}' → '{evt.SecondaryTarget}', {evt.DialogLines?.Count ?? 0} lines",
                AIGameEventType.CharacterInteraction => $"Interaction: '{evt.Target}' {evt.InteractionType} '{evt.SecondaryTarget}'",
                AIGameEventType.ApplyEffect => $"ApplyEffect: {evt.EffectType} on '{evt.Target}'{(evt.EffectDurationSeconds > 0f ? $" ({evt.EffectDurationSeconds:0.##}s)" : "")}",
                AIGameEventType.RemoveEffect => $"RemoveEffect: {evt.EffectType} from '{evt.Target}'",
                AIGameEventType.ApplyRoomEffect => $"ApplyRoomEffect: {evt.RoomEffectType}",
                AIGameEventType.RemoveRoomEffect => $"RemoveRoomEffect: {evt.RoomEffectType}",
                AIGameEventType.ObjectInteraction => $"Interaction: '{evt.Target}' acts on '{evt.TargetObject}'",
                AIGameEventType.ChangeObjectState => $"ChangeState: '{evt.Target}' → \"{evt.StateDescription?.Truncate(50)}\"",
                AIGameEventType.DestroyObject => $"DestroyObject: '{evt.Target}' effect={evt.EffectType}",
                _ => $"{evt.EventType}: Target='{evt.Target}'"
            };
        }

        private static void ReleaseExclusiveControl()
        {
            // Nulling after invoking keeps a second release from calling the callback twice and
            // lets the next event claim afresh.
            releaseExclusiveClaim?.Invoke();
            releaseExclusiveClaim = null;
        }
    }
}
