// Stand-in for the game's server: the 3D mesh / rig / animation provider proxies (tripo, meshy, rodin, trellis,
// runpodtrellis, uthana). Each task answers as the client expects through its async flow, and its outputs are
// minimal valid GLB files served from this server (a rigged model, an animation or a rigged character skinned to a
// biped skeleton; Tripo's retarget task answers with the rigged model carrying one clip named after its preset).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Backend
{
    /// <summary>
    /// Registers each provider's routes in turn. Every submit handler checks its required fields,
    /// builds the complete outputs up front from files saved through state.SaveMedia, and stores
    /// them with Tasks.Create. The provider's fetch route then derives status and progress from
    /// Tasks.Progress and attaches those outputs only once the task is done, with IdOf taking the
    /// task id from the last segment of the url query. Rodin adds an entry to state.Tasks under a
    /// rodinkey prefix that maps its subscription key to the task. Uthana writes characters and
    /// motions straight into state.Tasks under prefixed ids rather than through Tasks.Create, so
    /// its GLB download routes only check that those entries exist. The Trellis routes reuse the
    /// queue fetch and RunPod status logic of MediaProxies.
    /// </summary>
    internal static class MeshProxies
    {
        public static void Map(WebApplication app, State state)
        {
            MapTripo(app, state);
            MapMeshy(app, state);
            MapRodin(app, state);
            MapTrellis(app, state);
            MapUthana(app, state);
        }

        static string Glb(State state, string name, bool rigged = false, string clip = null) => state.SaveMedia(Media.Glb(name, rigged, clip), "glb");

        /// <summary>The id after the last "/" of a status path such as "task/{id}" or "rigging/{id}".</summary>
        static string IdOf(string statusPath) => Uri.UnescapeDataString(statusPath ?? "").TrimEnd('/').Split('/').Last();

        // ---------------- Tripo: {code, data:{task_id}} then data:{status, progress, output} ----------------

        static void MapTripo(WebApplication app, State state)
        {
            app.MapPost("/api/tripo/task", async (HttpContext ctx) =>
            {
                var (payload, context) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                var type = (string)payload["type"];
                if (string.IsNullOrEmpty(type)) return Web.Json(new JObject { ["code"] = 2002, ["message"] = "type is required" }, 400);
                var name = (string)context?["taskName"] ?? type;
                JObject output = type switch
                {
                    "animate_prerigcheck" => new JObject { ["riggable"] = true, ["rig_type"] = "biped" },
                    "text_to_model" or "image_to_model" or "multiview_to_model" or "import_model" or "refine_model" or "texture_model" or "convert_model"
                        or "animate_rig" or "animate_retarget" or "stylize_model" or "mesh_segmentation" or "smart_lowpoly" =>
                        new JObject { ["model"] = Glb(state, name, type is "animate_rig" or "animate_retarget", type == "animate_retarget" ? ((string)payload["animation"] ?? "").Split(':').Last() : null), ["pbr_model"] = null, ["base_model"] = null, ["rendered_image"] = state.SaveMedia(Media.Png(512, 512), "png") },
                    _ => null,
                };
                if (output == null) return Web.Json(new JObject { ["code"] = 2002, ["message"] = "unsupported task type: " + type }, 400);
                if (type == "text_to_model" && string.IsNullOrWhiteSpace((string)payload["prompt"]))
                    return Web.Json(new JObject { ["code"] = 2002, ["message"] = "prompt is required" }, 400);
                var id = Tasks.Create(state, "tripo", type, output, (JObject)payload);
                Web.RecordAiCall(state, ctx, "tripo", context, 1, 0, 0);
                return Web.Json(new JObject { ["code"] = 0, ["data"] = new JObject { ["task_id"] = id } });
            });

            app.MapPost("/api/tripo/fetch", (HttpContext ctx) =>
            {
                var task = Tasks.Get(state, IdOf(ctx.Request.Query["url"]));
                if (task == null) return Web.Json(new JObject { ["code"] = 2001, ["message"] = "task not found" }, 404);
                var (done, progress) = Tasks.Progress(state, task);
                var data = new JObject
                {
                    ["task_id"] = task["id"], ["type"] = task["kind"], ["status"] = done ? "success" : progress == 0 ? "queued" : "running",
                    ["progress"] = progress, ["create_time"] = new DateTimeOffset((DateTime)task["created"]).ToUnixTimeSeconds(), ["input"] = task["input"],
                };
                if (done) data["output"] = task["outputs"];
                return Web.Json(new JObject { ["code"] = 0, ["data"] = data });
            });

            app.MapPost("/api/tripo/upload/sts", async (HttpContext ctx) =>
            {
                var bytes = await FirstFile(ctx);
                if (bytes == null) return Web.Json(new JObject { ["code"] = 2002, ["message"] = "file is required" }, 400);
                var url = state.SaveMedia(bytes, "png");
                return Web.Json(new JObject { ["code"] = 0, ["data"] = new JObject { ["image_token"] = url.Split('/').Last() } });
            });

            app.MapPost("/api/tripo/upload/model", async (HttpContext ctx) =>
            {
                var bytes = await FirstFile(ctx);
                if (bytes == null) return Web.Error(400, "file is required");
                var url = state.SaveMedia(bytes, "glb");
                return Web.Json(new JObject { ["bucket"] = "uploads", ["key"] = url.Split('/').Last() });
            });
        }

        // ---------------- Meshy: {result: id} then {status, progress, model_urls | result} ----------------

        static void MapMeshy(WebApplication app, State state)
        {
            app.MapPost("/api/meshy/image-to-3d", async (HttpContext ctx) =>
            {
                var (payload, context) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                if (string.IsNullOrEmpty((string)payload["image_url"])) return Web.Error(400, "image_url is required");
                var name = (string)context?["taskName"] ?? "mesh";
                var glb = Glb(state, name);
                var outputs = new JObject
                {
                    ["model_urls"] = new JObject { ["glb"] = glb, ["fbx"] = state.SaveMedia(Media.Fbx(), "fbx") },
                    ["thumbnail_url"] = state.SaveMedia(Media.Png(512, 512), "png"),
                };
                Web.RecordAiCall(state, ctx, "meshy", context, 1, 0, 0);
                return Web.Json(new JObject { ["result"] = Tasks.Create(state, "meshy", "image-to-3d", outputs, (JObject)payload) });
            });

            app.MapPost("/api/meshy/text-to-3d", async (HttpContext ctx) =>
            {
                var (payload, context) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                if (string.IsNullOrEmpty((string)payload["prompt"]) && string.IsNullOrEmpty((string)payload["preview_task_id"])) return Web.Error(400, "prompt is required");
                var outputs = new JObject { ["model_urls"] = new JObject { ["glb"] = Glb(state, (string)context?["taskName"] ?? "mesh") } };
                return Web.Json(new JObject { ["result"] = Tasks.Create(state, "meshy", "text-to-3d", outputs, (JObject)payload) });
            });

            app.MapPost("/api/meshy/rigging", async (HttpContext ctx) =>
            {
                var (payload, context) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                var input = (string)payload["input_task_id"];
                if (string.IsNullOrEmpty(input) && string.IsNullOrEmpty((string)payload["model_url"])) return Web.Error(400, "input_task_id or model_url is required");
                if (!string.IsNullOrEmpty(input) && Tasks.Get(state, input) == null) return Web.Error(404, "input task not found");
                var name = (string)context?["taskName"] ?? "character";
                var outputs = new JObject
                {
                    ["result"] = new JObject
                    {
                        ["rigged_character_fbx_url"] = state.SaveMedia(Media.Fbx(), "fbx"), ["rigged_character_glb_url"] = Glb(state, name, true),
                        ["basic_animations"] = new JObject
                        {
                            ["walking_glb_url"] = Glb(state, name + "_walk", true), ["walking_fbx_url"] = state.SaveMedia(Media.Fbx(), "fbx"),
                            ["running_glb_url"] = Glb(state, name + "_run", true), ["running_fbx_url"] = state.SaveMedia(Media.Fbx(), "fbx"),
                        },
                    },
                };
                Web.RecordAiCall(state, ctx, "meshy", context, 1, 0, 0);
                return Web.Json(new JObject { ["result"] = Tasks.Create(state, "meshy", "rigging", outputs, (JObject)payload) });
            });

            app.MapPost("/api/meshy/animations", async (HttpContext ctx) =>
            {
                var (payload, context) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                var rig = (string)payload["rig_task_id"];
                if (Tasks.Get(state, rig) == null) return Web.Error(404, "rig task not found");
                var outputs = new JObject
                {
                    ["result"] = new JObject { ["animation_glb_url"] = Glb(state, "anim_" + payload["action_id"], true), ["animation_fbx_url"] = state.SaveMedia(Media.Fbx(), "fbx") },
                };
                Web.RecordAiCall(state, ctx, "meshy", context, 1, 0, 0);
                return Web.Json(new JObject { ["result"] = Tasks.Create(state, "meshy", "animations", outputs, (JObject)payload) });
            });

            app.MapPost("/api/meshy/fetch", (HttpContext ctx) =>
            {
                var task = Tasks.Get(state, IdOf(ctx.Request.Query["url"]));
                if (task == null) return Web.Error(404, "task not found");
                var (done, progress) = Tasks.Progress(state, task);
                var resp = new JObject
                {
                    ["id"] = task["id"], ["type"] = task["kind"], ["status"] = done ? "SUCCEEDED" : progress == 0 ? "PENDING" : "IN_PROGRESS",
                    ["progress"] = progress, ["created_at"] = new DateTimeOffset((DateTime)task["created"]).ToUnixTimeMilliseconds(),
                };
                if (done) resp.Merge(task["outputs"]);
                return Web.Json(resp);
            });
        }

        static async Task<byte[]> FirstFile(HttpContext ctx)
        {
            if (!ctx.Request.HasFormContentType) return null;
            var form = await ctx.Request.ReadFormAsync();
            var file = form.Files.FirstOrDefault();
            if (file == null) return null;
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            return ms.ToArray();
        }
    
        // ---------------- Rodin: multipart submit → {uuid, jobs}; status by subscription key; download list ----------------

        static void MapRodin(WebApplication app, State state)
        {
            app.MapPost("/api/rodin/rodin", async (HttpContext ctx) =>
            {
                if (!ctx.Request.HasFormContentType) return Web.Json(new JObject { ["error"] = "multipart form expected" }, 400);
                var form = await ctx.Request.ReadFormAsync();
                if (form.Files.Count == 0 && string.IsNullOrWhiteSpace(form["prompt"])) return Web.Json(new JObject { ["error"] = "images or prompt required" }, 400);
                JObject context = null;
                if (!string.IsNullOrEmpty(form["context"])) (_, context) = Web.Unwrap(JToken.Parse(form["context"]));
                var outputs = new JObject
                {
                    ["list"] = new JArray(
                        new JObject { ["url"] = Glb(state, (string)context?["taskName"] ?? "rodin"), ["name"] = "base_basic_pbr.glb" },
                        new JObject { ["url"] = state.SaveMedia(Media.Png(512, 512), "png"), ["name"] = "preview.png" }),
                };
                var id = Tasks.Create(state, "rodin", "rodin", outputs);
                var key = "sub_" + id;
                state.Tasks["rodinkey:" + key] = new JObject { ["task"] = id };
                Web.RecordAiCall(state, ctx, "rodin", context, 1, 0, 0);
                return Web.Json(new JObject { ["uuid"] = id, ["error"] = null, ["jobs"] = new JObject { ["uuids"] = new JArray(id + "-geometry", id + "-texture"), ["subscription_key"] = key } });
            });

            app.MapPost("/api/rodin/status", async (HttpContext ctx) =>
            {
                var (payload, _) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                var key = (string)payload["subscription_key"];
                if (key == null || !state.Tasks.TryGetValue("rodinkey:" + key, out var link)) return Web.Json(new JObject { ["error"] = "unknown subscription_key" }, 404);
                var task = Tasks.Get(state, (string)link["task"]);
                var (done, progress) = Tasks.Progress(state, task);
                return Web.Json(new JObject
                {
                    ["error"] = null,
                    ["jobs"] = new JArray(
                        new JObject { ["uuid"] = task["id"] + "-geometry", ["status"] = done || progress >= 50 ? "Done" : "Generating" },
                        new JObject { ["uuid"] = task["id"] + "-texture", ["status"] = done ? "Done" : progress == 0 ? "Waiting" : "Generating" }),
                });
            });

            app.MapPost("/api/rodin/download", async (HttpContext ctx) =>
            {
                var (payload, _) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                var task = Tasks.Get(state, (string)payload["task_uuid"]);
                if (task == null) return Web.Json(new JObject { ["error"] = "unknown task_uuid" }, 404);
                if (!Tasks.Progress(state, task).done) return Web.Json(new JObject { ["error"] = "task not finished" }, 409);
                return Web.Json(new JObject { ["error"] = null, ["list"] = task["outputs"]["list"] });
            });
        }

        // ---------------- Trellis (fal-style queue) and RunPod Trellis ----------------

        static void MapTrellis(WebApplication app, State state)
        {
            foreach (var route in new[] { "/api/trellis/trellis", "/api/trellis/trellis/multi" })
                app.MapPost(route, async (HttpContext ctx) =>
                {
                    var (payload, context) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                    if (payload["image_url"] == null && payload["image_urls"] == null) return Web.Json(new JObject { ["detail"] = "image_url is required" }, 422);
                    var glb = Glb(state, (string)context?["taskName"] ?? "trellis");
                    var file = new JObject { ["url"] = glb, ["content_type"] = "model/gltf-binary", ["file_name"] = "model.glb" };
                    var id = Tasks.Create(state, "trellis", "trellis", new JObject { ["model_mesh"] = file }, (JObject)payload);
                    Web.RecordAiCall(state, ctx, "trellis", context, 1, 0, 0);
                    var baseUrl = $"{state.BaseUrl}/queue/trellis/{id}";
                    return Web.Json(new JObject { ["request_id"] = id, ["status"] = "IN_QUEUE", ["status_url"] = baseUrl + "/status", ["response_url"] = baseUrl });
                });
            app.MapPost("/api/trellis/fetch", (HttpContext ctx) => MediaProxies.QueueFetch(state, ctx));

            app.MapPost("/api/runpodtrellis/run", async (HttpContext ctx) =>
            {
                var (payload, context) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                if (payload["input"] == null) return Web.Error(400, "input is required");
                var id = Tasks.Create(state, "runpodtrellis", "trellis", new JObject { ["url"] = Glb(state, (string)context?["taskName"] ?? "trellis") }, (JObject)payload);
                Web.RecordAiCall(state, ctx, "runpodtrellis", context, 1, 0, 0);
                return Web.Json(new JObject { ["jobID"] = id, ["status"] = "IN_QUEUE", ["status_url"] = state.BaseUrl + "/runpod/status/" + id });
            });
            app.MapPost("/api/runpodtrellis/fetch", (HttpContext ctx) => MediaProxies.RunPodStatus(state, ctx));
        }

        // ---------------- Uthana (GraphQL: create_character, create_text_to_motion, motion) ----------------

        static void MapUthana(WebApplication app, State state)
        {
            app.MapPost("/api/uthana/graphql", async (HttpContext ctx) =>
            {
                JObject op;
                JObject context = null;
                byte[] upload = null;
                if (ctx.Request.HasFormContentType)
                {
                    var form = await ctx.Request.ReadFormAsync();
                    op = JObject.Parse(form["operations"].ToString() is { Length: > 0 } o ? o : "{}");
                    if (!string.IsNullOrEmpty(form["context"])) (_, context) = Web.Unwrap(JToken.Parse(form["context"]));
                    var file = form.Files.FirstOrDefault();
                    if (file != null) { using var ms = new MemoryStream(); await file.CopyToAsync(ms); upload = ms.ToArray(); }
                }
                else
                {
                    var (payload, c) = Web.Unwrap(await Web.ReadJson(ctx.Request));
                    op = payload as JObject ?? new JObject();
                    context = c;
                }
                var query = (string)op["query"] ?? "";
                var vars = op["variables"] as JObject ?? new JObject();
                Web.RecordAiCall(state, ctx, "uthana", context, 1, 0, 0);
                if (query.Contains("create_character"))
                {
                    if (upload == null || upload.Length == 0) return Web.Json(new JObject { ["errors"] = new JArray(new JObject { ["message"] = "file is required" }) }, 400);
                    var id = "c" + State.NewId();
                    state.Tasks["uthana:char:" + id] = new JObject { ["name"] = vars["name"], ["file"] = state.SaveMedia(upload, "glb") };
                    return Web.Json(new JObject { ["data"] = new JObject { ["create_character"] = new JObject { ["character"] = new JObject { ["id"] = id, ["name"] = vars["name"] } } } });
                }
                if (query.Contains("create_text_to_motion"))
                {
                    var prompt = (string)vars["prompt"];
                    if (string.IsNullOrWhiteSpace(prompt)) return Web.Json(new JObject { ["errors"] = new JArray(new JObject { ["message"] = "prompt is required" }) }, 400);
                    var id = "m" + State.NewId();
                    state.Tasks["uthana:motion:" + id] = new JObject { ["name"] = prompt, ["created"] = DateTime.UtcNow, ["duration"] = Math.Max(2, Web.WordCount(prompt)) };
                    return Web.Json(new JObject { ["data"] = new JObject { ["create_text_to_motion"] = new JObject { ["motion"] = new JObject { ["id"] = id, ["name"] = prompt } } } });
                }
                if (query.Contains("motion("))
                {
                    var id = (string)vars["id"];
                    if (id == null || !state.Tasks.TryGetValue("uthana:motion:" + id, out var m)) return Web.Json(new JObject { ["data"] = new JObject { ["motion"] = null } });
                    return Web.Json(new JObject { ["data"] = new JObject { ["motion"] = new JObject { ["id"] = id, ["name"] = m["name"], ["created"] = m["created"], ["duration"] = m["duration"] } } });
                }
                return Web.Json(new JObject { ["errors"] = new JArray(new JObject { ["message"] = "unsupported operation" }) }, 400);
            });

            app.MapGet("/api/uthana/motion/bundle/{characterId}/character.glb", (string characterId) =>
            {
                if (!state.Tasks.TryGetValue("uthana:char:" + characterId, out var c)) return Web.Error(404, "no such character");
                return Results.File(Media.Glb((string)c["name"] ?? characterId, true), "model/gltf-binary");
            });

            app.MapGet("/api/uthana/motion/file/motion_viewer/{characterId}/{motionId}/glb/{fileName}", (string characterId, string motionId) =>
            {
                if (!state.Tasks.ContainsKey("uthana:char:" + characterId) || !state.Tasks.ContainsKey("uthana:motion:" + motionId)) return Web.Error(404, "no such motion");
                return Results.File(Media.Glb(motionId, true), "model/gltf-binary");
            });
        }
    }
}
