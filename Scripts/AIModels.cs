using Utils;

/// <summary>
/// Central repository for current AI models across all pipelines.
/// Centralizes model management for easy updates and consistency across implementations.
/// Includes OpenAI, Gemini, Grok, and Claude model constants.
/// </summary>
public static class AIModels
{

    /// <summary>
    /// These constants are compile-time values, so callers in other assemblies keep the old string
    /// until they are rebuilt.
    /// </summary>
    public const string CURRENT_OPENAI_REST_MODEL = "gpt-4o";
    public const string CURRENT_OPENAI_REALTIME_MODEL = "gpt-realtime";
    public const string CURRENT_OPENAI_IMAGE_MODEL = "dall-e-3";
    public const string CURRENT_STABILITY_MODEL = "stable-diffusion-xl-1024-v1-0";

    /// <summary>
    /// GetGeminiModel also returns this for Economical and for any unmatched quality.
    /// </summary>
    public const string CURRENT_GEMINI_JSON_MODEL = "gemini-2.5-flash-lite";
    public const string CURRENT_GEMINI_REALTIME_MODEL = "gemini-2.0-flash-exp";

    /// <summary>
    /// ElevenLabs TTS models
    /// </summary>
    public static readonly string[] ELEVENLABS_TTS_MODELS = new string[] {
        "eleven_v3",                  // Latest and most expressive
        "eleven_turbo_v2_5",          // Low latency, multilingual optimized
        "eleven_turbo_v2",            // Low latency, English only
        "eleven_multilingual_v2",     // High quality multilingual (older)
        "eleven_flash_v2_5",          // Ultra-low latency multilingual (75ms)
        "eleven_flash_v2",            // Ultra-low latency English (75ms)
        "eleven_monolingual_v1",      // English only, v1 (older)
        "eleven_english_v1"           // English only, v1 (oldest)
    };

    /// <summary>
    /// ElevenLabs Text-to-Voice Design models
    /// </summary>
    public static readonly string[] ELEVENLABS_TTV_MODELS = new string[] {
        "eleven_ttv_v3",              // Latest text-to-voice model
        "eleven_ttv_v2",              // Previous version
        "eleven_ttv_v1"               // Original version
    };

    /// <summary>
    /// This should stay equal to the first entry of ELEVENLABS_TTV_MODELS, which is listed newest
    /// first.
    /// </summary>
    public const string CURRENT_ELEVENLABS_TTV_MODEL = "eleven_ttv_v3";

    public const string CURRENT_HUME_MODEL_VERSION = "2";

    /// <summary>
    /// The model string carries its own version suffix and must be sent exactly as written.
    /// </summary>
    public const string CURRENT_TRIPO_MODEL = "v3.1-20260211";

    /// <summary>
    /// The text-to-3D endpoint sits under v2 while the others sit under v1, so they cannot share
    /// one base path.
    /// </summary>
    public const string MESHY_TEXT_TO_3D_ENDPOINT = "https://api.meshy.ai/openapi/v2/text-to-3d";
    public const string MESHY_IMAGE_TO_3D_ENDPOINT = "https://api.meshy.ai/openapi/v1/image-to-3d";
    public const string MESHY_MULTI_IMAGE_TO_3D_ENDPOINT = "https://api.meshy.ai/openapi/v1/multi-image-to-3d";
    public const string MESHY_RIGGING_ENDPOINT = "https://api.meshy.ai/openapi/v1/rigging";

    /// <summary>
    /// Values are in seconds; convert them where a client takes a TimeSpan or milliseconds.
    /// </summary>
    public const int HTTP_TIMEOUT_STANDARD = 300; // 5 minutes for LLM processing
    public const int HTTP_TIMEOUT_SHORT = 120; // 2 minutes for quick requests  
    /// <summary>
    /// Kept apart from HTTP_TIMEOUT_STANDARD so that one can change without the other, even though
    /// both are 300 today.
    /// </summary>
    public const int UNITY_WEB_REQUEST_TIMEOUT = 300; // 5 minutes for Unity requests (Unity uses seconds directly)

    /// <summary>
    /// Gets the appropriate Gemini model based on quality preference
    /// </summary>
    /// <param name="quality">Model quality level</param>
    /// <returns>Gemini 2.5 model string optimized for the quality level</returns>
    public static string GetGeminiModel(ModelQuality? quality)
    {


        // A null quality falls to the default arm, so it gets the same flash-lite model as
        // Economical.
        return quality switch
        {
            ModelQuality.Expensive => "gemini-2.5-pro",  // Latest Gemini Pro for maximum quality
            ModelQuality.Balanced => "gemini-2.5-flash", // Latest Gemini Flash for balanced performance
            ModelQuality.Economical => AIModels.CURRENT_GEMINI_JSON_MODEL, // Keep flash-lite for speed/cost
            _ => AIModels.CURRENT_GEMINI_JSON_MODEL
        };
    }

    /// <summary>
    /// Gets the appropriate Grok model based on quality preference
    /// </summary>
    /// <param name="quality">Model quality level</param>
    /// <returns>Grok model string optimized for the quality level</returns>
    public static string GetGrokModel(ModelQuality quality)
    {


        // Only Expensive gets the full model; Balanced, Economical, Cheapest and any other value
        // all get the fast variant.
        return quality switch
        {
            ModelQuality.Expensive => "grok-3-latest",       // Grok 3 for maximum quality
            _ => "grok-3-fast-latest"                        // Grok 3 Fast for all other cases
        };
    }

    /// <summary>
    /// Gets the appropriate Claude model based on quality preference
    /// </summary>
    /// <param name="quality">Model quality level</param>
    /// <returns>Claude model string optimized for the quality level</returns>
    public static string GetClaudeModel(ModelQuality quality)
    {


        // An unlisted quality value gets the Balanced model rather than throwing.
        return quality switch
        {
            ModelQuality.Expensive => "claude-opus-4-1-20250805",      // Opus 4.1 - Best reasoning
            ModelQuality.Balanced => "claude-sonnet-4-20250514",       // Sonnet 4 - Balanced quality and speed
            ModelQuality.Economical => "claude-3-5-sonnet-20241022",   // Sonnet 3.5 - Lower cost
            ModelQuality.Cheapest => "claude-3-5-haiku-20241022",      // Haiku 3.5 - Fastest and cheapest
            _ => "claude-sonnet-4-20250514"                           // Sonnet 4 - Balanced quality and speed
        };
    }
}
