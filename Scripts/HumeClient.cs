/*
 * Produces speech by posting to the backend's Hume TTS route and decoding the base64 audio of the
 * first returned generation. All synthesis goes through Generate, which builds a one-utterance
 * request with word timestamps and wraps it with AiPayloadBuilder context; on any failure it logs
 * and returns null. Streaming playback starts a silent placeholder clip at once and swaps in the
 * speech when it arrives, unless the source has moved on. Voice design keeps a sample generation
 * by its id, and every failure there falls back to the default voice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PelnoRo;
using PelnoRo.Models;
using Utils;
using static PelnoRo.CoreServices;

/// <summary>
/// Text to speech through the backend's Hume proxy (/api/hume/v0/tts). Voices are designed from a
/// description: the first generation of the description becomes a saved voice.
/// </summary>
public class HumeClient : ITtsGenerator
{
    /// <summary>
    /// Used whenever a caller passes no voice id, and returned whenever voice creation fails.
    /// </summary>
    private readonly string defaultVoiceId;
    /// <summary>
    /// Passed into every TTS request as given, null included.
    /// </summary>
    private readonly string version;
    /// <summary>
    /// Public field added to each payload by AiPayloadBuilder; when it is unset, null is passed.
    /// </summary>
    public string ProviderName;

    public HumeClient(string defaultVoiceId, string version = null)
    {
        this.defaultVoiceId = defaultVoiceId;
        this.version = version;
    }

    public string DefaultVoiceId => defaultVoiceId;
    public bool SupportsExpressiveText => false;
    public bool SupportsVoiceCreation => true;

    /// <summary>
    /// Auth.ApiBaseUrl is read on every call, so Url("tts") gives {base}/api/hume/v0/tts.
    /// </summary>
    private string Url(string path) => $"{Auth.ApiBaseUrl}/api/hume/v0/{path}";

    public async Task<AudioData> Synthesize(string text, string voiceId = null, string performance = null, string assetPath = null)
    {
        var generation = await Generate(text, voiceId, performance, assetPath, CancellationToken.None);
        // When assetPath is given, ToAudio also writes the audio under the generation cache.
        return generation == null ? null : ToAudio(generation, assetPath);
    }

    public async Task<PelnoRo.SynthesisWithTimestampsResult> SynthesizeWithTimestamps(string text, string voiceId = null, string performance = null, CancellationToken cancellationToken = default)
    {
        var generation = await Generate(text, voiceId, performance, null, cancellationToken);
        if (generation == null) return null;
        var audio = ToAudio(generation, null);

        // Flattens the nested snippet lists and keeps only word timestamps, so the result's
        // Characters array holds whole words, not characters.
        var words = generation.snippets?.SelectMany(s => s).SelectMany(s => s.timestamps ?? new List<HumeTimestamp>())
            .Where(t => t.type == "word").ToList();
        if (words is { Count: > 0 })
        {
            return new PelnoRo.SynthesisWithTimestampsResult
            {
                Clip = audio,
                Characters = words.Select(w => w.value).ToArray(),
                CharacterStartTimesSeconds = words.Select(w => w.begin).ToArray(),
                CharacterEndTimesSeconds = words.Select(w => w.end).ToArray(),
            };
        }
        // Without word timings, the whole text becomes one entry from 0 to the clip's duration, or
        // to Hume's reported duration when the audio could not be decoded.
        return new PelnoRo.SynthesisWithTimestampsResult
        {
            Clip = audio,
            Characters = new[] { text },
            CharacterStartTimesSeconds = new[] { 0f },
            CharacterEndTimesSeconds = new[] { audio?.Duration ?? generation.duration },
        };
    }

    /// <summary>
    /// Speaks into <paramref name="dataOutput"/>: the source starts at once on a silent clip and plays the speech
    /// when it arrives; a failed or cancelled synthesis stops it. Returns the clip the source starts on.
    /// </summary>
    public UnityEngine.AudioClip SynthesizeStreaming(string text, string voiceId = null, UnityEngine.AudioSource dataOutput = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(text) || dataOutput == null) return null;
        // A 60-second mono streaming clip at 24000 Hz with no sample source, so it plays silence
        // until the speech replaces it.
        var pending = UnityEngine.AudioClip.Create("HumeStream", 24000 * 60, 1, 24000, true);
        dataOutput.clip = pending;
        dataOutput.Play();
        // Fire and forget: the method returns before synthesis has finished.
        StreamInto(text, voiceId, dataOutput, pending, cancellationToken).Forget();
        return pending;
    }

    private async Cysharp.Threading.Tasks.UniTaskVoid StreamInto(string text, string voiceId, UnityEngine.AudioSource output, UnityEngine.AudioClip pending, CancellationToken ct)
    {
        UnityEngine.AudioClip clip = null;
        try
        {
            var generation = await Generate(text, voiceId, null, null, ct);
            // Cancellation is checked again after the request, so a late cancel skips decoding.
            if (generation != null && !ct.IsCancellationRequested) clip = await ToAudio(generation, null).ToAudioClipAsync();
        }
        catch (OperationCanceledException) { }
        // If the source was destroyed or given another clip since, it is left alone, so a newer
        // request is not interrupted.
        if (output == null || output.clip != pending) return;
        // A failed or cancelled synthesis stops the placeholder instead of leaving silence
        // playing.
        if (clip == null) { output.Stop(); return; }
        output.clip = clip;
        output.Play();
    }

    /// <summary>
    /// Sound effects are not produced; callers always get (null, null).
    /// </summary>
    public Task<(AudioData Audio, byte[] Data)> SynthesizeSFX(string prompt = null, string assetPath = null)
        => Task.FromResult<(AudioData Audio, byte[] Data)>((null, null));

    /// <summary>Generates speech for the description with no voice, then saves that generation as a named voice.</summary>
    public async Task<string> GenerateVoiceID(string voiceDescription, string characterName)
    {
        string sample = $"Hello, my name is {characterName}. It is good to meet you.";
        // The description is sent as the utterance description with no voice, so Hume designs the
        // voice from it.
        var generation = await Generate(sample, null, voiceDescription, null, CancellationToken.None, useVoice: false);
        if (generation?.generation_id == null) return DefaultVoiceId;

        // The sample's generation is saved by id, under the character's name plus a suffix.
        var request = new HumeVoiceCreateRequest { generation_id = generation.generation_id, name = $"{characterName}_{SharedUtils.GenerateUpperHex(6)}" };
        string body = AiPayloadBuilder.WithContext(request, FeatureIds.Generation, TaskType.Tts, "Voice " + characterName,
            AIGameDefinition.CurrentGameId, null, ProviderName).ToAiJson();
        var result = await BackendNetworkUtils.HttpPostJsonWithBearer(Url("tts/voices"), body);
        if (!result.Success)
        {
            Logger.LogWarning($"[Hume] Voice creation failed for '{characterName}': {result.ErrorMessage}");
            return DefaultVoiceId;
        }
        // A response without an id also falls back to the default voice; malformed JSON throws
        // from DeserializeObject.
        return JsonConvert.DeserializeObject<HumeVoiceCreateResponse>(result.Response)?.id ?? DefaultVoiceId;
    }

    /// <summary>Voices cannot be cloned from audio here; the default voice is returned.</summary>
    public Task<string> GenerateVoiceID(string characterName, byte[] audioBytes, string fileName = "sample.mp3", string mimeType = "audio/mpeg")
        => Task.FromResult(DefaultVoiceId);

    private async Task<HumeGeneration> Generate(string text, string voiceId, string description, string assetPath, CancellationToken ct, bool useVoice = true)
    {
        // Blank text makes no request and returns null, which every caller treats as failure.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var request = new HumeTTSRequest
        {
            utterances = new List<HumeUtterance>
            {
                new HumeUtterance
                {
                    // Expressive tags are stripped, in line with SupportsExpressiveText being
                    // false.
                    text = ExpressiveTextUtils.StripExpressiveTags(text),
                    description = description,
                    voice = useVoice ? new HumeVoice { id = string.IsNullOrWhiteSpace(voiceId) ? DefaultVoiceId : voiceId } : null,
                }
            },
            num_generations = 1,
            version = version,
            include_timestamp_types = new List<string> { "word" },
            format = new HumeFormat(),
        };
        string body = AiPayloadBuilder.WithContext(request, FeatureIds.Generation, TaskType.Tts, "TTS",
            AIGameDefinition.CurrentGameId, assetPath, ProviderName).ToAiJson();
        var result = await BackendNetworkUtils.HttpPostJsonWithBearer(Url("tts"), body, 60, ct);
        // Failures are logged and returned as null, not thrown.
        if (!result.Success)
        {
            Logger.LogWarning($"[Hume] TTS failed: {result.ErrorMessage}");
            return null;
        }
        // Only the first generation is used, in line with num_generations being 1.
        var generation = JsonConvert.DeserializeObject<HumeTTSResponse>(result.Response)?.generations?.FirstOrDefault();
        // A response without audio counts as failure; at most 300 characters of the body are
        // logged.
        if (string.IsNullOrEmpty(generation?.audio))
        {
            Logger.LogWarning($"[Hume] TTS returned no audio: {TextUtils.Truncate(result.Response ?? "", 300)}");
            return null;
        }
        return generation;
    }

    private static AudioData ToAudio(HumeGeneration generation, string assetPath)
    {
        byte[] bytes = Convert.FromBase64String(generation.audio);
        // Without an encoding, mp3 is assumed; any format other than wav is labelled mpeg.
        string format = generation.encoding?.format ?? "mp3";
        string type = format == "wav" ? "wav" : "mpeg";
        string path = null;
        // With an asset path, the bytes are also written under the generation cache, creating
        // folders as needed, and that path is recorded on the AudioData.
        if (!string.IsNullOrEmpty(assetPath))
        {
            path = System.IO.Path.Combine(PathLocations.GenerationCacheRoot, assetPath);
            FileUtils.WriteAllBytesWithDirectory(path, bytes);
        }
        var audio = AudioData.FromBytes(bytes, type, path);
        // When decoding yields no duration, the duration reported by Hume is used instead.
        if (audio != null && audio.Duration <= 0f) audio.Duration = generation.duration;
        return audio;
    }
}
