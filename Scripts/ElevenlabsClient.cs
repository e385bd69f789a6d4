/*
 * Turns text into speech, sound effects and new voices by sending requests through the backend and
 * reading the JSON it returns. Every JSON call goes through Post, which adds the game and provider
 * context, logs failures and returns null for a failed or unreadable reply. Because of this, the
 * public methods fall back to null, an empty result or the default voice. Speech arrives as base64
 * audio with per-character start and end times; these are decoded, optionally written to the
 * generation cache and returned together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PelnoRo;
using PelnoRo.Models;
using Utils;
using static PelnoRo.CoreServices;

/// <summary>
/// Text to speech through the backend's ElevenLabs proxy (/api/elevenlabs/v1/…). Speech comes
/// back as base64 audio with per-character timing; voices are designed from a description or
/// cloned from a sample.
/// </summary>
public class ElevenlabsClient : ITtsGenerator
{
    public class Voice
    {
        public string voice_id;
        public string name;
    }

    private const string DefaultModel = "eleven_multilingual_v2";
    private readonly string defaultVoiceId;
    private readonly string modelId;
    public string ProviderName;

    public ElevenlabsClient(string defaultVoiceId, string modelId = null)
    {
        this.defaultVoiceId = defaultVoiceId;
        this.modelId = modelId ?? DefaultModel;
    }

    public string DefaultVoiceId => defaultVoiceId;
    /// <summary>
    /// Only the eleven_v3 model keeps expressive tags; for every other model they are stripped
    /// before the request.
    /// </summary>
    public bool SupportsExpressiveText => modelId == "eleven_v3";
    public bool SupportsVoiceCreation => true;
    /// <summary>
    /// A voice id must be non-blank and contain no space, so a display name such as "Old Sailor"
    /// falls back to the default voice.
    /// </summary>
    public bool IsValidVoiceId(string voiceId) => !string.IsNullOrWhiteSpace(voiceId) && !voiceId.Contains(' ');

    private string Url(string path) => $"{Auth.ApiBaseUrl}/api/elevenlabs/v1/{path}";

    /// <summary>
    /// Calls the timestamped path with no cancellation and keeps only the audio clip, which is null
    /// when synthesis failed.
    /// </summary>
    public async Task<AudioData> Synthesize(string text, string voiceId = null, string performance = null, string assetPath = null)
        => (await SynthesizeWithTimestamps(text, voiceId, performance, CancellationToken.None, assetPath))?.Clip;

    public Task<PelnoRo.SynthesisWithTimestampsResult> SynthesizeWithTimestamps(string text, string voiceId = null, string performance = null, CancellationToken cancellationToken = default)
        => SynthesizeWithTimestamps(text, voiceId, performance, cancellationToken, null);

    private async Task<PelnoRo.SynthesisWithTimestampsResult> SynthesizeWithTimestamps(string text, string voiceId, string performance, CancellationToken ct, string assetPath)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!SupportsExpressiveText) text = ExpressiveTextUtils.StripExpressiveTags(text);
        string voice = IsValidVoiceId(voiceId) ? voiceId : DefaultVoiceId;

        var request = new JObject { ["text"] = text, ["model_id"] = modelId };
        // The voice id is URL-escaped because it becomes a path segment.
        var response = await Post($"text-to-speech/{Uri.EscapeDataString(voice)}/with-timestamps", request, "TTS", assetPath, ct);
        string audioBase64 = (string)response?["audio_base64"];
        if (string.IsNullOrEmpty(audioBase64)) return null;

        byte[] bytes = Convert.FromBase64String(audioBase64);
        string path = null;
        // The audio goes to disk only when an asset path is given. That path is relative to the
        // generation cache root and is also stored on the AudioData.
        if (!string.IsNullOrEmpty(assetPath))
        {
            path = System.IO.Path.Combine(PathLocations.GenerationCacheRoot, assetPath);
            FileUtils.WriteAllBytesWithDirectory(path, bytes);
        }
        var audio = AudioData.FromBytes(bytes, "mpeg", path);
        var alignment = response["alignment"] as JObject;
        var ends = alignment?["character_end_times_seconds"]?.ToObject<float[]>();
        // When the decoded clip reports no length, the last character's end time is used instead:
        // end times of 0.1, 0.4 and 1.25 give a duration of 1.25 seconds.
        if (audio != null && audio.Duration <= 0f && ends is { Length: > 0 }) audio.Duration = ends[^1];

        // Missing alignment arrays become empty arrays, so callers never receive null for them.
        return new PelnoRo.SynthesisWithTimestampsResult
        {
            Clip = audio,
            Characters = alignment?["characters"]?.ToObject<string[]>() ?? Array.Empty<string>(),
            CharacterStartTimesSeconds = alignment?["character_start_times_seconds"]?.ToObject<float[]>() ?? Array.Empty<float>(),
            CharacterEndTimesSeconds = ends ?? Array.Empty<float>(),
        };
    }

    /// <summary>Sound effects from a text prompt (/sound-generation), answered as base64 audio.</summary>
    public async Task<(AudioData Audio, byte[] Data)> SynthesizeSFX(string prompt = null, string assetPath = null)
    {
        if (string.IsNullOrWhiteSpace(prompt)) return (null, null);
        var response = await Post("sound-generation", new JObject { ["text"] = prompt }, "SFX", assetPath, CancellationToken.None);
        string audioBase64 = (string)response?["audio_base64"];
        if (string.IsNullOrEmpty(audioBase64)) return (null, null);
        byte[] bytes = Convert.FromBase64String(audioBase64);
        return (AudioData.FromBytes(bytes, "mpeg"), bytes);
    }

    /// <summary>Designs a voice from the description and saves it; the default voice on failure.</summary>
    public async Task<string> GenerateVoiceID(string voiceDescription, string characterName)
    {
        var design = await Post("text-to-voice/design", new JObject { ["voice_description"] = voiceDescription }, "Voice design", null, CancellationToken.None);
        // The design step returns candidate previews and only the first preview's generated id is
        // used. A second request saves that preview under the character name, and that request's
        // voice_id is what is returned.
        string generatedId = (string)design?.SelectToken("previews[0].generated_voice_id");
        if (generatedId == null) return DefaultVoiceId;

        var created = await Post("text-to-voice", new JObject
        {
            ["voice_name"] = characterName,
            ["voice_description"] = voiceDescription,
            ["generated_voice_id"] = generatedId,
        }, "Voice create", null, CancellationToken.None);
        return (string)created?["voice_id"] ?? DefaultVoiceId;
    }

    /// <summary>Clones a voice from an audio sample; the default voice on failure.</summary>
    public async Task<string> GenerateVoiceID(string characterName, byte[] audioBytes, string fileName = "sample.mp3", string mimeType = "audio/mpeg")
    {
        if (audioBytes == null || audioBytes.Length == 0) return DefaultVoiceId;
        // The multipart form carries the file as a tuple of bytes, file name and MIME type. The
        // context is sent as a JSON field instead of wrapping the body.
        var parts = new Dictionary<string, object>
        {
            ["name"] = characterName,
            ["files"] = new List<object> { (audioBytes, fileName, mimeType) },
            ["context"] = AiPayloadBuilder.WithContext(new { }, FeatureIds.Generation, TaskType.Tts, "Voice clone " + characterName,
                AIGameDefinition.CurrentGameId, null, ProviderName).ToAiJson(),
        };
        var result = await BackendNetworkUtils.HttpPostMultipartWithBearer(Url("voices/add"), parts);
        if (!result.Success)
        {
            Logger.LogWarning($"[ElevenLabs] Voice clone failed for '{characterName}': {result.ErrorMessage}");
            return DefaultVoiceId;
        }
        // A successful upload whose reply has no voice_id still gives the default voice.
        return (string)JObject.Parse(result.Response)["voice_id"] ?? DefaultVoiceId;
    }

    /// <summary>The account's voices; empty when the request fails.</summary>
    public async Task<List<Voice>> ListVoices()
    {
        var result = await BackendNetworkUtils.HttpGetWithBearer(Url("voices"));
        if (!result.Success) return new List<Voice>();
        return JObject.Parse(result.Response)["voices"]?.ToObject<List<Voice>>() ?? new List<Voice>();
    }

    private async Task<JObject> Post(string path, JObject request, string label, string assetPath, CancellationToken ct)
    {
        // Every JSON request is wrapped with the same feature, task type, game id and provider
        // name; the label names the call both in this context and in the warning logs.
        string body = AiPayloadBuilder.WithContext(request, FeatureIds.Generation, TaskType.Tts, label,
            AIGameDefinition.CurrentGameId, assetPath, ProviderName).ToAiJson();
        // Only the timestamped speech path passes a real cancellation token; the other callers
        // pass CancellationToken.None.
        var result = await BackendNetworkUtils.HttpPostJsonWithBearer(Url(path), body, 60, ct);
        if (!result.Success)
        {
            Logger.LogWarning($"[ElevenLabs] {label} failed: {result.ErrorMessage}");
            return null;
        }
        try
        {
            return JObject.Parse(result.Response);
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"[ElevenLabs] {label}: unreadable response ({ex.Message})");
            return null;
        }
    }
}
