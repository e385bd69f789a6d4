/*
 * Drives this object's talking animation from speech recognition: partial results turn talking on
 * and a final result turns it off. The handlers are attached in Start and detached in OnDestroy,
 * which skips detaching if the AI manager is already gone.
 */
using Gameplay.Animations.Playables;

public class MicrophoneDetectionAnimator : UnityEngine.MonoBehaviour
{
    void Start()
    {
        var speech = Singleton<AIManager>.Obj.AzureSpeechClient;
        speech.OnRecognizing += HandleSpeaking;
        speech.OnRecognized += SpeakIngEnded;
    }

    void OnDestroy()
    {
        if (Singleton<AIManager>.Obj == null) return;
        var speech = Singleton<AIManager>.Obj.AzureSpeechClient;
        speech.OnRecognizing -= HandleSpeaking;
        speech.OnRecognized -= SpeakIngEnded;
    }

    void HandleSpeaking(string speech)
    {
        CharacterTalkAnimUtil.SetTalking(gameObject, true);
    }

    void SpeakIngEnded(string speech)
    {
        CharacterTalkAnimUtil.SetTalking(gameObject, false);
    }
}
