/*
 * Runs a character's exit as one async sequence: it puts the NPC in scripted mode, points the
 * camera at it, asks the gameplay LLM for an optional parting line and plays it, stands the
 * character up, walks it to the first placed portal, and then deactivates it. GameFlow.FastForward
 * is checked again after each await, and once it is set the remaining visuals are skipped.
 * DespawnCharacter is the end point of every return path in HandleExit, so releasing the camera
 * and marking the game updated happen however the exit ends.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Gameplay.Animations.Playables;
using Gameplay.GameFramework;
using Cysharp.Threading.Tasks;
using UnityEngine;
using AILib;

namespace GameEvents.Internal
{
    /// <summary>
    /// Handler for character_exit events.
    /// Speaks an optional exit line, walks the character to the exit, then despawns.
    /// </summary>
    public static class CharacterExitHandler
    {
        /// <summary>
        /// GenerateExitDialog reads these fields, and the line is spoken only when HasExitLine is
        /// true and ExitLine is set.
        /// </summary>
        private class ExitDialog
        {
            [Description("Whether the character should say something before leaving.")]
            public bool HasExitLine;
            
            [Description("The character's exit line, if any. Should be fitting for their departure.")]
            public string ExitLine;
        }

        public static async UniTask HandleExit(AIGameEvent evt)
        {
            LanriNia.PelnoRoObjRef targetRef = evt.Target;
            UnityRoom room = RoomManager.Obj.CurrentRoom;

            // Find character
            LanriNia.PelnoRoObj characterObj = room.AllObjectsDict[targetRef];
            // This may be null, so each use below either goes through a null check or is done
            // inside DespawnCharacter.
            NPCBehaviour npcBehaviour = characterObj.GetComponent<NPCBehaviour>();

            // Skip all visuals in fast-forward — despawn immediately
            if (GameFlow.FastForward)
            {
                GameEventRunner.Log($"Exit skipped (instant): '{targetRef}'");
                DespawnCharacter(characterObj, npcBehaviour);
                return;
            }

            // Disable NPC behaviour
            npcBehaviour?.SetScriptedMode(true);

            // Focus camera on the characater as they exit the room
            GameState.SetInteractTarget(characterObj.gameObject, new InteractionCameraState
            {
                PreferInRoom = true
            });
            await UniTask.Yield();

            if (CameraManager.Obj != null)
            {
                await CameraManager.Obj.WaitForBlendComplete();
            }

            // The camera blend and the LLM call can span many frames, and fast-forward may have
            // been switched on during them.
            if (GameFlow.FastForward)
            {
                DespawnCharacter(characterObj, npcBehaviour);
                return;
            }

            // Generate and speak exit dialog
            await GenerateExitDialog(characterObj, evt);

            if (GameFlow.FastForward)
            {
                DespawnCharacter(characterObj, npcBehaviour);
                return;
            }

            // Force character up out of any seat before exiting
            SittingController sittingController = characterObj.GetComponent<SittingController>();
            // A character that is still mid-transition is released too, and the one-frame yield
            // comes before any movement starts.
            if (sittingController != null && (sittingController.IsSitting || sittingController.IsTransitioning))
            {
                sittingController.ForceReleaseSeat();
                await UniTask.Yield();
            }

            // Navigate to exit
            LanriNia.PelnoRoObj exitDoor = room.AllObjects.FirstOrDefault(x =>
                x.AIVisualObject?.ObjectType == ObjectType.Portal &&
                x.Placed);

            // If no placed portal exists, the character is despawned where it stands without
            // walking anywhere.
            if (exitDoor != null)
            {
                MoveController moveController = characterObj.GetComponent<MoveController>();
                // The despawn waits until this navigation move to the portal's object completes,
                // using an arrival distance of 0.
                await moveController.MoveTo(exitDoor.gameObject, 0f, false, ApproachMode.Navigation);
            }

            // Despawn the character
            DespawnCharacter(characterObj, npcBehaviour);
        }

        private static async UniTask GenerateExitDialog(
            LanriNia.PelnoRoObj character,
            AIGameEvent evt)
        {
            AIStoryCharacterNPC npcStory = character.AIStory as AIStoryCharacterNPC;
            // Characters whose story is not an NPC story leave without a generated line.
            if (npcStory == null)
            {
                return;
            }

            // A null description becomes "leaves the room", and the manner-of-speech line is added
            // only when it is set.
            string prompt = $"The character '{character.Name}' is about to leave the room. Exit description: {evt.Description ?? "leaves the room"}\n" +
                            $"Character personality: {npcStory.Personality}\n" +
                            (npcStory.MannerOfSpeech.IsSet() ? $"Manner of speech: {npcStory.MannerOfSpeech}\n" : "") +
                            "Should this character say something before leaving? If so, generate a short exit line (1 sentence max). " +
                            "If they would leave silently, set HasExitLine to false.";

            ExitDialog dialog = await Singleton<AIManager>.Obj.GameplayLLM
                .Get<ExitDialog>(prompt, "Generate Exit Dialog");

            if (dialog != null && dialog.HasExitLine && dialog.ExitLine.IsSet())
            {
                // The task completes from the display's onComplete callback. The talking animation
                // is started by onStart and stopped separately by onAudioComplete.
                UniTaskCompletionSource tcs = new UniTaskCompletionSource();

                UIInterface.SpeechDisplay.Enqueue(
                    character: character.Name,
                    text: dialog.ExitLine,
                    stageAction: false,
                    onStart: () => CharacterTalkAnimUtil.SetTalking(character, true),
                    onComplete: _ => tcs.TrySetResult(),
                    onAudioComplete: () => CharacterTalkAnimUtil.SetTalking(character, false));

                // HandleExit resumes only after the speech display reports this line as complete.
                await tcs.Task;
            }
        }

        /// <summary>
        /// The NPC behaviour component is disabled outright rather than left in scripted mode.
        /// Clearing Placed removes the character from the room searches that require Placed, such
        /// as portal and entrance lookups.
        /// </summary>
        private static void DespawnCharacter(LanriNia.PelnoRoObj characterObj, NPCBehaviour npcBehaviour)
        {
            if (npcBehaviour != null)
            {
                npcBehaviour.enabled = false;
            }

            characterObj.gameObject.SetActive(false);
            characterObj.Placed = false;

            // Release camera
            GameState.SetInteractTarget(null, default);

            AIGameDefinition.CurrentGame?.MarkUpdated();
        }
    }
}
