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
                    var list = (JArray)(config["DemotedProviders"] ??= new JArray());
                    if (!list.Any(t => (string)t["Category"] == category && (string)t["Provider"] == provider))
                        list.Add(new JObject { ["Category"] = category, ["Provider"] = provider, ["AtUtc"] = DateTime.UtcNow });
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

        /// <summary>The switchboard config: {data}/switchboard.json as the admins last saved it ({} before that).</summary>
        public static JObject Config(State state)
        {
            var path = Path.Combine(state.DataDir, "switchboard.json");
            return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
        }

        static void SaveConfig(State state, JObject config) =>
            File.WriteAllText(Path.Combine(state.DataDir, "switchboard.json"), config.ToString());
    }

    /// <summary>The switchboard hub: the server pushes RefreshConfig, MaintenanceChanged(bool,string), MaintenanceWarning(string).</summary>
    internal sealed class SwitchboardHub : Hub
    {
    }
}
