using Newtonsoft.Json;

/// <summary>
/// One voice from a voice-design request: the generated voice's id and its sample audio.
/// </summary>
public class ElevenLabsVoicePreview
{
    [JsonProperty("generated_voice_id")] public string GeneratedVoiceId;
    [JsonProperty("audio_base_64")] public string AudioBase64;
    [JsonProperty("media_type")] public string MediaType;
    [JsonProperty("duration_secs")] public float DurationSeconds;
}
