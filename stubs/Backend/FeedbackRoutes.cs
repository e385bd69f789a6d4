// Stand-in for the game's server: player feedback, the Slack relay and beta requests (kept in the data folder).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal static class FeedbackRoutes
    {
        public static void Map(WebApplication app, State state)
        {
            app.MapPost("/feedback", async (HttpContext ctx) =>
            {
                var me = Web.CallerId(ctx);
                if (me == null) return Web.Error(401, "not signed in");
                var body = await Web.ReadJson(ctx.Request) as JObject;
                if (body == null) return Web.Error(400, "feedback body is required");
                int rating = body.Value<int?>("funRating") ?? 0;
                if (rating < 0 || rating > 10) return Web.Error(400, "funRating out of range");
                body["playerId"] = me;
                body["at"] = DateTime.UtcNow;
                state.Feedback.Put(State.NewId("fb_"), body);
                return Web.Json(new JObject { ["success"] = true });
            });

            // {channel, text, blocks...}: kept as a message instead of being sent on.
            app.MapPost("/slack/send-message", async (HttpContext ctx) =>
            {
                if (Web.CallerId(ctx) == null) return Web.Error(401, "not signed in");
                var body = await Web.ReadJson(ctx.Request) as JObject;
                if (body == null) return Web.Error(400, "message body is required");
                var id = State.NewId("slack_");
                state.Messages.Put(id, new JObject { ["kind"] = "slack", ["message"] = body, ["at"] = DateTime.UtcNow });
                return Web.Json(new JObject { ["ok"] = true, ["ts"] = id });
            });

            app.MapPost("/public/beta-request", async (HttpContext ctx) =>
            {
                var body = await Web.ReadJson(ctx.Request) as JObject;
                var email = (string)body?["email"];
                if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) return Web.Error(400, "email is required");
                state.Messages.Put("beta:" + email.ToLowerInvariant(), new JObject { ["kind"] = "beta-request", ["request"] = body, ["at"] = DateTime.UtcNow });
                return Web.Json(new JObject { ["success"] = true });
            });
        }
    }
}
