// Stand-in for the game's server: remote config (backend URL by app version) and the switchboard REST routes.
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal static class ConfigRoutes
    {
        static readonly Regex VersionPattern = new(@"^\d+(\.\d+){0,3}([-+][0-9A-Za-z.\-]+)?$");

        public static void Map(WebApplication app, State state)
        {
            // The backend for an app version: this server's own base URL, or 404 for a version with no mapping
            // (not a version string, or retired in {data}/retired-versions.txt).
            app.MapGet("/public/backend-url", (HttpContext ctx) =>
            {
                var version = ctx.Request.Headers["X-App-Version"].ToString().Trim();
                if (!VersionPattern.IsMatch(version) || RetiredVersions(state).Contains(version))
                    return Results.NotFound();
                return Results.Text(state.BaseUrl, "text/plain");
            });

            app.MapGet("/switchboard/client-config", () => Results.Text(Config(state).ToString(Newtonsoft.Json.Formatting.None), "application/json"));
            app.MapGet("/switchboard", () => Web.Json(Config(state)));
            app.MapPost("/switchboard", async (HttpContext ctx) =>
            {
                var player = PlayerRoutes.Caller(state, ctx);
                if (player == null) return Web.Error(401, "not signed in");
                if (player.Value<bool?>("canEditSwitchboard") != true) return Web.Error(403, "switchboard editing is admin only");
                if (await Web.ReadJson(ctx.Request) is not JObject config) return Web.Error(400, "config must be a JSON object");
                SaveConfig(state, config);
                await state.Hub<SwitchboardHub>().Clients.All.SendAsync("RefreshConfig");
                return Web.Json(new JObject { ["saved"] = true });
            });

            // One vote per player per category/provider inside the vote window; the quorum demotes the provider.
            app.MapPost("/switchboard/demote", async (HttpContext ctx) =>
            {
                var voter = Web.CallerId(ctx);
                if (voter == null) return Web.Error(401, "not signed in");
                var body = await Web.ReadJson(ctx.Request) as JObject;
                string category = (string)body?["category"], provider = (string)body?["provider"];
                if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(provider)) return Web.Error(400, "category and provider are required");
                var (quorum, window) = VoteRules(state);
                var key = category + "|" + provider;
                var row = state.Votes.Update(key, r =>
                {
                    var voters = (JObject)(r["voters"] ??= new JObject());
                    voters[voter] = DateTime.UtcNow;
                    foreach (var p in voters.Properties().ToList())
                        if ((DateTime)p.Value < DateTime.UtcNow.AddMinutes(-window)) p.Remove();
                }, () => new JObject { ["category"] = category, ["provider"] = provider });
                int votes = ((JObject)row["voters"]).Count;
                bool demoted = votes >= quorum;
                if (demoted)
                {
                    var config = Config(state);
                    foreach (var tier in (config["Routes"]?[category] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                        if (tier.Value is JArray chain && chain.Count > 1 && chain.FirstOrDefault(t => (string)t == provider) is JToken hit)
                        {
                            hit.Remove();
                            chain.Add(provider);
                        }
                    SaveConfig(state, config);
                    state.Votes.Remove(key);
                    await state.Hub<SwitchboardHub>().Clients.All.SendAsync("RefreshConfig");
                }
                return Web.Json(new JObject { ["demoted"] = demoted, ["votes"] = votes, ["quorum"] = quorum });
            });

            app.MapGet("/switchboard/votes", () =>
            {
                var (quorum, window) = VoteRules(state);
                var votes = new JArray();
                foreach (var r in state.Votes.All())
                {
                    var times = ((JObject)r["voters"]).Properties().Select(p => (DateTime)p.Value).Where(t => t >= DateTime.UtcNow.AddMinutes(-window)).ToList();
                    if (times.Count == 0) continue;
                    votes.Add(new JObject
                    {
                        ["Category"] = r["category"], ["Provider"] = r["provider"], ["Votes"] = times.Count,
                        ["RemainingSeconds"] = Math.Max(0, (times.Min().AddMinutes(window) - DateTime.UtcNow).TotalSeconds),
                    });
                }
                return Web.Json(new JObject { ["quorum"] = quorum, ["windowMinutes"] = window, ["votes"] = votes });
            });

            app.MapPost("/switchboard/active/start", async (HttpContext ctx) =>
            {
                var body = await Web.ReadJson(ctx.Request) as JObject;
                var id = (string)body?["QueryId"] ?? (string)body?["queryId"];
                if (string.IsNullOrEmpty(id)) return Web.Error(400, "QueryId is required");
                state.Tasks["active:" + id] = body;
                return Web.Json(new JObject { ["active"] = state.Tasks.Keys.Count(k => k.StartsWith("active:")) });
            });
            app.MapPost("/switchboard/active/end", async (HttpContext ctx) =>
            {
                var body = await Web.ReadJson(ctx.Request) as JObject;
                var id = (string)body?["QueryId"] ?? (string)body?["queryId"];
                state.Tasks.TryRemove("active:" + id, out _);
                return Web.Json(new JObject { ["active"] = state.Tasks.Keys.Count(k => k.StartsWith("active:")) });
            });
            app.MapPost("/switchboard/metrics", async (HttpContext ctx) =>
            {
                var rows = await Web.ReadJson(ctx.Request) as JArray ?? new JArray();
                state.Messages.Put(State.NewId("metrics_"), new JObject { ["kind"] = "metrics", ["rows"] = rows, ["at"] = DateTime.UtcNow });
                return Web.Json(new JObject { ["received"] = rows.Count });
            });
        }

        static HashSet<string> RetiredVersions(State state)
        {
            var path = Path.Combine(state.DataDir, "retired-versions.txt");
            return File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0).ToHashSet() : new HashSet<string>();
        }

        static (int quorum, double window) VoteRules(State state)
        {
            var c = Config(state);
            return (c.Value<int?>("DemotionQuorum") is int q && q > 0 ? q : 3,
                    c.Value<double?>("DemotionVoteWindowMinutes") is double w && w > 0 ? w : 30);
        }

        /// <summary>The switchboard config: {data}/switchboard.json as the admins last saved it (the starting config before that).</summary>
        public static JObject Config(State state)
        {
            var path = Path.Combine(state.DataDir, "switchboard.json");
            lock (ConfigFile)
            {
                if (!File.Exists(path)) SaveConfig(state, StartingConfig());
                return JObject.Parse(File.ReadAllText(path));
            }
        }

        static readonly object ConfigFile = new object();

        public static readonly string[] Tiers = { "Draft", "Local", "Lite", "Standard", "Normal", "Medium", "High", "Excellent", "Ultra", "MaxQualityVideo", "Unlimited" };
        public static readonly string[] DisplayCategories = { "StoryStep", "Object", "Mesh", "Voice", "Cutscene", "CutscenePic" };

        /// <summary>
        /// The config a new server starts with: a provider chain per category (Lite and up, High and up), the credit
        /// price of each display category per tier, and the demotion vote rules.
        /// </summary>
        static JObject StartingConfig()
        {
            var chains = new (string[] categories, string[] lite, string[] high)[]
            {
                (new[] { "StoryLLM", "GameplayLLM" }, new[] { "Gemini:2.5Flash", "OpenAI:GPT4oMini" }, new[] { "Gemini:2.5Pro", "OpenAI:GPT4o" }),
                (new[] { "CompanionLLM" }, new[] { "Gemini:3Flash", "OpenAI:GPT54Mini" }, new[] { "Gemini:3Flash", "OpenAI:GPT55" }),
                (new[] { "CoverImage", "CutsceneImage", "MeshInputImage", "CharacterRefImage", "RoomTexture", "UIRestyler", "UIStyle" },
                    new[] { "Gemini:Flash", "Fal:FluxSchnell" }, new[] { "Gemini:Pro", "OpenAI:GPTImage2" }),
                (new[] { "ObjectMesh", "CharacterMesh" }, new[] { "Trellis", "Tripo" }, new[] { "Tripo", "Meshy" }),
                (new[] { "CharacterRig" }, new[] { "Tripo", "Meshy" }, new[] { "Meshy", "Tripo" }),
                (new[] { "Video", "CoverVideo" }, new[] { "Fal:Kling3" }, new[] { "Fal:Veo" }),
                (new[] { "TTS" }, new[] { "Hume", "ElevenLabs" }, new[] { "ElevenLabs", "Hume" }),
                (new[] { "ThemeMusic", "BackgroundMusic" }, new[] { "Fal:AceStep", "Fal:MinMaxMusic" }, new[] { "Fal:MinMaxMusic", "Fal:AceStep" }),
                (new[] { "SoundEffects" }, new[] { "Fal:Beatoven", "Fal:CassetteAI" }, new[] { "Fal:CassetteAI", "Fal:Beatoven" }),
                (new[] { "Splats" }, new[] { "Marble" }, new[] { "Marble" }),
            };
            var routes = new JObject();
            foreach (var (categories, lite, high) in chains)
                foreach (var c in categories)
                    routes[c] = new JObject { ["Lite"] = new JArray(lite), ["High"] = new JArray(high) };
            var baseCredits = new Dictionary<string, int> { ["StoryStep"] = 4, ["Object"] = 2, ["Mesh"] = 3, ["Voice"] = 1, ["Cutscene"] = 3, ["CutscenePic"] = 2 };
            var tierFactor = new Dictionary<string, int> { ["Lite"] = 1, ["Standard"] = 2, ["Normal"] = 2, ["Medium"] = 3, ["High"] = 4, ["Excellent"] = 5, ["Ultra"] = 6 };
            var cells = new JObject();
            foreach (var (tier, factor) in tierFactor)
                cells[tier] = new JObject(baseCredits.Select(kv => new JProperty(kv.Key, new JObject { ["Credits"] = kv.Value * factor })));
            return new JObject
            {
                ["Routes"] = routes, ["ProviderSettings"] = new JObject(), ["MaxConcurrent"] = new JObject(), ["Timeouts"] = new JArray(),
                ["Pricing"] = new JObject { ["Cells"] = cells, ["VipDiscountFraction"] = 0.2 },
                ["DemotionQuorum"] = 3, ["DemotionVoteWindowMinutes"] = 30,
            };
        }

        static void SaveConfig(State state, JObject config)
        {
            var path = Path.Combine(state.DataDir, "switchboard.json");
            lock (ConfigFile)
            {
                File.WriteAllText(path + ".tmp", config.ToString());
                File.Move(path + ".tmp", path, true);
            }
        }
    }

    /// <summary>The switchboard hub: the server pushes RefreshConfig, MaintenanceChanged(bool,string), MaintenanceWarning(string).</summary>
    internal sealed class SwitchboardHub : Hub
    {
    }
}
