/*
 * Runs media generation as Replicate predictions relayed by the backend. RunForUrl maps the media
 * kind to a model identifier and a usage category. RunPredictionAsync submits the prediction and
 * polls it every few seconds until it succeeds, fails, is cancelled or runs out of polls.
 * ExtractOutputUrl then takes the first URL from the finished output. LastPermanentError is
 * cleared for each prediction and set on a permanent HTTP submit error or on a failed or cancelled
 * prediction.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AILib.Internal;
using PelnoRo;
using Newtonsoft.Json.Linq;
using PelnoRo.Models;
using Utils;
using static PelnoRo.CoreServices;
using AILib;

/// <summary>
/// Replicate predictions through the backend proxy: POST /api/replicate/predictions starts one,
/// GET /api/replicate/predictions/{id} polls it until it succeeds or fails. Each media kind uses
/// the model given for it at construction.
/// </summary>
public class ReplicateClient : TaskMediaClient
{
    private const float PollSeconds = 3f;
    /// <summary>
    /// Bounds the wait to 200 polls of 3 seconds, about ten minutes of delays, before the
    /// prediction is abandoned.
    /// </summary>
    private const int MaxPolls = 200;

    /// <summary>
    /// All of these are optional, and a kind whose identifier comes out null is reported as
    /// unsupported.
    /// </summary>
    private readonly string imageModel, imageVersion, videoModel, musicModel, sfxModel, meshModel, meshVersion;
    private readonly ModelRegistry.VideoParamSpec videoParams;

    public ReplicateClient(string ImageModel = null, string ImageVersion = null, string VideoModel = null,
        ModelRegistry.VideoParamSpec VideoParams = null, string MusicModel = null, string SfxModel = null,
        string MeshModel = null, string MeshVersion = null, string Label = null) : base(Label ?? "Replicate")
    {
        imageModel = ImageModel; imageVersion = ImageVersion;
        videoModel = VideoModel; videoParams = VideoParams;
        musicModel = MusicModel; sfxModel = SfxModel;
        meshModel = MeshModel; meshVersion = MeshVersion;
    }

    protected override ModelRegistry.VideoParamSpec VideoSpec => videoParams;

    protected override bool Supports(MediaKind kind) => ModelFor(kind) != null;

    private string ModelFor(MediaKind kind) => kind switch
    {
        MediaKind.Image => imageVersion ?? imageModel,
        MediaKind.Video => videoModel,
        MediaKind.Music => musicModel,
        MediaKind.Sfx => sfxModel,
        MediaKind.Mesh => meshVersion ?? meshModel,
        _ => null
    };

    protected override async Task<string> RunForUrl(MediaKind kind, JObject input, string label, string assetPath, bool hasInputImage, CancellationToken ct)
    {
        var taskType = kind switch
        {
            MediaKind.Image => hasInputImage ? TaskType.ImageEdit : TaskType.Image,
            MediaKind.Mesh => TaskType.ImageTo3D,
            _ => TaskType.Generate
        };
        var prediction = await RunPredictionAsync(ModelFor(kind), input, label, taskType, ProviderName, assetPath, ct);
        // The kind and the provider name form the label used in the missing-URL warning, e.g.
        // Image: followed by the provider name.
        return prediction == null ? null : ExtractOutputUrl(prediction, $"{kind}:{ProviderName}");
    }

    /// <summary>
    /// Runs a prediction for a model (owner/name) or version hash and returns the finished
    /// prediction, or null when it failed, was cancelled or timed out.
    /// </summary>
    public async Task<JObject> RunPredictionAsync(string versionOrModel, object input, string label, TaskType taskType,
        string providerName, string assetPath = null, CancellationToken ct = default)
    {
        LastPermanentError = null;
        // The version field carries whichever identifier ModelFor chose, either an owner/name
        // model or a version hash.
        var request = new JObject { ["version"] = versionOrModel, ["input"] = JToken.FromObject(input) };
        string body = AiPayloadBuilder.WithContext(request, FeatureIds.Generation, taskType, label,
            AIGameDefinition.CurrentGameId, assetPath, providerName ?? ProviderName).ToAiJson();
        AIDebugLogger.LogRequest($"{providerName ?? ProviderName} {label}", request.ToString(), AILogType.General, versionOrModel);

        var submit = await BackendNetworkUtils.HttpPostJsonWithBearer($"{Auth.ApiBaseUrl}/api/replicate/predictions", body, 60, ct);
        if (!submit.Success)
        {
            // Transient failures leave LastPermanentError null, so callers can tell them apart
            // from permanent ones.
            if (LLMException.IsPermanentHttpError(submit.ResponseCode)) LastPermanentError = submit.ErrorMessage;
            Logger.LogWarning($"[Replicate] {label} submit failed: {submit.ErrorMessage}");
            return null;
        }

        var prediction = JObject.Parse(submit.Response);
        for (int poll = 0; poll < MaxPolls; poll++)
        {
            // Statuses are compared exactly as returned, with no case folding, and any status
            // other than the three handled means the prediction is still running.
            string status = (string)prediction["status"];
            if (status == "succeeded") return prediction;
            if (status == "failed" || status == "canceled")
            {
                // Uses the prediction's error text when there is one, otherwise the status word
                // itself, so a cancelled prediction records canceled.
                LastPermanentError = (string)prediction["error"] ?? status;
                Logger.LogWarning($"[Replicate] {label} {status}: {prediction["error"]}");
                return null;
            }
            string id = (string)prediction["id"];
            // Without an id there is nothing to poll, so the call ends with null and logs no
            // warning.
            if (string.IsNullOrEmpty(id)) return null;

            await Task.Delay(TimeSpan.FromSeconds(PollSeconds), ct);
            var result = await BackendNetworkUtils.HttpGetWithBearer($"{Auth.ApiBaseUrl}/api/replicate/predictions/{Uri.EscapeDataString(id)}");
            // A failed poll keeps the last known prediction and still counts toward MaxPolls.
            if (!result.Success) continue;
            prediction = JObject.Parse(result.Response);
        }
        Logger.LogWarning($"[Replicate] {label} timed out after {MaxPolls} polls");
        return null;
    }

    /// <summary>The result URL of a finished prediction ("output" as a URL, a list of URLs or an object holding one).</summary>
    public static string ExtractOutputUrl(JObject prediction, string label)
    {
        // Null-conditional access means a null prediction yields no URL, only a warning.
        string url = FirstUrl(prediction?["output"]);
        if (url == null) CoreServices.Logger?.LogWarning($"[Replicate] {label}: no URL in prediction output");
        return url;
    }
}
