// Stand-in for the game's server: the 3D mesh / rig / animation provider proxies (tripo, meshy, rodin, trellis,
// runpodtrellis, uthana). Each task answers as the client expects through its async flow, and its outputs are
// minimal valid GLB files served from this server.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal static class MeshProxies
    {
        public static void Map(WebApplication app, State state)
        {
            MapTripo(app, state);
            MapMeshy(app, state);
        }

        static string Glb(State state, string name) => state.SaveMedia(Media.Glb(name), "glb");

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
                        new JObject { ["model"] = Glb(state, name), ["pbr_model"] = null, ["base_model"] = null, ["rendered_image"] = state.SaveMedia(Media.Png(512, 512), "png") },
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
                        ["rigged_character_fbx_url"] = state.SaveMedia(Media.Fbx(), "fbx"), ["rigged_character_glb_url"] = Glb(state, name),
                        ["basic_animations"] = new JObject
                        {
                            ["walking_glb_url"] = Glb(state, name + "_walk"), ["walking_fbx_url"] = state.SaveMedia(Media.Fbx(), "fbx"),
                            ["running_glb_url"] = Glb(state, name + "_run"), ["running_fbx_url"] = state.SaveMedia(Media.Fbx(), "fbx"),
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
                    ["result"] = new JObject { ["animation_glb_url"] = Glb(state, "anim_" + payload["action_id"]), ["animation_fbx_url"] = state.SaveMedia(Media.Fbx(), "fbx") },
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
    }
}
