using System.Threading;
using System.Threading.Tasks;

using PelnoRo;

/// <summary>
/// Interface for Text-to-Speech generators.
/// </summary>
public interface ITtsGenerator
{
    /// <summary>
    /// Gets the default voice ID for this TTS provider. This is the voice used
    /// when no specific voice is requested.
    /// </summary>
    string DefaultVoiceId { get; }

    /// <summary>
    /// Whether this TTS provider supports embedding emotive cues or sounds
    /// within the {text} string.
    /// </summary>
    bool SupportsExpressiveText => false;

    /// <summary>
    /// Whether this TTS provider supports creating new voices.
    /// </summary>
    bool SupportsVoiceCreation => false;

    /// <summary>
    /// Whether this TTS provider supports streaming audio synthesis.
    /// </summary>
    bool SupportsStreaming => false;

    /// <summary>
    /// Synthesizes text to speech and returns the audio as an AudioData struct.
    /// </summary>
    Task<AudioData> Synthesize(string text, string voiceId = null, string performance = null, string assetPath = null);

    /// <summary>
    /// Synthesizes text to speech along with per-character timestamps.
    /// </summary>
    /// <param name="cancellationToken">Optional cancellation.</param>
    Task<PelnoRo.SynthesisWithTimestampsResult> SynthesizeWithTimestamps(string text, string voiceId = null, string performance = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns true if the given voice ID is valid for this TTS provider.
    /// Default behavior is to assume all voice IDs are valid unless they otherwise
    /// override this.
    /// </summary>
    bool IsValidVoiceId(string voiceId) => true;

    /// <summary>
    /// Generates an effect/sound based on a text prompt.
    /// </summary>
    Task<(AudioData Audio, byte[] Data)> SynthesizeSFX(string prompt = null, string assetPath = null);

    /// <summary>
    /// Creates a streaming audio player that will synthesize and play audio directly.
    /// </summary>
    /// <param name="text">The text to synthesize.</param>
    /// <param name="voiceId">The voice to use for synthesis.</param>
    /// <param name="audioSource">The audio source to play audio on.</param>
    /// <param name="performance">Optional performance metadata.</param>
    /// <param name="cancellationToken">Optional cancellation.</param>
    /// <param name="useContext">Whether to use context for this request.</param>
    /// <returns>A streaming audio player ready to play, or null if streaming is not supported.</returns>
    ICoreStreamingAudioPlayer SynthesizeStreaming(string text, string voiceId, object audioSource = null, string performance = null, CancellationToken cancellationToken = default, bool useContext = true) => null;

    /// <summary>
    /// Generates a voice identifier from a description.
    /// </summary>
    /// <param name="voiceDescription">Descriptive information to tune the voice generated.</param>
    Task<string> GenerateVoiceID(string voiceDescription, string characterName);

    /// <summary>
    /// Generates a voice identifier by cloning from audio samples.
    /// </summary>
    Task<string> GenerateVoiceID(string characterName, byte[] audioBytes, string fileName = "sample.mp3", string mimeType = "audio/mpeg");
}
