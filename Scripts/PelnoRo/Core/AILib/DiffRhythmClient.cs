/*
 * Generates music through a backend RunPod DiffRhythm endpoint in three stages. SynthesizeMusic
 * checks the prompt and duration and builds the request, and BackendAudioRunPod submits it through
 * SendWrappedRequest. PollRunPodDiffRhythmStatus then asks the backend fetch endpoint about the
 * job's status_url until an audio URL appears. The audio is downloaded, optionally written into
 * the generation cache, logged with its elapsed time, and returned as both AudioData and raw
 * bytes. Each failure checked along the way is logged and turned into a (null, null) result.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;
using Utils;

namespace PelnoRo.Core.AILib;

public class DiffRhythmClient : IMusicGenerator
{
    /// <summary>
    /// Attached to the context of every submit and poll payload, and stays null unless a caller
    /// sets it.
    /// </summary>
    public string ProviderName;
    /// <summary>
    /// Seconds to wait between status checks; the first check runs right after submit, with no
    /// wait.
    /// </summary>
    private readonly float pollStatusEverySeconds;

    public DiffRhythmClient(float pollEverySeconds = 5f)
    {
        this.pollStatusEverySeconds = pollEverySeconds;
    }

    /// <summary>
    /// DiffRhythm-specific music generation using RunPod audio API
    /// </summary>
    public async Task<(AudioData audioData, byte[] rawData)> SynthesizeMusic(
        bool forceInstrumental = true,
        string lyrics = null,
        string prompt = null,
        string assetPath = null,
        double? duration = default,
        string mediaType = null)
    {
        // Validation
        if (string.IsNullOrWhiteSpace(prompt))
        {
            CoreServices.Logger.LogError("GenerateMusicRunPod: prompt cannot be empty");
            return (null, null);
        }

        // Started before the duration check, so the logged time covers submit, polling, download
        // and cache write; it is stopped only on the success path.
        Stopwatch stopwatch = Stopwatch.StartNew();
        var musicType = forceInstrumental ?  "Background Music":"Theme Music";

        // Validate duration range for DiffRhythm
        if (duration.HasValue && duration.Value != 95.0) // 95 is valid for the short mode
        {
            // Any value other than 95 must fall between 96 and 285 inclusive: 120 passes, while 90
            // or 300 returns (null, null); a null duration skips this check.
            if (duration.Value < 96 || duration.Value > 285)
            {
                CoreServices.Logger.LogError("GenerateMusicRunPod: durationSeconds must be 95 or between 96 and 285 seconds");
                return (null, null);
            }
        }

        var url = CoreServices.Auth.ApiBaseUrl + "/api/runpoddiffrhythm/run";

        // Lyrics are sent only when vocals are allowed and the lyrics are non-empty, otherwise as
        // an empty string; audio_length truncates the duration to whole seconds (150.9 becomes
        // 150) and defaults to 95 when none is given.
        var request = new DiffRhythmRequest
        {
            input = new DiffRhythmInputWrapper
            {
                inputs = new DiffRhythmInputs
                {
                    style_prompt = prompt,
                    lyrics = !forceInstrumental && !string.IsNullOrEmpty(lyrics) 
                        ? lyrics  // Use provided vocal lyrics
                        : ""                                  // Leave blank for instrumental/auto-gen
                },
                parameters = new DiffRhythmParameters
                {
                    audio_length = duration.HasValue ? (int)duration.Value : 95,
                    batch_infer_num = 1,
                    cfg_strength = 4.0f,
                    steps = 32,
                    chunked = true
                }
            }
        };
        
        return await BackendAudioRunPod(
            url, 
            request, 
            audioType: "mpeg", 
            audioName: null, 
            assetPath, 
            stopwatch, 
            musicType, 
            prompt);
    }


    /// <summary>
    /// The second element holds the downloaded audio bytes.
    /// </summary>
    private async Task<(AudioData audioData, byte[] jsonData)> BackendAudioRunPod(
        string url, 
        object payload, 
        string audioType, 
        string audioName, 
        string assetPath, 
        Stopwatch stopwatch, 
        string musicType, 
        string prompt)
    {
        var submitResult = await SendWrappedRequest(
            url,
            payload,
            audioName,
            "Backend DiffRhythm Submit",
            assetPath
        );

        var submitResponse = JsonUtils.DeserializeFromAI<DiffRhythmSubmitResponse>(submitResult);
        // Submit must yield a parsed response, because its status_url is the only handle polling
        // has on the job.
        if (submitResponse == null)
        {
            CoreServices.Logger.LogError("DiffRhythm submit failed - no response returned");
            return (null, null);
        }

        string audioUrl = await PollRunPodDiffRhythmStatus(submitResponse.status_url, audioName, assetPath);
      
        if (audioUrl == null)
        {
            CoreServices.Logger.LogError("DiffRhythm polling failed - no audio URL returned");
            return (null, null);
        }

        // Download complete audio from presigned URL
        byte[] audioBytes = await CoreServices.Http.GetBytesAsync(audioUrl);
        // An empty download counts as a failure just like a null one, so AudioData is never built
        // from zero bytes.
        if (audioBytes == null || audioBytes.Length == 0)
        {
            CoreServices.Logger.LogError($"Failed to download DiffRhythm audio from {audioUrl}");
            return (null, null);
        }

        // assetPath is combined with the cache root, so it must be a relative path. A null
        // assetPath skips the cache write.
        if (assetPath != null)
        {
            FileUtils.WriteAllBytesWithDirectory(
                System.IO.Path.Combine(PathLocations.GenerationCacheRoot, assetPath),
                audioBytes
            );
        }

        stopwatch.Stop();
        AIDebugLogger.LogResponse(
            "DiffRhythm " + musicType,
            $"Generated in {stopwatch.Elapsed.TotalSeconds:F2}s\n{prompt}",
            (float)stopwatch.Elapsed.TotalSeconds
        );

        var audioData = AudioData.FromBytes(audioBytes, audioType, audioUrl);
        return (audioData, audioBytes);
    }


    /// <summary>
    /// Each pass posts a context-only payload to the backend fetch endpoint with the RunPod status
    /// URL escaped into the query string, and the loop ends only through one of its returns: a
    /// usable audio URL, a failed request or a FAILED status.
    /// </summary>
    private async Task<string> PollRunPodDiffRhythmStatus(string statusUrl, string audioName, string assetPath = null)
    {

        while (true)
        {
            var req = new WrappedPayloadRequest();
            var wrapped = Utils.AiPayloadBuilder.WithContext(
                req,
                Models.FeatureIds.MusicGeneration,
                Models.TaskType.RunPod,
                audioName,
                AIGameDefinition.CurrentGameId,
                createdAssetId: assetPath,
                ProviderName
            );

            var fetchJson = Utils.AiPayloadBuilder.ToAiJson(wrapped);
            var response = await BackendNetworkUtils.HttpPostJsonWithBearer(
                CoreServices.Auth.ApiBaseUrl + "/api/runpoddiffrhythm/fetch?url=" +
                BackendNetworkUtils.Escape(statusUrl),
                fetchJson);

            if (!response.Success)
            {
                CoreServices.Logger.LogError($"DiffRhythm polling failed: {response.ErrorMessage}");
                return null;
            }

            // Any occurrence of FAILED in the raw body, in any letter case, ends polling with null
            // before the JSON is parsed.
            if (response.Response.Contains("FAILED", StringComparison.OrdinalIgnoreCase))
            {
                CoreServices.Logger.LogError("DiffRhythm generation failed");
                return null;
            }

            // Parse the status response to get the audio URL
            using (JsonDocument doc = JsonDocument.Parse(response.Response))
            {
                // A body with no url property, or whose url is empty or doesn't start with http,
                // counts as still running and leads to another wait.
                if (doc.RootElement.TryGetProperty("url", out var urlElement))
                {
                    var audioUrl = urlElement.GetString();
                    if (!string.IsNullOrEmpty(audioUrl) && audioUrl.StartsWith("http"))
                    {
                        CoreServices.Logger.Log($"DiffRhythm generation completed, preparing download");
                        return audioUrl;
                    }
                }
            }

            await Task.Delay(TimeSpan.FromSeconds(pollStatusEverySeconds));
        }
    }


    /// <summary>
    /// Wraps the payload in the music-generation context, logs that JSON, then posts it with a
    /// bearer token fetched anew on each call; returns the raw response text, or null when the HTTP
    /// helper returns null.
    /// </summary>
    private async Task<string> SendWrappedRequest(
        string url, 
        object payload, 
        string audioName, 
        string logTitle, 
        string assetPath = null)
    {
        var wrapped = Utils.AiPayloadBuilder.WithContext(
            payload,
            Models.FeatureIds.MusicGeneration,
            Models.TaskType.RunPod,
            audioName,
            AIGameDefinition.CurrentGameId,
            createdAssetId: assetPath,
            ProviderName
        );
        AIDebugLogger.LogRequest(logTitle, Utils.AiPayloadBuilder.ToAiJson(wrapped));

        var token = await CoreServices.Auth.AcquireTokenAsync();
        var headers = new System.Collections.Generic.Dictionary<string, string>
        {
            ["Content-Type"] = "application/json",
            ["Authorization"] = "Bearer " + token
        };

        var bodyJson = Utils.JsonUtils.SerializeForAI(wrapped);
        var resp = await CoreServices.Http.PostJsonAsync(url, bodyJson, headers);
        if (resp == null)
        {
            CoreServices.Logger.LogError($"POST {url} failed");
            return null;
        }
        return resp;
    }
}
