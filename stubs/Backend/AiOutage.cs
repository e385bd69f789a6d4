// Stand-in for the game's server: an outage of the AI providers behind the /api/ proxies. While a game generation is
// hit by it, the providers refuse the server's key (HTTP 403, which the client does not retry), so the generation fails
// as it does when the providers are down. BACKEND_AI_OUTAGE_GENERATIONS (default 0) is how many of the next game
// generations (a new game's first "Generating" record starts one) the outage hits; a test's own call adds more.
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal static class AiOutage
    {
        sealed class Outage
        {
            public int GenerationsLeft = int.TryParse(Environment.GetEnvironmentVariable("BACKEND_AI_OUTAGE_GENERATIONS"), out var n) && n > 0 ? n : 0;
            public string HitGameId;
            public readonly HashSet<string> Seen = new();
        }

        static readonly ConditionalWeakTable<State, Outage> Outages = new();

        public static void FailGenerations(State state, int count)
        {
            var o = Outages.GetOrCreateValue(state);
            lock (o) o.GenerationsLeft += count;
        }

        public static void Use(WebApplication app, State state)
        {
            var o = Outages.GetOrCreateValue(state);
            app.Use(async (ctx, next) =>
            {
                var path = ctx.Request.Path.Value ?? "";
                if (path == "/games/uploadGameDef" && HttpMethods.IsPost(ctx.Request.Method))
                {
                    ctx.Request.EnableBuffering();
                    string text;
                    using (var reader = new StreamReader(ctx.Request.Body, System.Text.Encoding.UTF8, false, 4096, leaveOpen: true)) text = await reader.ReadToEndAsync();
                    ctx.Request.Body.Position = 0;
                    JObject body = null;
                    try { body = JToken.Parse(text) as JObject; } catch (Newtonsoft.Json.JsonReaderException) { }
                    string gameId = (string)body?["gameId"], name = (string)body?["name"];
                    lock (o)
                        if (gameId != null && name == "Generating" && o.Seen.Add(gameId))
                        {
                            o.HitGameId = o.GenerationsLeft > 0 ? gameId : null;
                            if (o.GenerationsLeft > 0) o.GenerationsLeft--;
                        }
                }
                else if (path.StartsWith("/api/") && o.HitGameId != null)
                {
                    await Web.Error(403, "The AI provider refused the request: its service is unavailable for this key (outage)", "provider_unavailable").ExecuteAsync(ctx);
                    return;
                }
                await next();
            });
        }
    }
}
