// Stand-in for the game's server: sign-in. The OAuth authorization-code endpoints the sign-in code calls; a plain
// stand-in that signs the caller in (no password), with PKCE checked when the client sends a challenge.
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Backend
{
    /// <summary>
    /// Runs an OAuth authorization-code sign-in. /oauth/authorize stores a one-use code in
    /// state.AuthCodes for ten minutes and redirects back with it; /sign-in and /sign-up just
    /// forward their query string there. /oauth/token removes that code and checks redirect_uri and
    /// any PKCE challenge, or it rebuilds the caller from a refresh token's claims. It then calls
    /// PlayerRoutes.Ensure and returns access and id tokens that last an hour and a refresh token
    /// that lasts sixty days. Player ids hash the trimmed, lower-cased email, so differences in
    /// case map to one player.
    /// </summary>
    internal static class AuthRoutes
    {
        const int AccessSeconds = 3600;

        public static void Map(WebApplication app, State state)
        {
            // Signs in the user named by login_hint (default: BACKEND_SIGN_IN_EMAIL, else a local player) and redirects back
            // with a code.
            app.MapGet("/oauth/authorize", (HttpContext ctx) =>
            {
                var q = ctx.Request.Query;
                string redirect = q["redirect_uri"], responseType = q["response_type"];
                if (string.IsNullOrEmpty(redirect) || !Uri.TryCreate(redirect, UriKind.Absolute, out _))
                    return Web.Error(400, "redirect_uri is required", "invalid_request");
                if (!string.IsNullOrEmpty(responseType) && responseType != "code")
                    return Results.Redirect(AddQuery(redirect, ("error", "unsupported_response_type"), ("state", q["state"])));
                var email = string.IsNullOrEmpty(q["login_hint"]) ? Environment.GetEnvironmentVariable("BACKEND_SIGN_IN_EMAIL") ?? "player@localhost" : q["login_hint"].ToString();
                var code = State.NewId("code_");
                state.AuthCodes[code] = new AuthCode
                {
                    PlayerId = PlayerIdFor(email), Email = email, Name = email.Split('@')[0],
                    ClientId = q["client_id"], RedirectUri = redirect, Challenge = q["code_challenge"],
                    Method = q["code_challenge_method"], Scope = q["scope"], Expires = DateTime.UtcNow.AddMinutes(10),
                };
                return Results.Redirect(AddQuery(redirect, ("code", code), ("state", q["state"])));
            });

            app.MapGet("/sign-in", (HttpContext ctx) => Results.Redirect("/oauth/authorize" + ctx.Request.QueryString));
            app.MapGet("/sign-up", (HttpContext ctx) => Results.Redirect("/oauth/authorize" + ctx.Request.QueryString));

            app.MapPost("/oauth/token", async (HttpContext ctx) =>
            {
                var f = await ReadParams(ctx.Request);
                string grant = f.GetValueOrDefault("grant_type");
                AuthCode who;
                if (grant == "authorization_code")
                {
                    if (!state.AuthCodes.TryRemove(f.GetValueOrDefault("code") ?? "", out who) || who.Expires < DateTime.UtcNow)
                        return Web.Json(new JObject { ["error"] = "invalid_grant", ["error_description"] = "unknown or used code" }, 400);
                    // A token request that leaves out redirect_uri passes here, whereas OAuth 2.0
                    // requires it whenever the authorize request carried one.
                    if (!string.IsNullOrEmpty(who.RedirectUri) && f.TryGetValue("redirect_uri", out var ru) && ru != who.RedirectUri)
                        return Web.Json(new JObject { ["error"] = "invalid_grant", ["error_description"] = "redirect_uri mismatch" }, 400);
                    if (!string.IsNullOrEmpty(who.Challenge) && !VerifierMatches(who, f.GetValueOrDefault("code_verifier")))
                        return Web.Json(new JObject { ["error"] = "invalid_grant", ["error_description"] = "code_verifier mismatch" }, 400);
                }
                else if (grant == "refresh_token")
                {
                    var claims = Jwt.Read(f.GetValueOrDefault("refresh_token"));
                    if (claims == null || (string)claims["typ"] != "refresh" || claims["sub"] == null)
                        return Web.Json(new JObject { ["error"] = "invalid_grant", ["error_description"] = "bad refresh_token" }, 400);
                    who = new AuthCode { PlayerId = (string)claims["sub"], Email = (string)claims["email"], Name = (string)claims["name"], ClientId = (string)claims["aud"], Scope = (string)claims["scope"] };
                }
                else return Web.Json(new JObject { ["error"] = "unsupported_grant_type" }, 400);

                PlayerRoutes.Ensure(state, who.PlayerId, who.Email, who.Name, login: grant == "authorization_code");
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                JObject Claims(string typ, long life) => new()
                {
                    ["iss"] = state.BaseUrl, ["sub"] = who.PlayerId, ["aud"] = who.ClientId ?? "game", ["email"] = who.Email,
                    ["name"] = who.Name, ["iat"] = now, ["exp"] = now + life, ["typ"] = typ, ["scope"] = who.Scope, ["jti"] = State.NewId(),
                };
                return Web.Json(new JObject
                {
                    ["access_token"] = Jwt.Make(Claims("access", AccessSeconds)),
                    ["id_token"] = Jwt.Make(Claims("id", AccessSeconds)),
                    ["refresh_token"] = Jwt.Make(Claims("refresh", 60L * 24 * 3600)),
                    ["token_type"] = "Bearer",
                    ["expires_in"] = AccessSeconds,
                    ["scope"] = who.Scope ?? "openid profile email offline_access",
                });
            });

            app.MapGet("/oauth/userinfo", (HttpContext ctx) =>
            {
                var id = Web.CallerId(ctx);
                var p = id == null ? null : state.Players.Get(id);
                if (p == null) return Web.Error(401, "not signed in");
                return Web.Json(new JObject { ["sub"] = id, ["email"] = p["email"], ["name"] = p["displayName"] });
            });
        }

        /// <summary>A stable player id for an email, so signing in again finds the same player.</summary>
        public static string PlayerIdFor(string email) =>
            "user_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant()))).Substring(0, 24).ToLowerInvariant();

        static bool VerifierMatches(AuthCode code, string verifier)
        {
            if (string.IsNullOrEmpty(verifier)) return false;
            if (string.Equals(code.Method, "plain", StringComparison.OrdinalIgnoreCase)) return verifier == code.Challenge;
            var hash = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return hash == code.Challenge;
        }

        static async Task<Dictionary<string, string>> ReadParams(HttpRequest req)
        {
            if (req.HasFormContentType)
                return (await req.ReadFormAsync()).ToDictionary(kv => kv.Key, kv => kv.Value.ToString());
            var body = await Web.ReadJson(req) as JObject;
            return body?.Properties().ToDictionary(p => p.Name, p => p.Value.ToString()) ?? new Dictionary<string, string>();
        }

        static string AddQuery(string url, params (string key, string value)[] items)
        {
            var sb = new StringBuilder(url);
            var sep = url.Contains('?') ? '&' : '?';
            foreach (var (k, v) in items)
            {
                if (string.IsNullOrEmpty(v)) continue;
                sb.Append(sep).Append(k).Append('=').Append(Uri.EscapeDataString(v));
                sep = '&';
            }
            return sb.ToString();
        }
    }
}
