// Stand-in for the game's server: the remaining provider proxies — Replicate predictions, PiAPI tasks, Hume and
// ElevenLabs speech, World Labs (Marble) splat worlds and Stability images. Outputs are computed from each request.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Backend
{
    /// <summary>
    /// Serves imitation endpoints for several media providers. Replicate, PiAPI and World Labs
    /// build their output when the request is submitted, using MediaProxies.Make or World, and
    /// store it with Tasks.Create. The result is reported only once Tasks.Progress says the task is
    /// done. Replicate and PiAPI always answer the submission itself as not done, while a World
    /// Labs operation is checked even on submission. Hume, ElevenLabs and Stability return
    /// generated audio or images inline as base64. Hume generations, voices and worlds are kept in
    /// state.Tasks under prefixed keys that the list routes filter on, and a Hume voice can only be
    /// made from a generation id stored earlier. Most generation routes, but not Stability or the
    /// voice routes, log the call through Web.RecordAiCall.
    /// </summary>
    internal static class ProviderProxies
    {
        public static void Map(WebApplication app, State state)
        {
            // ---- Replicate: {id, status} → poll GET until "succeeded" with output URL(s) ----
            app.MapPost("/api/replicate/predictions", async (HttpContext ctx) =>
            {
                var (payload, context) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                var version = (string)payload["version"] ?? (string)payload["model"];
                if (string.IsNullOrEmpty(version) || payload["input"] is not JObject input) return Web.Json(new JObject { ["detail"] = "version and input are required" }, 422);
                var (url, kind, _, _) = MediaProxies.Make(state, version, input);
                JToken output = kind == "image" ? new JArray(url) : url;
                var id = Tasks.Create(state, "replicate", version, new JObject { ["output"] = output }, input, "p" + State.NewId());
                Web.RecordAiCall(state, ctx, "replicate", context, 1, 0, 0);
                return Web.Json(Prediction(state, Tasks.Get(state, id), false));
            });
            app.MapGet("/api/replicate/predictions/{id}", (string id) =>
            {
                var task = Tasks.Get(state, id);
                return task == null ? Web.Json(new JObject { ["detail"] = "Not found." }, 404) : Web.Json(Prediction(state, task, true));
            });

            // ---- PiAPI: {code, data:{task_id, status}} → poll GET until "completed" with output ----
            app.MapPost("/api/piapi/task", async (HttpContext ctx) =>
            {
                var (payload, context) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                string model = (string)payload["model"], taskType = (string)payload["task_type"];
                if (string.IsNullOrEmpty(model) || payload["input"] is not JObject input) return Web.Json(new JObject { ["code"] = 400, ["message"] = "model and input are required" }, 400);
                var (url, kind, _, seconds) = MediaProxies.Make(state, model + "/" + taskType, input);
                var output = kind switch
                {
                    "mesh" => new JObject { ["model_file"] = url, ["model_url"] = url },
                    "video" => new JObject { ["video_url"] = url, ["duration"] = seconds },
                    "speech" or "audio" => new JObject { ["audio_url"] = url, ["duration"] = seconds },
                    _ => new JObject { ["image_url"] = url, ["image_urls"] = new JArray(url) },
                };
                var id = Tasks.Create(state, "piapi", taskType, output, (JObject)payload);
                Web.RecordAiCall(state, ctx, "piapi", context, 1, 0, 0);
                return Web.Json(new JObject { ["code"] = 200, ["message"] = "success", ["data"] = PiTask(state, Tasks.Get(state, id), false) });
            });
            app.MapGet("/api/piapi/task/{id}", (string id) =>
            {
                var task = Tasks.Get(state, id);
                return task == null ? Web.Json(new JObject { ["code"] = 404, ["message"] = "task not found" }, 404)
                    : Web.Json(new JObject { ["code"] = 200, ["message"] = "success", ["data"] = PiTask(state, task, true) });
            });

            // ---- Hume: TTS generations with base64 audio; voice design ----
            app.MapPost("/api/hume/v0/tts", async (HttpContext ctx) =>
            {
                var (payload, context) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                var utterances = payload["utterances"] as JArray;
                if (utterances == null || utterances.Count == 0) return Web.Error(400, "utterances are required");
                var text = string.Join(" ", utterances.Select(u => (string)u["text"]));
                var format = (string)payload["format"]?["type"] ?? "mp3";
                int n = Math.Clamp(payload.Value<int?>("num_generations") ?? 1, 1, 5);
                double seconds = Media.SpeechSeconds(text);
                var (bytes, ext) = Media.Audio(seconds, format);
                var gens = new JArray(Enumerable.Range(0, n).Select(_ =>
                {
                    var gid = State.NewId();
                    state.Tasks["humegen:" + gid] = new JObject { ["text"] = text };
                    return new JObject
                    {
                        ["generation_id"] = gid, ["duration"] = seconds, ["file_size"] = bytes.Length,
                        ["encoding"] = new JObject { ["format"] = ext, ["sample_rate"] = ext == "mp3" ? 44100 : 22050 },
                        ["audio"] = Convert.ToBase64String(bytes),
                        ["snippets"] = new JArray { new JArray(utterances.Select((u, i) => new JObject
                        {
                            ["id"] = State.NewId(), ["text"] = u["text"], ["generation_id"] = gid, ["utterance_index"] = i,
                            ["audio"] = Convert.ToBase64String(bytes), ["timestamps"] = WordTimes((string)u["text"], seconds),
                        })) },
                    };
                }));
                Web.RecordAiCall(state, ctx, "hume", context, text.Length, 0, 0);
                return Web.Json(new JObject { ["request_id"] = State.NewId(), ["generations"] = gens });
            });
            app.MapPost("/api/hume/v0/tts/voices", async (HttpContext ctx) =>
            {
                var (payload, _) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                var name = (string)payload["name"];
                if (string.IsNullOrWhiteSpace(name)) return Web.Error(400, "name is required");
                if (!state.Tasks.ContainsKey("humegen:" + (string)payload["generation_id"])) return Web.Error(404, "no such generation_id");
                var id = Guid.NewGuid().ToString();
                state.Tasks["voice:" + id] = new JObject { ["id"] = id, ["name"] = name, ["provider"] = "CUSTOM_VOICE" };
                return Web.Json(state.Tasks["voice:" + id]);
            });
            app.MapGet("/api/hume/v0/tts/voices", () => Web.Json(new JObject
            {
                ["page_number"] = 0, ["page_size"] = 100, ["total_pages"] = 1,
                ["voices_page"] = new JArray(state.Tasks.Where(kv => kv.Key.StartsWith("voice:")).Select(kv => kv.Value)),
            }));

            // ---- ElevenLabs: speech with per-character timing, sound effects, voice design/clone ----
            app.MapPost("/api/elevenlabs/v1/text-to-speech/{voiceId}/with-timestamps", async (HttpContext ctx, string voiceId) =>
            {
                var (payload, context) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                var text = (string)payload["text"];
                if (string.IsNullOrWhiteSpace(text)) return Web.Json(new JObject { ["detail"] = new JObject { ["status"] = "invalid_text", ["message"] = "text is required" } }, 400);
                double seconds = Media.SpeechSeconds(text);
                // Character times are spread evenly over the estimated speech length: 10
                // characters over 2 s give 0.2 s each, so the second character runs from 0.2 to
                // 0.4. The ElevenLabs service instead reports times taken from the generated
                // audio.
                double step = seconds / text.Length;
                Web.RecordAiCall(state, ctx, "elevenlabs", context, text.Length, 0, 0);
                return Web.Json(new JObject
                {
                    ["audio_base64"] = Convert.ToBase64String(Media.Mp3(seconds)),
                    ["alignment"] = new JObject
                    {
                        ["characters"] = new JArray(text.Select(c => c.ToString())),
                        ["character_start_times_seconds"] = new JArray(Enumerable.Range(0, text.Length).Select(i => Math.Round(i * step, 3))),
                        ["character_end_times_seconds"] = new JArray(Enumerable.Range(1, text.Length).Select(i => Math.Round(i * step, 3))),
                    },
                });
            });
            app.MapPost("/api/elevenlabs/v1/sound-generation", async (HttpContext ctx) =>
            {
                var (payload, context) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                if (string.IsNullOrWhiteSpace((string)payload["text"])) return Web.Error(400, "text is required");
                Web.RecordAiCall(state, ctx, "elevenlabs", context, 1, 0, 0);
                return Web.Json(new JObject { ["audio_base64"] = Convert.ToBase64String(Media.Mp3(MediaProxies.Seconds(payload["duration_seconds"], 5))) });
            });
            app.MapPost("/api/elevenlabs/v1/text-to-voice/design", async (HttpContext ctx) =>
            {
                var (payload, _) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                var description = (string)payload["voice_description"];
                if (string.IsNullOrWhiteSpace(description)) return Web.Error(400, "voice_description is required");
                return Web.Json(new JObject
                {
                    ["previews"] = new JArray(new JObject { ["generated_voice_id"] = "gen_" + State.NewId(), ["audio_base_64"] = Convert.ToBase64String(Media.Mp3(Media.SpeechSeconds(description))), ["duration_secs"] = Media.SpeechSeconds(description) }),
                    ["text"] = description,
                });
            });
            app.MapPost("/api/elevenlabs/v1/text-to-voice", async (HttpContext ctx) =>
            {
                var (payload, _) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                var name = (string)payload["voice_name"];
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrEmpty((string)payload["generated_voice_id"])) return Web.Error(400, "voice_name and generated_voice_id are required");
                return Web.Json(NewVoice(state, name));
            });
            app.MapPost("/api/elevenlabs/v1/voices/add", async (HttpContext ctx) =>
            {
                if (!ctx.Request.HasFormContentType) return Web.Error(400, "multipart form expected");
                var form = await ctx.Request.ReadFormAsync();
                if (string.IsNullOrWhiteSpace(form["name"]) || form.Files.Count == 0) return Web.Error(400, "name and files are required");
                return Web.Json(NewVoice(state, form["name"]));
            });
            app.MapGet("/api/elevenlabs/v1/voices", () =>
                Web.Json(new JObject { ["voices"] = new JArray(state.Tasks.Where(kv => kv.Key.StartsWith("elvoice:")).Select(kv => kv.Value)) }));

            // ---- World Labs (Marble): worlds:generate → operations/{id} until done; worlds:list, worlds/{id} ----
            foreach (var root in new[] { "/api/worldlabs/marble/v1", "/marble/v1" })
            {
                app.MapPost(root + "/worlds:generate", async (HttpContext ctx) =>
                {
                    var (payload, context) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                    var prompt = (string)payload["world_prompt"]?["text_prompt"] ?? SchemaFiller.TextOf(payload["world_prompt"]);
                    if (string.IsNullOrWhiteSpace(prompt) && payload["world_prompt"] == null) return Web.Json(new JObject { ["detail"] = "world_prompt is required" }, 422);
                    var worldId = Guid.NewGuid().ToString();
                    var world = World(state, worldId, (string)payload["display_name"] ?? new SchemaFiller(prompt).Sentence(3).TrimEnd('.'), (string)payload["model"] ?? "marble", prompt);
                    state.Tasks["world:" + worldId] = world;
                    var opId = Tasks.Create(state, "worldlabs", "world", world, (JObject)payload, "op_" + State.NewId());
                    Web.RecordAiCall(state, ctx, "worldlabs", context, 1, 0, 0);
                    return Web.Json(Operation(state, Tasks.Get(state, opId)));
                });
                app.MapGet(root + "/operations/{id}", (string id) =>
                {
                    var task = Tasks.Get(state, id);
                    return task == null ? Web.Json(new JObject { ["detail"] = "operation not found" }, 404) : Web.Json(Operation(state, task));
                });
                app.MapPost(root + "/worlds:list", () =>
                    Web.Json(new JObject { ["worlds"] = new JArray(state.Tasks.Where(kv => kv.Key.StartsWith("world:")).Select(kv => kv.Value)), ["next_page_token"] = null }));
                app.MapGet(root + "/worlds/{id}", (string id) =>
                    state.Tasks.TryGetValue("world:" + id, out var w) ? Web.Json(new JObject(w) { ["world"] = w.DeepClone() }) : Web.Json(new JObject { ["detail"] = "world not found" }, 404));
            }

            // ---- Stability: text-to-image with base64 artifacts ----
            app.MapPost("/v1/generation/{engine}/text-to-image", async (HttpContext ctx, string engine) =>
            {
                var (payload, _) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                if (payload["text_prompts"] is not JArray prompts || prompts.Count == 0) return Web.Json(new JObject { ["name"] = "bad_request", ["message"] = "text_prompts is required" }, 400);
                // Seeds are always 0 to n-1, and any seed in the request is ignored, unlike the
                // Stability API, which accepts a requested seed.
                int w = payload.Value<int?>("width") ?? 1024, h = payload.Value<int?>("height") ?? 1024, n = Math.Clamp(payload.Value<int?>("samples") ?? 1, 1, 4);
                return Web.Json(new JObject
                {
                    ["artifacts"] = new JArray(Enumerable.Range(0, n).Select(i => new JObject { ["base64"] = Convert.ToBase64String(Media.Png(w, h)), ["seed"] = i, ["finishReason"] = "SUCCESS" })),
                });
            });
        }

        static JObject Prediction(State state, JObject task, bool poll)
        {
            // The status goes straight from "starting" to "succeeded" and never shows the
            // "processing" state that Replicate reports while a prediction runs.
            var (done, _) = poll ? Tasks.Progress(state, task) : (false, 0);
            var p = new JObject
            {
                ["id"] = task["id"], ["version"] = task["kind"], ["input"] = task["input"], ["status"] = done ? "succeeded" : "starting",
                ["created_at"] = task["created"], ["error"] = null, ["logs"] = "", ["output"] = null,
                ["urls"] = new JObject { ["get"] = state.BaseUrl + "/api/replicate/predictions/" + task["id"] },
            };
            if (done) { p["output"] = task["outputs"]["output"]; p["completed_at"] = DateTime.UtcNow; }
            return p;
        }

        static JObject PiTask(State state, JObject task, bool poll)
        {
            var (done, _) = poll ? Tasks.Progress(state, task) : (false, 0);
            return new JObject
            {
                ["task_id"] = task["id"], ["model"] = task["input"]["model"], ["task_type"] = task["kind"], ["status"] = done ? "completed" : "pending",
                ["input"] = task["input"]["input"], ["output"] = done ? task["outputs"] : null, ["error"] = new JObject { ["code"] = 0, ["message"] = "" },
            };
        }

        static JObject Operation(State state, JObject task)
        {
            var (done, _) = Tasks.Progress(state, task);
            var world = (JObject)task["outputs"];
            var op = new JObject
            {
                ["operation_id"] = task["id"], ["done"] = done, ["error"] = null, ["created_at"] = task["created"],
                ["metadata"] = new JObject { ["world_id"] = world["world_id"], ["public_model_name"] = world["model"] },
            };
            if (done) op["response"] = world;
            return op;
        }

        static JObject World(State state, string id, string name, string model, string prompt) => new()
        {
            ["world_id"] = id, ["display_name"] = name, ["model"] = model, ["created_at"] = DateTime.UtcNow, ["updated_at"] = DateTime.UtcNow,
            ["tags"] = new JArray(new SchemaFiller(prompt).Sentence(3).TrimEnd('.').ToLowerInvariant().Split(' ')),
            ["world_marble_url"] = state.BaseUrl + "/worlds/" + id,
            ["permission"] = new JObject { ["public"] = false, ["allow_id_access"] = true },
            ["assets"] = new JObject
            {
                ["caption"] = prompt,
                ["thumbnail_url"] = state.SaveMedia(Media.Png(640, 360), "png"),
                ["imagery"] = new JObject { ["pano_url"] = state.SaveMedia(Media.Png(2048, 1024), "png") },
                ["mesh"] = new JObject { ["collider_mesh_url"] = state.SaveMedia(Media.Glb("collider"), "glb") },
                ["splats"] = new JObject
                {
                    ["spz_urls"] = new JObject { ["full_res"] = state.SaveMedia(Spz(), "spz") },
                    ["semantics_metadata"] = new JObject { ["metric_scale_factor"] = 1.0, ["ground_plane_offset"] = 0.0 },
                },
            },
        };

        /// <summary>A minimal .spz splat file: gzip of the header (magic "NGSP", version 2, zero points).</summary>
        static byte[] Spz()
        {
            var header = new byte[16];
            BitConverter.GetBytes(0x5053474E).CopyTo(header, 0);
            BitConverter.GetBytes(2).CopyTo(header, 4);
            header[12] = 0;
            header[13] = 12;
            using var ms = new MemoryStream();
            using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Fastest, true)) gz.Write(header);
            return ms.ToArray();
        }

        static JArray WordTimes(string text, double seconds)
        {
            var words = (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            double step = words.Length == 0 ? 0 : seconds / words.Length;
            return new JArray(words.Select((w, i) => new JObject { ["type"] = "word", ["value"] = w, ["begin"] = Math.Round(i * step, 3), ["end"] = Math.Round((i + 1) * step, 3) }));
        }

        static JObject NewVoice(State state, string name)
        {
            var id = "v" + State.NewId();
            state.Tasks["elvoice:" + id] = new JObject { ["voice_id"] = id, ["name"] = name };
            return new JObject { ["voice_id"] = id, ["name"] = name };
        }
    }
}
