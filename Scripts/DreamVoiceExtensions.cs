/*
 * Extension methods on DreamVoice turn a character's line into speech. They resolve the
 * character's voice id and synthesize through the client returned by DreamVoice.GetTTSClient, then
 * either play the result on AudioManager's voice source or save it. Speak decodes the whole clip
 * before playing and destroys it afterwards. SpeakStreaming streams straight into the voice source
 * when the client is a HumeClient and waits until the source stops, otherwise it falls back to
 * Speak. Record writes a local WAV through AudioManager.Save, while RecordCutsceneVoice stores the
 * raw bytes as a cutscene asset through SaveAudio.
 */
using System;
using System.Threading;
using UnityEngine;
using Cysharp.Threading.Tasks;
using PelnoRo;
using PelnoRo.Models;
using Backend;
using UnityEngine.Networking;
using System.IO;
using Newtonsoft.Json;

public static class DreamVoiceExtensions
{
    /// <summary>
    /// Logging is gated by the voice debug option, which is read again on every call.
    /// </summary>
    static bool Log => GameConfig.Obj.DebugOpts.Voice;
    static void TTS(string msg) { if (Log) Debug.Log($"<color=cyan>[Voice]</color> {msg}"); }

    /// <summary>
    /// Converts text to speech and plays it once.
    /// </summary>
    /// <param name="text">The text to convert to speech.</param>
    /// <param name="characterName">The character whose voice is used.</param>

    public static async UniTask Speak(this DreamVoice voice, string text, string characterName)
    {
        TTS($"Speak '{characterName}': '{(text != null ? TextUtils.Truncate(text, 60) : null)}'");
        var ttsClient = DreamVoice.GetTTSClient?.Invoke();
        string voiceId = await voice.GetVoiceIdAsync(characterName);
        TTS($"Speak '{characterName}': voiceId={voiceId}, synthesizing...");

        var audioData = await ttsClient.Synthesize(text, voiceId);
        // The clip stays null when synthesis returns nothing. Because the awaited Play lasts until
        // playback completes, the clip is destroyed only after it has been heard.
        AudioClip clip = audioData != null ? await audioData.ToAudioClipAsync() : null;

        TTS($"Speak '{characterName}': clip={clip?.length:F2}s, playing...");
        await Singleton<AudioManager>.Obj.Sources.Play(AudioSourceType.Voice, clip);
        TTS($"Speak '{characterName}': playback complete");
        if (clip != null)
            UnityEngine.Object.Destroy(clip);
    }

    public static async UniTask SpeakStreaming(this DreamVoice voice, string text, string characterName, CancellationToken cancellationToken = default)
    {
        TTS($"SpeakStreaming '{characterName}': '{(text != null ? TextUtils.Truncate(text, 60) : null)}'");
        var ttsClient = DreamVoice.GetTTSClient?.Invoke();
        if (ttsClient is not HumeClient humeClient)
        {
            TTS($"SpeakStreaming: non-Hume client ({ttsClient?.GetType().Name}), falling back to Speak");
            await voice.Speak(text, characterName);
            return;
        }

        string voiceId = await voice.GetVoiceIdAsync(characterName);
        TTS($"SpeakStreaming '{characterName}': voiceId={voiceId}, starting stream...");

        // Stream into the AudioManager voice source and wait until it stops playing.
        var source = Singleton<AudioManager>.Obj.Sources.GetSource(AudioSourceType.Voice);
        // Audio is written into the voice source as it arrives, so there is no finished clip to
        // await. Instead the source's isPlaying flag is polled each frame, and cancelling the
        // token ends the wait.
        var clip = humeClient.SynthesizeStreaming(text, voiceId, dataOutput: source, cancellationToken: cancellationToken);
        if (clip != null)
        {
            TTS($"SpeakStreaming '{characterName}': waiting for playback completion...");
            await UniTask.WaitUntil(() => !source.isPlaying, PlayerLoopTiming.Update, cancellationToken);
            TTS($"SpeakStreaming '{characterName}': complete");
        }
        else
        {
            TTS($"SpeakStreaming '{characterName}': SynthesizeStreaming returned null");
        }
    }
    public static async UniTask<string> Record(this DreamVoice voice, string text, string characterName, string fileName, string subdirectory = null)
    {
        var ttsClient = DreamVoice.GetTTSClient?.Invoke();
        string voiceId = await voice.GetVoiceIdAsync(characterName);

        var audioData = await ttsClient.Synthesize(text, voiceId);
        AudioClip clip = audioData != null ? await audioData.ToAudioClipAsync() : null;

        // Save encodes the decoded clip as WAV. The clip is then destroyed, since only the file
        // path is returned.
        var path = await AudioManager.Obj.Save(clip, fileName, subdirectory);
        if (clip != null)
            UnityEngine.Object.Destroy(clip);
        return path;
    }

    /// <summary>Synthesize character speech and save to the Cutscene Audio cache directory.
    /// Returns the saved file path, or null on failure.</summary>
    public static async UniTask<string> RecordCutsceneVoice(this DreamVoice voice, string text, string characterName, string fileName, string gameSubdirectory)
    {
        var ttsClient = DreamVoice.GetTTSClient?.Invoke();
        string voiceId = await voice.GetVoiceIdAsync(characterName);

        var audioData = await ttsClient.Synthesize(text, voiceId);
        // A missing or empty payload counts as failure and returns null without saving anything.
        if (audioData?.Bytes == null || audioData.Bytes.Length == 0)
        {
            Debug.LogWarning($"[RecordCutsceneVoice] TTS returned null/empty audio for '{characterName}': '{(text != null ? TextUtils.Truncate(text, 60) : null)}'");
            return null;
        }

        // Detect format: WAV starts with RIFF (0x52 0x49 0x46 0x46)
        string ext = (audioData.Bytes.Length > 4 && audioData.Bytes[0] == 0x52 && audioData.Bytes[1] == 0x49 && audioData.Bytes[2] == 0x46 && audioData.Bytes[3] == 0x46) ? ".wav" : ".mp3";
        var assetPath = GamePersistenceUtils.BuildAssetPath(gameSubdirectory, FileUtils.FileFriendlyName(fileName) + ext);
        // Unlike Record, the synthesized bytes are saved unchanged, with the speaker and the full
        // text as the asset description.
        return Singleton<AudioManager>.Obj.SaveAudio(audioData.Bytes, fileName, assetPath, "Cutscene Audio", "VoiceOver", $"{characterName}: {text}");
    }
}
