// Stand-in for the game's server: games (definition upload, listing, visibility, archive, detail, costs, shared games).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal static class GameRoutes
    {
        public static void Map(WebApplication app, State state)
        {
            // Saves the game record and its definition blob "game-{id}.json" (where the client loads it from).
            app.MapPost("/games/uploadGameDef", async (HttpContext ctx) =>
            {
                var me = PlayerRoutes.Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                var req = await Web.ReadJson(ctx.Request) as JObject;
                var gameId = (string)req?["gameId"];
                if (string.IsNullOrWhiteSpace(gameId)) return Web.Error(400, "gameId is required");
                var existing = state.Games.Get(gameId);
                if (existing != null && (string)existing["creatingUserId"] != (string)me["playerId"])
                    return Web.Error(403, "game belongs to another player");
                var defId = gameId.StartsWith("game-") ? gameId : "game-" + gameId;
                var defPath = defId + ".json";
                var definition = req["definition"] ?? new JObject();
                BlobRoutes.WriteBlob(state, defPath, System.Text.Encoding.UTF8.GetBytes(definition.ToString(Formatting.None)));
                var saved = state.Games.Update(gameId, g =>
                {
                    g["name"] = (string)req["name"] ?? (string)g["name"] ?? "Untitled";
                    if (req["description"]?.Type == JTokenType.String) g["description"] = req["description"];
                    if (req["coverImagePath"]?.Type == JTokenType.String) g["coverImagePath"] = req["coverImagePath"];
                    if (req["qualityTier"]?.Type == JTokenType.String) g["qualityTier"] = req["qualityTier"];
                    g["gameDefinitionPath"] = defPath;
                    g["updatedAt"] = DateTime.UtcNow;
                }, () =>
                {
                    return new JObject
                    {
                        ["id"] = gameId, ["creatingUserId"] = me["playerId"], ["createdAt"] = DateTime.UtcNow,
                        ["isPublic"] = false, ["archived"] = false, ["acknowledged"] = false,
                    };
                });
                return Web.Json(Summary(state, saved));
            });

            // One page of games: the caller's own (default), public ones (myGamesOnly=false), or by creators.
            app.MapGet("/games", (HttpContext ctx) =>
            {
                var me = PlayerRoutes.Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                var q = ctx.Request.Query;
                int take = int.TryParse(q["take"], out var t) ? Math.Clamp(t, 1, 500) : 50;
                int skip = int.TryParse(q["skip"], out var s) ? Math.Max(0, s) : 0;
                string myId = (string)me["playerId"], filter = q["nameFilter"];
                var creators = q["creatorIds"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
                bool mine = !string.Equals(q["myGamesOnly"], "false", StringComparison.OrdinalIgnoreCase);
                var games = state.Games.All(g => !(bool)g["archived"]
                        && (creators.Count > 0 ? creators.Contains((string)g["creatingUserId"]) && ((bool)g["isPublic"] || (string)g["creatingUserId"] == myId)
                            : mine ? (string)g["creatingUserId"] == myId : (bool)g["isPublic"])
                        && (string.IsNullOrWhiteSpace(filter) || ((string)g["name"] ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(g => (DateTime)g["updatedAt"]).ToList();
                var page = games.Skip(skip).Take(take).Select(g => Shared(state, g, myId)).ToList();
                return Web.Json(new JObject
                {
                    ["games"] = JArray.FromObject(page), ["totalCount"] = games.Count, ["skip"] = skip, ["take"] = take,
                    ["continuationToken"] = skip + take < games.Count ? (skip + take).ToString() : null,
                });
            });

            app.MapPost("/games/coverUrls", async (HttpContext ctx) => Web.Json(CoverUrls(state, await Web.ReadJson(ctx.Request) as JArray, false)));
            app.MapPost("/games/coverThumbUrls", async (HttpContext ctx) => Web.Json(CoverUrls(state, await Web.ReadJson(ctx.Request) as JArray, true)));

            // Body: true/false. Publishing gives the game a share link.
            app.MapPost("/games/{gameId}/togglePublic", async (HttpContext ctx, string gameId) =>
            {
                var (game, error) = Own(state, ctx, gameId);
                if (error != null) return error;
                var body = await Web.ReadJson(ctx.Request);
                bool isPublic = body?.Type == JTokenType.Boolean ? (bool)body : body?["isPublic"]?.Value<bool>() ?? !(bool)game["isPublic"];
                state.Games.Update(gameId, g => g["isPublic"] = isPublic);
                return Web.Json(new JObject
                {
                    ["discordPosted"] = false, ["discordAnimated"] = false, ["discordError"] = isPublic ? "no discord channel on this server" : null,
                    ["animationSkipReason"] = isPublic ? "no discord channel on this server" : "game is private",
                    ["sharedUrl"] = isPublic ? state.BaseUrl + "/Public/shared-game/" + Uri.EscapeDataString(gameId) : null,
                });
            });

            app.MapDelete("/games/{gameId}", (HttpContext ctx, string gameId) =>
            {
                var (_, error) = Own(state, ctx, gameId);
                if (error != null) return error;
                state.Games.Update(gameId, g => { g["archived"] = true; g["isPublic"] = false; });
                return Web.Json(new JObject { ["archived"] = true });
            });

            app.MapPost("/games/{gameId}/acknowledge", (HttpContext ctx, string gameId) =>
            {
                var (_, error) = Own(state, ctx, gameId);
                if (error != null) return error;
                state.Games.Update(gameId, g => g["acknowledged"] = true);
                return Web.Json(new JObject { ["acknowledged"] = true });
            });

            app.MapGet("/games/{gameId}/detail", (HttpContext ctx, string gameId) =>
            {
                var me = PlayerRoutes.Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                var g = state.Games.Get(gameId);
                if (g == null || (!(bool)g["isPublic"] && (string)g["creatingUserId"] != (string)me["playerId"])) return Web.Error(404, "no such game");
                return Web.Json(Shared(state, g, (string)me["playerId"]));
            });

            app.MapGet("/games/{gameId}/modelCosts", (string gameId) => Web.Json(CostRows(state, gameId)));

            app.MapGet("/Public/shared-game/{gameId}", (HttpContext ctx, string gameId) =>
            {
                var g = state.Games.Get(gameId);
                var me = Web.CallerId(ctx);
                if (g == null || (bool)g["archived"] || (!(bool)g["isPublic"] && (string)g["creatingUserId"] != me)) return Web.Error(404, "no such shared game");
                return Web.Json(Shared(state, g, me));
            });
        }

        static (JObject game, IResult error) Own(State state, HttpContext ctx, string gameId)
        {
            var me = Web.CallerId(ctx);
            if (me == null) return (null, Web.Error(401, "not signed in"));
            var g = state.Games.Get(gameId);
            if (g == null || (bool)g["archived"]) return (null, Web.Error(404, "no such game"));
            if ((string)g["creatingUserId"] != me) return (null, Web.Error(403, "game belongs to another player"));
            return (g, null);
        }

        static JObject CoverUrls(State state, JArray ids, bool thumbs)
        {
            var result = new JObject();
            foreach (var id in ids?.Select(i => (string)i) ?? Enumerable.Empty<string>())
            {
                var g = state.Games.Get(id);
                var path = (string)g?["coverImagePath"];
                if (path != null && BlobRoutes.BlobExists(state, path))
                    result[id] = state.BlobUrl(path) + (thumbs ? "?thumb=1" : "");
            }
            return result;
        }

        static (decimal gen, decimal post, decimal play, decimal cancelled) Costs(State state, string gameId)
        {
            decimal gen = 0, post = 0, play = 0, cancelled = 0;
            foreach (var c in state.AiCalls.All(c => (string)c["gameId"] == gameId))
            {
                var cost = (decimal)c["cost"];
                switch ((string)c["phase"])
                {
                    case "PostGeneration": case "2": post += cost; break;
                    case "Runtime": case "1": play += cost; break;
                    case "Cancelled": case "3": cancelled += cost; break;
                    default: gen += cost; break;
                }
            }
            return (gen, post, play, cancelled);
        }

        static JArray CostRows(State state, string gameId)
        {
            var rows = new JArray();
            foreach (var grp in state.AiCalls.All(c => (string)c["gameId"] == gameId).GroupBy(c => ((string)c["provider"], (string)c["service"])))
            {
                JObject Block(params string[] phases)
                {
                    var calls = grp.Where(c => phases.Contains((string)c["phase"])).ToList();
                    return new JObject
                    {
                        ["InputUnits"] = calls.Sum(c => (decimal)c["input"]), ["OutputUnits"] = calls.Sum(c => (decimal)c["output"]),
                        ["CachedUnits"] = 0m, ["TotalCostUsd"] = calls.Sum(c => (decimal)c["cost"]), ["QueryCount"] = calls.Count,
                    };
                }
                rows.Add(new JObject
                {
                    ["SwitchboardProvider"] = grp.Key.Item1, ["ModelType"] = grp.Key.Item2,
                    ["Generation"] = Block("Generation", "0"), ["PostGeneration"] = Block("PostGeneration", "2"), ["Playthrough"] = Block("Runtime", "1"),
                });
            }
            return rows;
        }

        public static JObject Summary(State state, JObject g)
        {
            var (gen, post, play, cancelled) = Costs(state, (string)g["id"]);
            return new JObject
            {
                ["id"] = g["id"], ["name"] = g["name"], ["description"] = g["description"], ["coverImagePath"] = g["coverImagePath"],
                ["creatingUserId"] = g["creatingUserId"], ["totalCostUsd"] = gen + post + play + cancelled, ["generationCostUsd"] = gen,
                ["postGenCostUsd"] = post, ["playthroughCostUsd"] = play, ["cancelledCostUsd"] = cancelled,
                ["gameDefinitionPath"] = g["gameDefinitionPath"], ["updatedAt"] = g["updatedAt"],
            };
        }

        /// <summary>The SharedGameDto shape.</summary>
        public static JObject Shared(State state, JObject g, string viewerId)
        {
            var id = (string)g["id"];
            var creator = state.Players.Get((string)g["creatingUserId"]);
            var (gen, post, play, cancelled) = Costs(state, id);
            var cover = (string)g["coverImagePath"];
            return new JObject
            {
                ["gameId"] = id, ["title"] = g["name"],
                ["coverImageUrl"] = cover != null && BlobRoutes.BlobExists(state, cover) ? state.BlobUrl(cover) : null,
                ["createdAt"] = g["createdAt"], ["description"] = g["description"], ["isPublic"] = g["isPublic"],
                ["createdBy"] = creator?["displayName"], ["creatorId"] = g["creatingUserId"], ["creatorDreamLevel"] = creator?["dreamLevel"] ?? 1,
                ["totalCostUsd"] = gen + post + play + cancelled, ["generationCostUsd"] = gen, ["postGenCostUsd"] = post,
                ["playthroughCostUsd"] = play, ["cancelledCostUsd"] = cancelled, ["qualityTier"] = g["qualityTier"],
                ["likeCount"] = state.Likes.All(l => (string)l["gameId"] == id).Count,
                ["commentCount"] = state.Comments.All(c => (string)c["gameId"] == id).Count,
                ["playCount"] = g.Value<int?>("playCount") ?? 0,
                ["playerAcknowledged"] = (string)g["creatingUserId"] == viewerId && g.Value<bool?>("acknowledged") == true,
            };
        }
    }
}
