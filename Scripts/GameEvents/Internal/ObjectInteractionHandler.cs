/*
 * Runs a scripted interaction: a character walks beside a target object, turns to face it, plays
 * an interact animation and may speak a line. HandleInteraction resolves both names through
 * GameManager's NameToObject map and forwards the event's fields. PerformInteraction puts the NPC
 * behaviour in scripted mode, evicts reservations on the target and awaits each stage in turn,
 * checking GameFlow.FastForward between stages. Every exit runs the local Cleanup, which undoes
 * scripted mode, facing, working state and focus.
 */
using LanriNia;
using Cysharp.Threading.Tasks;
using GameEvents.Internal;
using Gameplay.GameFramework;
using UnityEngine;
using AILib;

namespace GameEvents.Internal
{
    public static class ObjectInteractionHandler
    {
        /// <summary>
        /// Upper bound in seconds on the animation part of the wait; a longer clip is cut here
        /// unless speech is still running.
        /// </summary>
        private const float MaxInteractAnimSeconds = 3f;

        public static async UniTask HandleInteraction(AIGameEvent evt)
        {
            var target = GameManager.Obj?.NameToObject.GetOrDefault(evt.Target);
            var targetObj = GameManager.Obj?.NameToObject.GetOrDefault(evt.TargetObject);
            // Both lookups must succeed and the actor must be a character; the log says which
            // check failed instead of throwing.
            if (target == null || targetObj == null || !target.IsCharacter)
            {
                Debug.LogError($"[ObjectInteraction] Invalid event: Target '{evt.Target}' {(target == null ? "not found" : !target.IsCharacter ? "is not a character" : "ok")}, TargetObject '{evt.TargetObject}' {(targetObj == null ? "not found" : "ok")}");
                return;
            }
            // A null InteractAnim becomes the enum's default value.
            await PerformInteraction(target, targetObj,
                evt.InteractAnim.GetValueOrDefault(),
                evt.InteractLine,
                evt.InteractLinePerformance);
        }

        public static async UniTask PerformInteraction(
            PelnoRoObj character,
            PelnoRoObj targetObj,
            InteractAnimation interactAnim,
            string? interactLine = null,
            string? interactLinePerformance = null)
        {
            var npcBehaviour = character.GetComponent<NPCBehaviour>();
            var moveController = character.GetComponent<MoveController>();
            var workingController = character.gameObject.GetOrAddComponent<WorkingController>();
            var facingController = character.gameObject.GetOrAddComponent<FacingController>();
            // Recorded once so the focus set for non-players below is cleared in Cleanup for
            // exactly the same case.
            bool isPlayer = character == RoomManager.Obj?.Player;

            npcBehaviour?.SetScriptedMode(true);

            if (!isPlayer)
            {
                InteractionFocusUtil.SetInteractTargetAndFacingToMultiple(character, new[] { targetObj });
            }

            // Evict anyone holding a reservation on this target so the scripted flow can
            // walk into it.
            TargetReservations.ForceEvict(targetObj);

            if (GameFlow.FastForward)
            {
                GameEventRunner.Log($"ObjectInteraction skipped: '{character.name}' -> '{targetObj.name}'");
                Cleanup();
                return;
            }

            await moveController.MoveTo(targetObj.gameObject, 0f, false, ApproachMode.Adjacent);

            // FastForward can turn on during the walk, so it is rechecked after each awaited
            // stage.
            if (GameFlow.FastForward)
            {
                Cleanup();
                return;
            }

            // Brief pause to let the character settle onto the tile
            await UniTask.Delay(200);

            // Face the target and wait until the character is aligned.
            facingController.Face(targetObj.transform);
            // FastForward is part of the condition so a character that never aligns cannot stall
            // the flow while skipping.
            await UniTask.WaitUntil(() => facingController.IsAligned || GameFlow.FastForward);

            if (GameFlow.FastForward)
            {
                Cleanup();
                return;
            }

            // Start working on the target (plays interact animation)
            var animClip = workingController.StartWorking(
                targetObj,
                isInteracting: true,
                item: null,
                forcedAnimation: interactAnim,
                turnTowardsTarget: true);

            // Speak the interact line (if any)
            bool speechDone = !interactLine.IsSet();
            if (!speechDone)
            {
                // The completion callback sets the captured local that the wait loop below reads.
                UIInterface.SpeechDisplay?.Enqueue(
                    character.name, interactLine!, false,
                    onComplete: _ => speechDone = true,
                    performance: interactLinePerformance);
            }

            // Wait for animation to finish (max MaxInteractAnimSeconds), plus speech if any
            float animDuration = animClip?.length ?? 5f;
            // Example: a 1.5 s clip gives duration 1.5; a null clip falls back to 5 s and is
            // capped to 3 s; if speech lasts 8 s the loop waits 8 s; nothing waits past the 12 s
            // cap.
            float duration = Mathf.Min(animDuration, MaxInteractAnimSeconds);
            float elapsed = 0f;
            float maxWait = 12f; // hard cap
            while ((elapsed < duration || !speechDone) && elapsed < maxWait && !GameFlow.FastForward)
            {
                await UniTask.Yield();
                // elapsed grows by scaled frame time after each yield, so the wait follows game
                // time.
                elapsed += Time.deltaTime;
            }

            workingController.StopWorking();

            // Wait for the item to finish returning to character's hands before letting
            // NPCBehaviour resume.
            while (workingController.IsReturningItem && !GameFlow.FastForward)
                await UniTask.Yield();

            if (!GameFlow.FastForward)
                await UniTask.Delay(300);

            // Cleanup
            Cleanup();

            // Runs on every exit path, so StopWorking may run twice; when fast-forwarding it also
            // closes any speech still on the display.
            void Cleanup()
            {
                if (GameFlow.FastForward) UIInterface.SpeechDisplay?.Exit();
                workingController.StopWorking();
                facingController.Face(null);
                npcBehaviour?.SetScriptedMode(false);
                if (!isPlayer)
                {
                    InteractionFocusUtil.ClearInteractTargetAndFacing();
                }
            }
        }
    }

}
