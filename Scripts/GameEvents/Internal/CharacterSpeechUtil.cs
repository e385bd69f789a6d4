/*
 * Queues one line of character speech on the speech display and waits until the display reports it
 * finished. The speaker's talking animation is switched on when the line starts and off when its
 * audio ends, then a 300 ms pause follows before returning.
 */
using Cysharp.Threading.Tasks;

namespace GameEvents.Internal
{
    public static class CharacterSpeechUtil
    {
        public static async UniTask SpeakAndWait(LanriNia.PelnoRoObj speaker, string text)
        {
            if (!text.IsSet())
                return;

            if (UIInterface.SpeechDisplay == null)
                return;

            var tcs = new UniTaskCompletionSource();
            UIInterface.SpeechDisplay?.Enqueue(
                character: speaker.Name,
                text: text,
                stageAction: false,
                onStart: () => Gameplay.Animations.Playables.CharacterTalkAnimUtil.SetTalking(speaker, true),
                onComplete: _ => tcs.TrySetResult(),
                onAudioComplete: () => Gameplay.Animations.Playables.CharacterTalkAnimUtil.SetTalking(speaker, false));

            // Resolves only when the speech display reports completion; when no display exists the
            // method has already returned above.
            await tcs.Task;
            // Cleared here as well as in onAudioComplete, so the animation stops even if that
            // callback has not run.
            Gameplay.Animations.Playables.CharacterTalkAnimUtil.SetTalking(speaker, false);
            await UniTask.Delay(300);
        }
    }
}
