/*
 * Turns text into speech by running a Replicate prediction and downloading the audio file it
 * produces. Synthesize strips expressive tags, builds a model-specific input object through
 * BuildInput, and sends it to the shared ReplicateClient. It then pulls an audio URL from the
 * prediction output and fetches the clip. Timestamped synthesis and sound effects yield null
 * results, and voice-ID generation hands back the configured default voice.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using static PelnoRo.CoreServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelnoRo.Models;

namespace PelnoRo
{
    /// <summary>
    /// TTS provider that routes through Replicate. MiniMax models get their own input shape;
    /// any other model id falls back to a generic text-only input.
    /// </summary>
    public class ReplicateTtsClient : ITtsGenerator
    {
        private readonly ReplicateClient _client;
        private readonly string _modelId;
        /// <summary>
        /// When set and non-empty, this hash is what the prediction runs against, taking precedence
        /// over _modelId.
        /// </summary>
        private readonly string _versionHash;
        private readonly string _providerName;
        private readonly string _defaultVoiceId;

        public bool SupportsExpressiveText => false;

        public ReplicateTtsClient(ReplicateClient client, string modelId, string providerName, string versionHash = null, string defaultVoiceId = null)
        {
            _client = client;
            _modelId = modelId;
            _versionHash = versionHash;
            _providerName = providerName;
            // Null becomes an empty string, so DefaultVoiceId and both GenerateVoiceID overloads
            // never return null.
            _defaultVoiceId = defaultVoiceId ?? "";
        }

        public string DefaultVoiceId => _defaultVoiceId;

        public async Task<AudioData> Synthesize(string text, string voiceId = null, string prompt = null, string assetPath = null)
        {
            // Blank or whitespace-only text ends the call with null before any prediction is
            // started.
            if (string.IsNullOrWhiteSpace(text)) return null;

            text = ExpressiveTextUtils.StripExpressiveTags(text);

            var input = BuildInput(text, voiceId);
            // A null or empty hash falls back to the model id, but a whitespace-only hash is still
            // used as the version.
            var effectiveVersion = !string.IsNullOrEmpty(_versionHash) ? _versionHash : _modelId;

            var output = await _client.RunPredictionAsync(effectiveVersion, input, "TTS", TaskType.Tts, _providerName, assetPath);
            if (output == null)
            {
                Logger.LogWarning($"[Replicate] TTS ({_providerName}): RunPredictionAsync returned null");
                return null;
            }

            // Only logged when generation logs are enabled, with the output value truncated to 300
            // characters.
            DbgLog($"[Replicate] TTS ({_providerName}): prediction output type={output["output"]?.Type}, value={(output["output"] == null ? null : TextUtils.Truncate(output["output"].ToString(), 300))}");

            // If no URL can be extracted, the result is null without any download attempt.
            string audioUrl = ReplicateClient.ExtractOutputUrl(output, $"TTS:{_providerName}");
            if (string.IsNullOrEmpty(audioUrl)) return null;

            // MiniMax emits mp3. Anything explicitly .wav stays wav.
            var audioType = audioUrl.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ? "wav" : "mpeg";
            DbgLog($"[Replicate] TTS ({_providerName}): downloading audio. URL: {TextUtils.Truncate(audioUrl, 200)}, type: {audioType}");
            // Only the clip is taken from the download result; a null clip is logged and then
            // still returned as null.
            var audioClip = (await _client.DownloadAudio(audioUrl, audioType)).clip;
            if (audioClip == null)
                Logger.LogWarning($"[Replicate] TTS ({_providerName}): audio download returned null clip. URL: {TextUtils.Truncate(audioUrl, 200)}, audioType: {audioType}");
            return audioClip;
        }

        /// <summary>
        /// A model id such as "MiniMax/speech" matches case-insensitively and gets the
        /// text-plus-voice shape; any other id sends text alone, so voiceId is ignored.
        /// </summary>
        private object BuildInput(string text, string voiceId)
        {
            // MiniMax shape: { text, voice_id }. Voice falls back to a stock voice
            // when nothing is supplied.
            if (_modelId.Contains("minimax", StringComparison.OrdinalIgnoreCase))
            {
                return new
                {
                    text = text,
                    voice_id = string.IsNullOrWhiteSpace(voiceId) ? "Casual_Guy" : voiceId,
                };
            }
            // Generic fallback shape: { text }.
            return new { text };
        }

        /// <summary>
        /// Timestamped synthesis is not provided here; callers get an already-completed task whose
        /// result is null.
        /// </summary>
        public Task<SynthesisWithTimestampsResult> SynthesizeWithTimestamps(
            string text, string voiceId = null, string performance = null,
            CancellationToken cancellationToken = default)
            => Task.FromResult<SynthesisWithTimestampsResult>(null);

        /// <summary>
        /// Sound-effect generation likewise completes immediately, with both audio and bytes null.
        /// </summary>
        public Task<(AudioData Audio, byte[] Data)> SynthesizeSFX(string prompt = null, string assetPath = null)
            => Task.FromResult<(AudioData, byte[])>((null, null));

        /// <summary>
        /// Both overloads ignore their arguments and return the default voice, which is empty when
        /// none was configured.
        /// </summary>
        public Task<string> GenerateVoiceID(string voiceDescription, string characterName)
            => Task.FromResult(DefaultVoiceId);

        public Task<string> GenerateVoiceID(string characterName, byte[] audioBytes, string fileName = "sample.mp3", string mimeType = "audio/mpeg")
            => Task.FromResult(DefaultVoiceId);

        /// <summary>
        /// Writes through Logger only while the GenerationLogs debug option is on.
        /// </summary>
        private static void DbgLog(string msg)
        {
            if (GameConfig.Obj.DebugOpts.GenerationLogs)
                Logger.Log("<color=#ADD8E6>[GenerationLogs]</color> " + msg);
        }
    }
}
