using System;
using System.Threading;
using LanriNia;
using Cysharp.Threading.Tasks;
using Gameplay;
using Gameplay.Player;
using UnityEngine;
using AILib;

/// <summary>Performs an open step's verb: walk to the target, then do the action (talk, pick up,
/// examine, use, give or a custom action). The queued work is awaited before returning, so the
/// step isn't marked done until it completes.</summary>
internal static class MovieModeStepRunner {
    /// <summary>
    /// Throws on a verb type not listed below or on a target name that cannot be resolved; the
    /// exception reaches the caller and the step stays open.
    /// </summary>
    internal static async UniTask Run(AIStep step, CancellationToken ct) {
        AIVerb verb = step.Verb;
        MoveController player = Singleton<RoomManager>.Obj.Player.GetComponent<MoveController>();

        switch (verb) {
            // Talk returns early and skips the closing queue drain, because the conversation's end
            // is awaited directly through the handoff.
            case TalkToVerb talk:
                GameObject npc = Resolve((string)talk.Character, step);
                // Pause the NPC so it stays put while the player walks up.
                npc.GetComponentInParent<NPCBehaviour>()?.Pause();
                await player.MoveTo(npc);
                // The handoff begins before StartDialog, so the selector already skips this step
                // while the dialog runs.
                MovieModeHandoff.BeginConversation(step);
                Singleton<SpeechController>.Obj.StartDialog(npc);
                await MovieModeHandoff.WaitForConversationEnd(step, ct);
                return;

            case PickUpVerb pickup:
                GameObject item = Resolve(pickup.Target, step);
                await player.MoveTo(item);
                await Singleton<ItemController>.Obj.PickUpItem(item);
                break;

            case ExamineVerb examine:
                GameObject target = Resolve(examine.Target, step);
                await player.MoveTo(target);
                await PlayerActions.Examine(target);
                break;

            case UseOnTargetVerb useOnTarget:
                // The target is resolved before the item is used, because using the item can
                // change or remove it.
                GameObject beforeTarget = Resolve(useOnTarget.Target, step);
                await player.MoveTo(beforeTarget);
                await Singleton<ItemController>.Obj.UseItem(beforeTarget, useOnTarget.Item);
                break;

            case GiveVerb give:
                // The verb's Character is cast to a string, the same as in the talk case, so both
                // go through the same name lookup.
                GameObject giveNpc = Resolve((string)give.Character, step);
                await player.MoveTo(giveNpc);
                await Singleton<ItemController>.Obj.UseItem(giveNpc, give.Item);
                break;

            case CustomVerb custom:
                GameObject customTarget = Resolve(custom.Target, step);
                await player.MoveTo(customTarget);
                await PlayerActions.PerformCustomAction(customTarget, custom.CustomVerbName);
                break;

            default:
                throw new InvalidOperationException($"[MovieMode] Unhandled verb type '{verb?.GetType().Name}' on step '{step.Name}'.");
        }

        // A no-op awaited through the same queue the step runs on, so it drains only after the
        // step's work has finished; then the step is marked done.
        await GameFlow.ActionQueue.Enqueue(() => UniTask.CompletedTask, $"MovieMode:AwaitEffects:{step.Name}");
    }

    private static GameObject Resolve(string name, AIStep step) {
        // The lookup is loose, so the step's name only needs to roughly match a registered object;
        // null means nothing matched.
        PelnoRoObj dfo = Singleton<GameManager>.Obj.FindByLooseName(name);
        if (dfo == null) {
            throw new InvalidOperationException($"[MovieMode] Cannot resolve world object '{name}' for open step '{step.Name}'. The step references a target that isn't in the scene registry.");
        }

        return dfo.gameObject;
    }
}
