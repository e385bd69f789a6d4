using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Gameplay.GameFramework;
using LanriNia;
using UnityEngine;
using AILib;

namespace GameEvents.Internal
{
    /// <summary>
    /// Plays written dialog: each line is spoken by its character, who turns to the one addressed,
    /// with the camera on the conversation. Fast-forward skips the remaining lines.
    /// </summary>
    public static class ScriptedConversationHandler
    {
        public static async UniTask HandleScriptedConversation(AIGameEvent evt)
        {
            if (GameFlow.FastForward)
            {
                GameEventRunner.Log($"Conversation skipped: '{evt.Target}' → '{evt.SecondaryTarget}'");
                return;
            }
            await ExecuteConversation(evt.Target, evt.DialogLines, speakingFocus: true, (string)evt.SecondaryTarget);
            if (evt.AfterDialogLines?.Count > 0)
                await ExecuteConversation(evt.Target, evt.AfterDialogLines, speakingFocus: true, (string)evt.SecondaryTarget);
        }

        /// <summary>
        /// Speaks <paramref name="lines"/> in order. A line without a known, present speaker is skipped.
        /// With <paramref name="speakingFocus"/> the camera frames each speaker with the one they address.
        /// </summary>
        public static async UniTask ExecuteConversation(string primaryCharacter, List<ScriptedDialogLine> lines, bool speakingFocus = false, string secondaryCharacter = null)
        {
            if (lines == null || lines.Count == 0) return;
            var primary = GetCharacter(primaryCharacter);
            var secondary = GetCharacter(secondaryCharacter);

            foreach (var line in lines)
            {
                if (GameFlow.FastForward || GameFlow.IsHalted) return;
                if (!line.Line.IsSet()) continue;
                var speaker = GetCharacter((string)line.Speaker) ?? primary;
                if (speaker == null)
                {
                    GameEventRunner.Log($"Dialog line skipped, speaker '{line.Speaker}' not in the room: \"{line.Line.Truncate(40)}\"");
                    continue;
                }
                var listener = GetCharacter((string)line.Target) ?? (speaker == primary ? secondary : primary);
                if (listener != null && listener != speaker)
                {
                    speaker.gameObject.GetOrAddComponent<FacingController>().Face(listener.transform);
                    listener.gameObject.GetOrAddComponent<FacingController>().Face(speaker.transform);
                }
                if (speakingFocus)
                {
                    GameState.SetInteractTarget(speaker.gameObject, new InteractionCameraState
                    {
                        RelevantObjects = listener != null && listener != speaker ? new List<GameObject> { listener.gameObject } : new List<GameObject>(),
                        InConversation = listener != null,
                    });
                }
                await CharacterSpeechUtil.SpeakAndWait(speaker, line.Line);
            }
        }

        /// <summary>The named character if it is in the room and active; otherwise null.</summary>
        public static PelnoRoObj GetCharacter(string name)
        {
            if (!name.IsSet()) return null;
            var game = Singleton<GameManager>.Obj;
            PelnoRoObj obj = null;
            if (game != null && game.NameToObject.TryGetValue(name, out var found)) obj = found;
            obj ??= game?.FindByLooseName(name, fuzzyFallback: false);
            return obj != null && obj.IsCharacter && obj.gameObject.activeInHierarchy ? obj : null;
        }
    }
}
