/*
 * Runs media generation through PiAPI tasks relayed by the backend. RunForUrl picks the model
 * definition for the requested media kind, chooses the PiAPI task type name and the usage
 * category, and hands off to RunTaskAsync. RunTaskAsync submits the task, then polls its status
 * every few seconds until it completes, fails or runs out of polls. The completed task's output is
 * searched for a URL, first under the definition's output field and then anywhere in output.
 * LastPermanentError is cleared for each task and set only on a permanent HTTP error or a task
 * reported as failed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AILib.Internal;
using Newtonsoft.Json.Linq;
using PelnoRo.Models;
using Utils;
using static PelnoRo.CoreServices;
using AILib;

/// <summary>
/// PiAPI tasks through the backend proxy: POST /api/piapi/task creates one, GET
/// /api/piapi/task/{id} polls it until completed or failed. Each media kind uses the model
/// definition given for it at construction; the result URL sits under output at the definition's
/// output field.
/// </summary>
public class PiAPIClient : TaskMediaClient
{
    /// <summary>
    /// Together with MaxPolls this bounds the wait: 200 polls at 3 seconds each is about ten
    /// minutes of delays before giving up, not counting request time.
    /// </summary>
    private const float PollSeconds = 3f;
    private const int MaxPolls = 200;

    /// <summary>
    /// Any of these may be null, and a null definition makes that media kind unsupported through
    /// Supports.
    /// </summary>
    private readonly ModelRegistry.PiAPIModelDef imageDef, videoDef, musicDef, sfxDef, meshDef;

    public PiAPIClient(ModelRegistry.PiAPIModelDef ImageDef = null, ModelRegistry.PiAPIModelDef VideoDef = null,
        ModelRegistry.PiAPIModelDef MusicDef = null, ModelRegistry.PiAPIModelDef SfxDef = null,
        ModelRegistry.PiAPIModelDef MeshDef = null, string Label = null) : base(Label ?? "PiAPI")
    {
        imageDef = ImageDef; videoDef = VideoDef; musicDef = MusicDef; sfxDef = SfxDef; meshDef = MeshDef;
    }

    protected override ModelRegistry.VideoParamSpec VideoSpec => videoDef?.VideoParams;

    protected override bool Supports(MediaKind kind) => DefFor(kind) != null;

    private ModelRegistry.PiAPIModelDef DefFor(MediaKind kind) => kind switch
    {
        MediaKind.Image => imageDef,
        MediaKind.Video => videoDef,
        MediaKind.Music => musicDef,
        MediaKind.Sfx => sfxDef,
        MediaKind.Mesh => meshDef,
        _ => null
    };

    protected override async Task<string> RunForUrl(MediaKind kind, JObject input, string label, string assetPath, bool hasInputImage, CancellationToken ct)
    {
        var def = DefFor(kind);
        // The img2img task type is used only for an image request that has an input image, and
        // only when the definition names one; every other case uses the plain TaskType.
        string taskTypeName = hasInputImage && kind == MediaKind.Image && def.Img2ImgTaskType != null ? def.Img2ImgTaskType : def.TaskType;
        // This usage category goes into the request context and is separate from the PiAPI task
        // type name chosen above.
        var taskType = kind switch
        {
            MediaKind.Image => hasInputImage ? TaskType.ImageEdit : TaskType.Image,
            MediaKind.Mesh => TaskType.ImageTo3D,
            _ => TaskType.Generate
        };
        var task = await RunTaskAsync(def.ModelId, taskTypeName, input, label, taskType, ProviderName, assetPath, null, ct);
        if (task == null) return null;
        // Falls back to searching the whole output object when the definition's output field holds
        // no URL.
        return FirstUrl(task["output"]?[def.OutputField]) ?? FirstUrl(task["output"]);
    }

    /// <summary>Creates a task and returns its data once completed (with "output"), or null on failure.</summary>
    public async Task<JObject> RunTaskAsync(string model, string taskTypeName, object input, string label, TaskType taskType,
        string providerName, string assetPath = null, object config = null, CancellationToken ct = default)
    {
        LastPermanentError = null;
        var request = new JObject { ["model"] = model, ["task_type"] = taskTypeName, ["input"] = JToken.FromObject(input) };
        if (config != null) request["config"] = JToken.FromObject(config);
        // The request is wrapped with generation context (game, asset path, provider) for the
        // backend, while only the bare request is logged below.
        string body = AiPayloadBuilder.WithContext(request, FeatureIds.Generation, taskType, label,
            AIGameDefinition.CurrentGameId, assetPath, providerName ?? ProviderName).ToAiJson();
        AIDebugLogger.LogRequest($"{providerName ?? ProviderName} {label}", request.ToString(), AILogType.General, model);

        var submit = await BackendNetworkUtils.HttpPostJsonWithBearer($"{Auth.ApiBaseUrl}/api/piapi/task", body, 60, ct);
        if (!submit.Success)
        {
            // Only permanent HTTP errors are recorded, so transient submit failures leave
            // LastPermanentError null and callers can tell the two apart.
            if (LLMException.IsPermanentHttpError(submit.ResponseCode)) LastPermanentError = submit.ErrorMessage;
            Logger.LogWarning($"[PiAPI] {label} submit failed: {submit.ErrorMessage}");
            return null;
        }

        // The task sits under data in each response; if data is missing, the loop never runs and
        // the call ends as not completed.
        var data = JObject.Parse(submit.Response)["data"] as JObject;
        for (int poll = 0; poll < MaxPolls && data != null; poll++)
        {
            // Lowercased so the checks match any casing, e.g. Completed counts as completed.
            string status = ((string)data["status"])?.ToLowerInvariant();
            if (status == "completed") return data;
            if (status == "failed")
            {
                LastPermanentError = (string)data.SelectToken("error.message") ?? "failed";
                Logger.LogWarning($"[PiAPI] {label} failed: {data["error"]}");
                return null;
            }
            string id = (string)data["task_id"];
            if (string.IsNullOrEmpty(id)) return null;

            await Task.Delay(TimeSpan.FromSeconds(PollSeconds), ct);
            var result = await BackendNetworkUtils.HttpGetWithBearer($"{Auth.ApiBaseUrl}/api/piapi/task/{Uri.EscapeDataString(id)}");
            // A failed poll, or one without a data object, keeps the previous state and still uses
            // up one of the MaxPolls attempts.
            if (result.Success) data = JObject.Parse(result.Response)["data"] as JObject ?? data;
        }
        Logger.LogWarning($"[PiAPI] {label} did not complete");
        return null;
    }
}
