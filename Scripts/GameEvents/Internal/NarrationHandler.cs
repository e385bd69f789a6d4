/*
 * Speaks a narration line through the speech display as "Narrator" and waits for it to end, while
 * HandleNarration holds a drifting camera state with no interact target. GameFlow.FastForward
 * skips the line beforehand or ends the wait midway.
 */
using LanriNia;
using Cysharp.Threading.Tasks;
using Gameplay.GameFramework;
using AILib;

namespace GameEvents.Internal
{
    public static class NarrationHandler
    {
        public static async UniTask HandleNarration(AIGameEvent evt)
        {
            if (GameFlow.FastForward)
            {
                GameEventRunner.Log($"Narration skipped: '{evt.NarrationText?.Truncate(60)}'");
                return;
            }

            // The drifting state lasts exactly as long as the speech wait below, then a default
            // state replaces it.
            var state = new InteractionCameraState { Drifting = true };
            GameState.SetInteractTarget(null, state);
            await SpeakNarration(evt.NarrationText);

            state = new InteractionCameraState { };
            GameState.SetInteractTarget(null, state);
        }

        public static async UniTask SpeakNarration(string narrationText)
        {
            if (!narrationText.IsSet()) return;
            if (GameFlow.FastForward)
            {
                GameEventRunner.Log($"Narration skipped: '{narrationText.Truncate(60)}'");
                return;
            }

            var tcs = new UniTaskCompletionSource();
            UIInterface.SpeechDisplay.Enqueue(
                "Narrator", narrationText, false,
                onComplete: delegate { tcs.TrySetResult(); });

            // Polling each frame instead of awaiting the task lets a FastForward switch end the
            // wait; the display is then closed so the queued line does not linger.
            while (!tcs.Task.Status.IsCompleted() && !GameFlow.FastForward)
                await UniTask.Yield();

            if (GameFlow.FastForward)
                UIInterface.SpeechDisplay?.Exit();
        }
    }
}
