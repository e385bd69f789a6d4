/*
 * Synthesizes speech through a PiAPI task: Synthesize strips expressive tags from the text and
 * sends it with a reference audio URL as the voice prompt. It then reads the audio link from the
 * response's output object and downloads it as wav. Timestamp and sound-effect calls do no work,
 * and both voice-generation overloads return the default reference URL.
 */
namespace PelnoRo;

using System.Threading;
using System.Threading.Tasks;
using PelnoRo.Models;
using Newtonsoft.Json.Linq;

public class PiAPITtsClient : ITtsGenerator
{
	// Default reference audio used as a voice prompt.
	private const string DefaultRefAudioUrl = "https://storage.googleapis.com/falserverless/example_inputs/reference_audio.wav";

	// Ignores performance instructions
	public bool SupportsExpressiveText => false;

	private readonly PiAPIClient _client;
	private readonly string _modelId;
	private readonly string _taskType;
	/// <summary>
	/// Key under the response's "output" object that holds the audio download URL.
	/// </summary>
	private readonly string _outputField;
	private readonly string _providerName;

	public PiAPITtsClient(PiAPIClient client, string modelId, string taskType, string outputField, string providerName)
	{
		_client = client;
		_modelId = modelId;
		_taskType = taskType;
		_outputField = outputField;
		_providerName = providerName;
	}

	// Return the default reference audio URL as the voice ID (no voice cloning)
	public string DefaultVoiceId => DefaultRefAudioUrl;

	// PiAPI straight TTS: synthesise using reference audio as voice prompt
	public async Task<AudioData> Synthesize(string text, string? voiceId = null, string? prompt = null, string? assetPath = null)
	{
		// Blank text returns null without calling the service, so callers must handle null despite
		// the non-nullable return type.
		if (string.IsNullOrWhiteSpace(text))
			return null!;

		// PiAPI has no native expression markup — strip control tags before sending.
		text = ExpressiveTextUtils.StripExpressiveTags(text);

		// voiceId is sent as ref_audio, so it must be an audio URL, such as the one
		// GenerateVoiceID returns.
		string refAudio = string.IsNullOrWhiteSpace(voiceId) ? DefaultRefAudioUrl : voiceId;
		var payload = new
		{
			text = text,
			ref_audio = refAudio
		};

		var toolParams = new
		{
			service_mode = "public"
		};

		JObject responseJObject = await _client.RunTaskAsync(_modelId, _taskType, payload, "TTS", TaskType.TTS3Flash, _providerName, assetPath, toolParams);
		if (responseJObject == null)
		{
			return null!;
		}

		// With _outputField set to "audio_url", this reads response["output"]["audio_url"]; a
		// missing object or key yields null, which is returned.
		string? downloadAudioUrl = (string?)responseJObject?["output"]?[_outputField];
		if (string.IsNullOrEmpty(downloadAudioUrl))
		{
			return null!;
		}

		// Only the AudioData is kept; the second value from DownloadAudio is discarded.
		var (audioData, _) = await _client.DownloadAudio(downloadAudioUrl, "wav");
		return audioData;
	}

	// Not implemented by this provider
	public Task<SynthesisWithTimestampsResult?> SynthesizeWithTimestamps(
		string text,
		string? voiceId = null,
		string? performance = null,
		CancellationToken cancellationToken = default)
		=> Task.FromResult<SynthesisWithTimestampsResult?>(null);

	/// <summary>
	/// Resolves to a tuple of two nulls rather than throwing.
	/// </summary>
	public Task<(AudioData Audio, byte[] Data)> SynthesizeSFX(string? prompt = null, string? assetPath = null) => Task.FromResult<(AudioData Audio, byte[] Data)>((null!, null!));
	public Task<string> GenerateVoiceID(string voiceDescription, string characterName) => Task.FromResult<string>(DefaultVoiceId);
	public Task<string> GenerateVoiceID(string characterName, byte[] audioBytes, string fileName = "sample.mp3", string mimeType = "audio/mpeg") => Task.FromResult<string>(DefaultVoiceId);
}
