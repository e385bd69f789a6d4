using PelnoRo;
using AILib.Internal;
using static PelnoRo.CoreServices;
using PelnoRo.Models;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Utils;

/// <summary>
/// TTS via Runware <c>audioInference</c>. The model, output format and voice mode come from the
/// catalog model definition; voice, prompt and speed come from the slot settings or catalog defaults.
/// </summary>
public class RunwareTtsClient : RunwareClient, ITtsGenerator
{
    private const int MaxTextChars = 2000;

    private readonly string modelAir;
    private readonly string audioFormat;
    private readonly bool isVoiceDesign;
    private readonly Dictionary<string, string> slotSettings;

    // Used only when the upstream duration is missing.
    private const float FallbackCharsPerSec = 15f;

    public RunwareTtsClient(ModelRegistry.RunwareModelDef spec, string providerName, Dictionary<string, string> slotSettings = null)
        : base(TaskType.TTS, "Runware " + spec.DisplayName, spec.PollSeconds, providerName)
    {
        modelAir = spec.ModelAir;
        audioFormat = spec.AudioFormat;
        // Only the exact value "design" selects voice-design mode.
        isVoiceDesign = spec.TtsVoice == "design";
        // A null map becomes empty, so Setting never has to check for null.
        this.slotSettings = slotSettings ?? new Dictionary<string, string>();
    }

    // Resolved fresh each call (not cached in the ctor): a slot value wins, otherwise the catalog default.
    private string Setting(string key)
    {
        // An empty slot value counts as absent and falls through to the catalog default, which may
        // itself be null.
        return slotSettings.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v)
            ? v
            : ProviderSettingsCatalog.For(ProviderName).FirstOrDefault(d => d.Key == key)?.Default;
    }

    /// <summary>
    /// <c>"design"</c> for voice-design models; otherwise the catalog <c>Voice</c> setting.
    /// </summary>
    public string DefaultVoiceId => isVoiceDesign ? "design" : Setting("voice");

    /// <summary>
    /// voiceId is ignored; the voice always comes from DefaultVoiceId.
    /// </summary>
    public async Task<AudioData> Synthesize(string text, string voiceId = null, string performance = null, string assetPath = null)
        => await SynthesizeCore(text, performance, assetPath, CancellationToken.None);

    /// <summary>
    /// Cancellable variant; the timestamps are derived from the synthesized clip duration rather than
    /// taken from the provider.
    /// </summary>
    public async Task<PelnoRo.SynthesisWithTimestampsResult> SynthesizeWithTimestamps(string text, string voiceId = null, string performance = null, CancellationToken cancellationToken = default)
    {
        AudioData audio = await SynthesizeCore(text, performance, null, cancellationToken);
        if (audio == null) return null;

        text = ExpressiveTextUtils.StripExpressiveTags(text);
        if (text.Length > MaxTextChars) text = text.Substring(0, MaxTextChars);

        // Each sentence gets a share of the clip duration proportional to its length.
        var sentences = SentenceSplitter.SplitLongSentencesAtClauses(SentenceSplitter.SplitIntoSentencesCombined(text));
        int totalChars = sentences.Sum(s => s.Length);
        // Guards the division below; text that splits into nothing yields no timestamps even
        // though audio exists.
        if (totalChars == 0) return null;
        // Fallback is 15 chars per second: 300 sentence chars with no reported duration give a 20
        // s span.
        float dur = audio.Duration > 0 ? audio.Duration : totalChars / FallbackCharsPerSec;
        var starts = new float[sentences.Count];
        var ends = new float[sentences.Count];
        float t = 0;
        for (int i = 0; i < sentences.Count; i++)
        {
            starts[i] = t;
            // Multiply before dividing so the float share stays exact enough; with 10 s and
            // sentences of 30 and 70 chars, the spans are 0–3 s and 3–10 s.
            t += dur * sentences[i].Length / totalChars;
            // Each end equals the next start, so spans are contiguous and the last end reaches the
            // full duration.
            ends[i] = t;
        }

        return new PelnoRo.SynthesisWithTimestampsResult { Clip = audio, Characters = sentences.ToArray(), CharacterStartTimesSeconds = starts, CharacterEndTimesSeconds = ends };
    }

    private async Task<AudioData> SynthesizeCore(string text, string performance, string assetPath, CancellationToken ct)
    {
        // Returns null without a request when TTS is off or the text is blank.
        if (!GameConfig.Obj.EnableTTS || string.IsNullOrWhiteSpace(text)) return null;

        text = ExpressiveTextUtils.StripExpressiveTags(text);
        // Longer text is cut at 2000 chars, so audio and timestamps cover only the kept prefix.
        if (text.Length > MaxTextChars) text = text.Substring(0, MaxTextChars);

        string prompt = Setting("voicePrompt");
        // With no base prompt, Trim drops the leading space, leaving just the delivery clause.
        if (!string.IsNullOrEmpty(performance)) prompt = (prompt + " delivery: " + performance + ".").Trim();

        // The prompt goes to positivePrompt as a style prompt; text, voice, language and speed go inside
        // the speech object.
        var body = new JObject
        {
            ["taskType"] = "audioInference",
            ["model"] = modelAir,
            ["outputFormat"] = audioFormat.ToUpperInvariant(),
            ["outputType"] = "URL",
            ["speech"] = new JObject
            {
                ["text"] = text,
                ["voice"] = DefaultVoiceId,
                ["language"] = "English",
                ["speed"] = float.Parse(Setting("speed") ?? "1", CultureInfo.InvariantCulture),
            },
        };
        // Left out entirely when empty rather than sent as an empty string.
        if (!string.IsNullOrEmpty(prompt)) body["positivePrompt"] = prompt;

        var (results, _) = await RunTask(body, false, assetPath, ct);
        string url = results?["audioURL"]?.ToString();
        if (string.IsNullOrEmpty(url))
        {
            Logger.LogWarning("[Runware] TTS: no audioURL in result for '" + TextUtils.Truncate(text, 60) + "'");
            return null;
        }

        var (audio, bytes) = await DownloadAudioData(url, audioFormat, assetPath);
        // When the download reports no duration it is read from the bytes as WAV, preferring the
        // raw download over the clip's copy.
        if (audio != null && audio.Duration <= 0f) audio.Duration = AudioUtils.GetWavDurationSeconds(bytes ?? audio.Bytes);
        return audio;
    }

    // Not served by the TTS model (speech-only).
    public Task<(AudioData Audio, byte[] Data)> SynthesizeSFX(string prompt = null, string assetPath = null)
        => Task.FromResult((null as AudioData, null as byte[]));

    // Voice design and cloning are not supported here; the default voice is returned.
    public Task<string> GenerateVoiceID(string voiceDescription, string characterName)
        => Task.FromResult(DefaultVoiceId);
    public Task<string> GenerateVoiceID(string characterName, byte[] audioBytes, string fileName = "sample.mp3", string mimeType = "audio/mpeg")
        => Task.FromResult(DefaultVoiceId);
}
