/*
 * Plays a soliloquy event. It first checks that fast-forward is off, that a line is set and that
 * the named character is in the room. It then points the interaction camera at the speaker and
 * waits until the line has been spoken.
 */
using Cysharp.Threading.Tasks;
using Gameplay.GameFramework;
using AILib;

namespace GameEvents.Internal
{
    /// <summary>A character speaks a line to no one in particular, with the camera on them.</summary>
    public static class SoliloquyHandler
    {
        public static async UniTask HandleSoliloquy(AIGameEvent evt)
        {
            if (GameFlow.FastForward || !evt.SoliloquyLine.IsSet())
            {
                GameEventRunner.Log($"Soliloquy skipped: '{evt.Target}'");
                return;
            }
            var speaker = ScriptedConversationHandler.GetCharacter(evt.Target);
            if (speaker == null)
            {
                GameEventRunner.Log($"Soliloquy skipped, '{evt.Target}' is not in the room");
                return;
            }
            // The camera is set first so the speaker is framed before the speech starts.
            GameState.SetInteractTarget(speaker.gameObject, new InteractionCameraState { PreferInRoom = true });
            await CharacterSpeechUtil.SpeakAndWait(speaker, evt.SoliloquyLine);
        }
    }
}
