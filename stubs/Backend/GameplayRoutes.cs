// Stand-in for the game's server: AI feature requests (kept with the messages).
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal static class GameplayRoutes
    {
        public static void Map(WebApplication app, State state)
        {
            app.MapPost("/feature-requests", async (HttpContext ctx) =>
            {
                var me = Web.CallerId(ctx);
                if (me == null) return Web.Error(401, "not signed in");
                var body = await Web.ReadJson(ctx.Request) as JObject;
                if (body == null || string.IsNullOrWhiteSpace((string)body["title"])) return Web.Error(400, "a title is required");
                body["kind"] = "feature-request";
                body["playerId"] = me;
                body["createdAt"] = System.DateTime.UtcNow;
                state.Messages.Put(State.NewId("fr_"), body);
                return Web.Json(new JObject { ["success"] = true });
            });

            app.MapGet("/feature-requests/recent", (HttpContext ctx) =>
            {
                if (Web.CallerId(ctx) == null) return Web.Error(401, "not signed in");
                var recent = state.Messages.All(m => (string)m["kind"] == "feature-request")
                    .OrderByDescending(m => (System.DateTime?)m["createdAt"]).Take(50);
                return Web.Json(new JArray(recent));
            });
        }
    }
}
