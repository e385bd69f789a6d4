// Stand-in for the game's server: the media generation proxies — Runware tasks (image, video, audio, 3D, text),
// fal-style queues on any /api/{service}/{model} (submit → status → result), and RunPod DiffRhythm music.
// Outputs are placeholder files sized and timed from each request.
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Backend
{
    /// <summary>
    /// Maps the media generation routes onto the app. Each request is answered by writing its
    /// placeholder file at once and storing the finished result body with Tasks.Create, so later
    /// status calls only report progress from Tasks.Progress and hand back the stored outputs once
    /// done. Make picks the file type through Kind, whose checks run in a fixed order (mesh, then
    /// speech, audio, video, and image last), and QueueResult wraps that file in the response shape
    /// for its kind. Runware tasks are answered inline unless deliveryMethod is async; then the
    /// entry is stored under the task's own UUID so that getResponse can find it. The catch-all
    /// submit route refuses any service name in NotQueues, and both fetch routes take the task id
    /// from the last path segments of the url query.
    /// </summary>
    internal static class MediaProxies
    {
        /// <summary>Providers with routes of their own; any other service name is a fal-style queue.</summary>
        static readonly HashSet<string> NotQueues = new(StringComparer.OrdinalIgnoreCase)
        {
            "openai", "gemini", "claude", "grok", "tripo", "meshy", "rodin", "trellis", "runpodtrellis", "uthana", "runware",
            "runpoddiffrhythm", "replicate", "piapi", "hume", "elevenlabs", "worldlabs", "endings",
        };

        public static void Map(WebApplication app, State state)
        {
            app.MapPost("/api/runware/v1", async (HttpContext ctx) =>
            {
                var (payload, context) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                var tasks = payload as JArray ?? new JArray(payload);
                var data = new JArray();
                foreach (var t in tasks.OfType<JObject>())
                {
                    var (entry, error) = Runware(state, t);
                    if (error != null)
                        return Web.Json(new JObject { ["errors"] = new JArray(new JObject { ["code"] = error.Value.code, ["message"] = error.Value.message, ["taskUUID"] = t["taskUUID"] }) }, 400);
                    if (entry != null) data.Add(entry);
                }
                Web.RecordAiCall(state, ctx, "runware", context, tasks.Count, data.Count, 0);
                return Web.Json(new JObject { ["data"] = data });
            });

            app.MapPost("/api/runpoddiffrhythm/run", async (HttpContext ctx) =>
            {
                var (payload, context) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                var input = payload["input"];
                if (input == null) return Web.Error(400, "input is required");
                double seconds = input["parameters"]?.Value<double?>("audio_length") ?? 95;
                var url = state.SaveMedia(Media.Mp3(seconds), "mp3");
                var id = Tasks.Create(state, "runpoddiffrhythm", "music", new JObject { ["url"] = url }, (JObject)payload);
                Web.RecordAiCall(state, ctx, "runpoddiffrhythm", context, 1, seconds, 0);
                return Web.Json(new JObject { ["jobID"] = id, ["id"] = id, ["status"] = "IN_QUEUE", ["status_url"] = state.BaseUrl + "/runpod/status/" + id });
            });
            app.MapPost("/api/runpoddiffrhythm/fetch", (HttpContext ctx) => RunPodStatus(state, ctx));

            // fal-style queue status/result: ?url= is a status_url (…/status) or a response_url.
            app.MapPost("/api/{service}/fetch", (HttpContext ctx, string service) => QueueFetch(state, ctx));

            // fal-style queue submit on any provider service name and model path.
            app.MapPost("/api/{service}/{**model}", async (HttpContext ctx, string service, string model) =>
            {
                if (NotQueues.Contains(service)) return Web.Error(404, $"no route /api/{service}/{model}");
                model = Uri.UnescapeDataString(model ?? "");
                var (payload, context) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                var p = payload as JObject ?? new JObject();
                var result = QueueResult(state, service + "/" + model, p);
                var id = Tasks.Create(state, service, model, result, p);
                var baseUrl = $"{state.BaseUrl}/queue/{service}/{id}";
                Web.RecordAiCall(state, ctx, service, context, 1, 1, 0);
                return Web.Json(new JObject { ["request_id"] = id, ["status"] = "IN_QUEUE", ["status_url"] = baseUrl + "/status", ["response_url"] = baseUrl, ["queue_position"] = 0 });
            });
        }

        public static IResult QueueFetch(State state, HttpContext ctx)
        {
            var url = ctx.Request.Query["url"].ToString();
            bool status = url.TrimEnd('/').EndsWith("/status");
            var id = url.TrimEnd('/').Split('/').Reverse().Skip(status ? 1 : 0).FirstOrDefault();
            var task = Tasks.Get(state, id);
            if (task == null) return Web.Json(new JObject { ["detail"] = "request not found" }, 404);
            var (done, progress) = Tasks.Progress(state, task);
            if (status || !done)
                return Web.Json(new JObject
                {
                    ["status"] = done ? "COMPLETED" : progress == 0 ? "IN_QUEUE" : "IN_PROGRESS", ["request_id"] = id,
                    ["response_url"] = url.Substring(0, url.Length - (status ? "/status".Length : 0)), ["logs"] = new JArray(),
                });
            return Web.Json(task["outputs"]);
        }

        /// <summary>RunPod-style status: {status, progress} while running, then {status:"COMPLETED", url}.</summary>
        public static IResult RunPodStatus(State state, HttpContext ctx)
        {
            var task = Tasks.Get(state, ctx.Request.Query["url"].ToString().TrimEnd('/').Split('/').Last());
            if (task == null) return Web.Error(404, "job not found");
            var (done, progress) = Tasks.Progress(state, task);
            var resp = new JObject { ["id"] = task["id"], ["status"] = done ? "COMPLETED" : progress == 0 ? "IN_QUEUE" : "IN_PROGRESS", ["progress"] = progress };
            if (done) resp["url"] = task["outputs"]["url"];
            return Web.Json(resp);
        }

        public static double Seconds(JToken t, double fallback)
        {
            if (t == null || t.Type == JTokenType.Null) return fallback;
            var s = t.ToString().Trim().TrimEnd('s', 'S');
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0 ? v : fallback;
        }

        /// <summary>What a generation request makes, from the model name and the request's fields: mesh, video, speech, audio or image.</summary>
        public static string Kind(string modelHint, JObject p)
        {
            var m = (modelHint ?? "").ToLowerInvariant();
            if (m.Contains("trellis") || m.Contains("3d") || m.Contains("hunyuan") || m.Contains("mesh")) return "mesh";
            if (m.Contains("tts") || m.Contains("speech") || (p["text"] != null && p["prompt"] == null) || p["gen_text"] != null) return "speech";
            if (m.Contains("audio") || m.Contains("music") || m.Contains("sound") || m.Contains("sfx") || m.Contains("beatoven") || m.Contains("cassette")
                || m.Contains("suno") || p["lyrics"] != null || p["seconds_total"] != null) return "audio";
            if (m.Contains("video") || m.Contains("kling") || m.Contains("veo") || m.Contains("wan") || m.Contains("hailuo") || p["start_image_url"] != null) return "video";
            return "image";
        }

        /// <summary>A placeholder output file for a request: (url, kind, extension, seconds).</summary>
        public static (string url, string kind, string ext, double seconds) Make(State state, string modelHint, JObject p)
        {
            var kind = Kind(modelHint, p);
            var m = (modelHint ?? "").ToLowerInvariant();
            switch (kind)
            {
                case "mesh":
                    return (state.SaveMedia(Media.Glb("mesh"), "glb"), kind, "glb", 0);
                case "video":
                {
                    double s = Seconds(p["duration"], 5);
                    return (state.SaveMedia(Media.Mp4(s), "mp4"), kind, "mp4", s);
                }
                case "speech":
                case "audio":
                {
                    double s = kind == "speech"
                        ? Media.SpeechSeconds((string)p["gen_text"] ?? (string)p["text"] ?? (string)p["prompt"] ?? SchemaFiller.TextOf(p))
                        : Seconds(p["duration"] ?? p["seconds_total"] ?? p["total_seconds"], m.Contains("music") || p["lyrics"] != null ? 30 : 5);
                    var (bytes, ext) = Media.Audio(s, (string)p["output_format"] ?? (m.Contains("minimax-music") ? "mp3" : "wav"));
                    return (state.SaveMedia(bytes, ext), kind, ext, s);
                }
                default:
                {
                    var (w, h) = ImageSize(p);
                    return (state.SaveMedia(Media.Png(w, h), "png"), kind, "png", 0);
                }
            }
        }

        /// <summary>The result body of a queue job, by what the model makes (mesh, video, audio or image).</summary>
        static JObject QueueResult(State state, string modelPath, JObject p)
        {
            var (url, kind, ext, seconds) = Make(state, modelPath, p);
            switch (kind)
            {
                case "mesh":
                    var file = new JObject { ["url"] = url, ["content_type"] = "model/gltf-binary", ["file_name"] = "model.glb" };
                    return new JObject { ["model_mesh"] = file, ["model_glb"] = file.DeepClone() };
                case "video":
                    return new JObject { ["video"] = new JObject { ["url"] = url, ["content_type"] = "video/mp4", ["file_name"] = "video.mp4" } };
                case "speech":
                case "audio":
                    JObject File() => new() { ["url"] = url, ["content_type"] = ext == "mp3" ? "audio/mpeg" : "audio/wav", ["file_name"] = "audio." + ext, ["duration"] = seconds };
                    return new JObject { ["audio"] = File(), ["audio_file"] = File(), ["audio_url"] = File() };
            }
            var (w, h) = ImageSize(p);
            int n = Math.Clamp(p.Value<int?>("num_images") ?? 1, 1, 4);
            var images = new JArray(new JObject { ["url"] = url, ["width"] = w, ["height"] = h, ["content_type"] = "image/png" });
            for (int i = 1; i < n; i++) images.Add(new JObject { ["url"] = state.SaveMedia(Media.Png(w, h), "png"), ["width"] = w, ["height"] = h, ["content_type"] = "image/png" });
            return new JObject { ["images"] = images, ["image"] = images[0].DeepClone(), ["prompt"] = p["prompt"], ["seed"] = p["seed"] ?? 0 };
        }

        static (int w, int h) ImageSize(JObject p)
        {
            if (p["image_size"] is JObject size && size.Value<int?>("width") is int w && size.Value<int?>("height") is int h) return (w, h);
            if (p.Value<int?>("width") is int w2 && p.Value<int?>("height") is int h2) return (w2, h2);
            return Media.Size(null, (string)p["image_size"] ?? (string)p["aspect_ratio"] ?? "1:1");
        }

        /// <summary>One Runware task: its data entry (sync), a processing entry (async), or an error.</summary>
        static (JObject entry, (string code, string message)? error) Runware(State state, JObject t)
        {
            var type = (string)t["taskType"];
            var uuid = (string)t["taskUUID"] ?? Guid.NewGuid().ToString();
            if (type == "getResponse")
            {
                var task = Tasks.Get(state, uuid);
                if (task == null) return (null, ("unsupportedTask", "no task with this taskUUID"));
                var (done, _) = Tasks.Progress(state, task);
                return (done ? (JObject)task["outputs"] : new JObject { ["taskType"] = task["kind"], ["taskUUID"] = uuid, ["status"] = "processing" }, null);
            }
            var entry = new JObject { ["taskType"] = type, ["taskUUID"] = uuid, ["status"] = "success", ["cost"] = 0 };
            var prompt = (string)t["positivePrompt"] ?? "";
            switch (type)
            {
                case "imageInference":
                {
                    int w = t.Value<int?>("width") ?? 1024, h = t.Value<int?>("height") ?? 1024;
                    if (string.IsNullOrWhiteSpace(prompt) && t["seedImage"] == null && t["referenceImages"] == null) return (null, ("invalidPositivePrompt", "positivePrompt is required"));
                    entry["imageUUID"] = Guid.NewGuid().ToString();
                    entry["imageURL"] = state.SaveMedia(Media.Png(w, h), "png");
                    break;
                }
                case "videoInference":
                    entry["videoUUID"] = Guid.NewGuid().ToString();
                    entry["videoURL"] = state.SaveMedia(Media.Mp4(Seconds(t["duration"], 5)), "mp4");
                    break;
                case "audioInference":
                {
                    var speech = (string)t["speech"]?["text"];
                    double seconds = speech != null ? Media.SpeechSeconds(speech) : Seconds(t["duration"], 10);
                    var (bytes, ext) = Media.Audio(seconds, (string)t["outputFormat"]);
                    entry["audioUUID"] = Guid.NewGuid().ToString();
                    entry["audioURL"] = state.SaveMedia(bytes, ext);
                    entry["duration"] = seconds;
                    break;
                }
                case "3dInference":
                    entry["modelURL"] = state.SaveMedia(Media.Glb("mesh"), "glb");
                    entry["outputs"] = new JObject { ["modelURL"] = entry["modelURL"] };
                    break;
                case "textInference":
                {
                    var text = SchemaFiller.TextOf(t["messages"] ?? t);
                    entry["text"] = new SchemaFiller(text).Sentence(16);
                    break;
                }
                default:
                    return (null, ("unsupportedTaskType", "unsupported taskType: " + type));
            }
            if ((string)t["deliveryMethod"] != "async") return (entry, null);
            Tasks.Create(state, "runware", type, entry, t, uuid);
            return (new JObject { ["taskType"] = type, ["taskUUID"] = uuid, ["status"] = "processing" }, null);
        }
    }
}
