// Stand-in for the game's server: shared request/response helpers (JSON bodies, the caller's identity, AI payload context).
using System.Text;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal static class Web
    {
        static readonly JsonSerializerSettings Settings = new() { NullValueHandling = NullValueHandling.Include, DateTimeZoneHandling = DateTimeZoneHandling.Utc };

        public static IResult Json(object value, int status = 200) =>
            Results.Content(value is JToken t ? t.ToString(Formatting.None) : JsonConvert.SerializeObject(value, Settings),
                "application/json", Encoding.UTF8, status);

        public static IResult Error(int status, string message, string code = null) =>
            Json(new JObject { ["title"] = message, ["status"] = status, ["error"] = new JObject { ["message"] = message, ["code"] = code ?? status.ToString() } }, status);

        public static async Task<string> ReadText(HttpRequest req)
        {
            using var reader = new StreamReader(req.Body, Encoding.UTF8);
            return await reader.ReadToEndAsync();
        }

        /// <summary>The request body as JSON; an empty body reads as null.</summary>
        public static async Task<JToken> ReadJson(HttpRequest req)
        {
            var text = await ReadText(req);
            if (string.IsNullOrWhiteSpace(text)) return null;
            try { return JToken.Parse(text); }
            catch (JsonReaderException e) { throw new BadRequestException("body is not JSON: " + e.Message); }
        }

        /// <summary>The signed-in player's id from the bearer token (an id token or access token this server issued).</summary>
        public static string CallerId(HttpContext ctx)
        {
            string token = null;
            var header = ctx.Request.Headers.Authorization.ToString();
            if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) token = header.Substring(7).Trim();
            if (string.IsNullOrEmpty(token)) token = ctx.Request.Query["access_token"];
            var claims = Jwt.Read(token);
            if (claims == null) return null;
            if (claims.Value<long?>("exp") is long exp && DateTimeOffset.FromUnixTimeSeconds(exp) < DateTimeOffset.UtcNow) return null;
            return (string)claims["sub"];
        }

        /// <summary>
        /// Splits a client AI body into the provider payload and its call context. The clients wrap a payload as a
        /// (payload, context) pair; it arrives as {"Item1","Item2"} or {"payload","context"}, or unwrapped.
        /// </summary>
        public static (JToken payload, JObject context) Unwrap(JToken body)
        {
            if (body is JObject o)
            {
                if (o["Item2"] is JObject c1 && o.ContainsKey("Item1")) return (o["Item1"], c1);
                if (o["context"] is JObject c2 && o.ContainsKey("payload")) return (o["payload"], c2);
                if (o["context"] is JObject c3 && o.Count == 1) return (new JObject(), c3);
                if (o["context"] is JObject c4)
                {
                    var rest = (JObject)o.DeepClone();
                    rest.Remove("context");
                    return (rest, c4);
                }
            }
            return (body ?? new JObject(), null);
        }

        /// <summary>Records one AI call against its game for the cost breakdown, and sets the cost header.</summary>
        public static void RecordAiCall(State state, HttpContext ctx, string service, JObject context, double inputUnits, double outputUnits, decimal costUsd)
        {
            var gameId = (string)context?["gameId"];
            var row = new JObject
            {
                ["service"] = service,
                ["gameId"] = gameId,
                ["provider"] = (string)context?["providerName"] ?? service,
                ["model"] = (string)context?["taskType"]?.ToString() ?? "",
                ["phase"] = context?["costPhase"]?.ToString() ?? "Generation",
                ["input"] = inputUnits,
                ["output"] = outputUnits,
                ["cost"] = costUsd,
                ["player"] = CallerId(ctx),
                ["at"] = DateTime.UtcNow,
            };
            state.AiCalls.Add(row);
            if (costUsd > 0 && !ctx.Response.HasStarted)
                ctx.Response.Headers["X-AI-Cost-USD"] = costUsd.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static int WordCount(string s) => string.IsNullOrWhiteSpace(s) ? 0 : s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
    }

    /// <summary>Unsigned, well-formed JWTs ("alg":"none") for the sign-in stand-in.</summary>
    internal static class Jwt
    {
        public static string Make(JObject claims)
        {
            var header = new JObject { ["alg"] = "none", ["typ"] = "JWT" };
            return B64(header.ToString(Formatting.None)) + "." + B64(claims.ToString(Formatting.None)) + ".";
        }

        public static JObject Read(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            var parts = token.Split('.');
            if (parts.Length < 2) return null;
            try
            {
                var s = parts[1].Replace('-', '+').Replace('_', '/');
                s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
                return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(s)));
            }
            catch (Exception) { return null; }
        }

        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
