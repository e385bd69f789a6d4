// Stand-in for the game's server: notifications (NotificationDocument list, seen marks) and the live notification hub.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal static class NotificationRoutes
    {
        /// <summary>Stores a notification and pushes it to the recipient's live connections.</summary>
        public static async Task Add(State state, string recipientId, string type, string title, string body, string actorId, string actorName, string gameId, int points)
        {
            var actor = actorId == null ? null : state.Players.Get(actorId);
            var game = gameId == null ? null : state.Games.Get(gameId);
            var id = State.NewId("n_");
            var doc = new JObject
            {
                ["id"] = id, ["recipientId"] = recipientId, ["type"] = type, ["title"] = title, ["body"] = body, ["count"] = 1,
                ["actorId"] = actorId, ["actorName"] = actorName, ["gameId"] = gameId, ["gameName"] = game?["name"],
                ["actorDreamLevel"] = actor?["dreamLevel"] ?? 0, ["detail"] = null, ["points"] = points, ["createdUtc"] = DateTime.UtcNow,
                ["seen"] = false, ["pushAfterUtc"] = null, ["pushedUtc"] = null, ["_etag"] = State.NewId(),
            };
            state.Notifications.Put(id, doc);
            // Each notification is sent only to the recipient's live hub connections, at once;
            // this stub never sets pushAfterUtc or pushedUtc, so no device push is scheduled or
            // recorded.
            await state.Hub<NotificationHub>().Clients.User(recipientId).SendAsync("NotificationArrived", doc.ToString(Newtonsoft.Json.Formatting.None));
        }

        public static void Map(WebApplication app, State state)
        {
            app.MapGet("/notifications", (HttpContext ctx) =>
            {
                var me = Web.CallerId(ctx);
                if (me == null) return Web.Error(401, "not signed in");
                int take = int.TryParse(ctx.Request.Query["take"], out var t) ? t : 100;
                bool unseenOnly = ctx.Request.Query["unseenOnly"] == "true";
                return Web.Json(new JArray(state.Notifications.All(n => (string)n["recipientId"] == me && (!unseenOnly || !(bool)n["seen"]))
                    .OrderByDescending(n => (DateTime)n["createdUtc"]).Take(take)));
            });

            app.MapGet("/notifications/unseen-count", (HttpContext ctx) =>
            {
                var me = Web.CallerId(ctx);
                if (me == null) return Web.Error(401, "not signed in");
                return Web.Json(new JObject { ["count"] = state.Notifications.All(n => (string)n["recipientId"] == me && !(bool)n["seen"]).Count });
            });

            // Body: a list of ids, {ids:[...]}, or nothing (all).
            app.MapPost("/notifications/seen", async (HttpContext ctx) =>
            {
                var me = Web.CallerId(ctx);
                if (me == null) return Web.Error(401, "not signed in");
                var body = await Web.ReadJson(ctx.Request);
                var ids = (body as JArray ?? body?["ids"] as JArray)?.Select(i => (string)i).ToHashSet();
                int n = 0;
                foreach (var doc in state.Notifications.All(d => (string)d["recipientId"] == me && !(bool)d["seen"] && (ids == null || ids.Contains((string)d["id"]))))
                {
                    state.Notifications.Update((string)doc["id"], d => d["seen"] = true);
                    n++;
                }
                return Web.Json(new JObject { ["marked"] = n });
            });

            // Developer tool (internal players only): a few notifications of each kind from the player's own activity.
            app.MapPost("/notifications/dev/seed", async (HttpContext ctx) =>
            {
                var me = PlayerRoutes.Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                if (me.Value<bool?>("isInternal") != true) return Web.Error(403, "developer tools are for internal players");
                string id = (string)me["playerId"], name = (string)me["displayName"];
                var game = state.Games.All(g => (string)g["creatingUserId"] == id).FirstOrDefault();
                var gameId = (string)game?["id"];
                await Add(state, id, "GameLiked", "New like", $"{name} liked {game?["name"] ?? "your game"}", id, name, gameId, DreamScore.PointsPerLike);
                await Add(state, id, "GameCommented", "New comment", $"{name} commented on {game?["name"] ?? "your game"}", id, name, gameId, DreamScore.PointsPerComment);
                await Add(state, id, "NewFollower", "New follower", $"{name} follows you", id, name, null, 0);
                return Web.Json(new JObject { ["added"] = 3 });
            });

            app.MapDelete("/notifications", (HttpContext ctx) =>
            {
                var me = Web.CallerId(ctx);
                if (me == null) return Web.Error(401, "not signed in");
                int n = 0;
                foreach (var doc in state.Notifications.All(d => (string)d["recipientId"] == me)) { state.Notifications.Remove((string)doc["id"]); n++; }
                return Web.Json(new JObject { ["deleted"] = n });
            });
        }
    }

    /// <summary>Live notifications: each connection joins its player's user id; the server sends NotificationArrived(json).</summary>
    internal sealed class NotificationHub : Hub
    {
    }

    /// <summary>Hub users are the bearer token's subject.</summary>
    internal sealed class SubjectUserIdProvider : IUserIdProvider
    {
        public string GetUserId(HubConnectionContext connection) => Web.CallerId(connection.GetHttpContext());
    }
}
