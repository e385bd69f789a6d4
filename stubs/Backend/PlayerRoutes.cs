// Stand-in for the game's server: players (the Player DTO of 012_PelnoRoModels), profile images, claims and credits.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal static class PlayerRoutes
    {
        /// <summary>Fields a player may set on their own record; everything else is server-managed.</summary>
        static readonly string[] ClientFields = { "displayName", "name", "channelName", "profileImagePath" };

        public const int StartingCredits = 100;

        public static JObject NewPlayer(string id, string email, string name) => new()
        {
            ["playerId"] = id, ["email"] = email, ["displayName"] = name, ["name"] = name,
            ["availableCredits"] = StartingCredits, ["creditsPurchased"] = 0, ["creditsSpent"] = 0,
            ["gamesCreated"] = 0, ["gamesPlayed"] = 0, ["isInternal"] = false, ["canEditSwitchboard"] = false,
            ["isVip"] = false, ["vipExpirationUtc"] = null, ["vipPurchaseStore"] = null, ["referralBalance"] = 0,
            ["profileImagePath"] = null, ["moneySpentOnCredits"] = 0m, ["totalSpendUsd"] = 0m,
            ["totalForgeConversationCost"] = 0m, ["cappedLlmCostUsd"] = 0m, ["likedGameIds"] = new JArray(),
            ["deviceTokens"] = new JArray(), ["createdAtUtc"] = DateTime.UtcNow, ["lastLoginUtc"] = null,
            ["updatedAtUtc"] = DateTime.UtcNow, ["lastReengagementSentUtc"] = null, ["playedGameIds"] = new JArray(),
            ["dreamLevel"] = 1, ["lastActiveUtc"] = DateTime.UtcNow, ["pushBudgetDayUtc"] = null, ["pushesSentToday"] = 0,
            ["lastPushUtc"] = null, ["endingCount"] = 0, ["lastEndingUtc"] = null, ["uniqueGamesPlayed"] = 0,
            ["gamesCompleted"] = 0, ["recentScoreEntries"] = new JArray(), ["pendingLevelUpFrom"] = 0,
            ["pendingLevelUpCredits"] = 0, ["channelName"] = null, ["dreamScore"] = 0L, ["poolGrantAmount"] = 0,
            ["poolGrantedAtUtc"] = null, ["pendingPoolGrantMessage"] = null, ["poolPlatform"] = null,
            ["pendingGleamGrantMessage"] = null, ["likesReceived"] = 0, ["commentsReceived"] = 0,
            ["uniquePlayersAttracted"] = 0, ["friendCount"] = 0, ["unlockedAchievements"] = new JArray(),
            ["followerCount"] = 0, ["followingCount"] = 0, ["unseenNotificationCount"] = 0,
        };

        public static JObject Ensure(State state, string id, string email, string name, bool login) =>
            state.Players.Update(id, p =>
            {
                if (login) p["lastLoginUtc"] = DateTime.UtcNow;
                p["lastActiveUtc"] = DateTime.UtcNow;
            }, () => NewPlayer(id, email ?? id + "@localhost", name ?? (email ?? id).Split('@')[0]));

        /// <summary>The signed-in player's record, made on first sight of a valid token.</summary>
        public static JObject Caller(State state, HttpContext ctx)
        {
            var id = Web.CallerId(ctx);
            if (id == null) return null;
            var claims = Jwt.Read(ctx.Request.Headers.Authorization.ToString().Replace("Bearer ", ""));
            return state.Players.Get(id) ?? Ensure(state, id, (string)claims?["email"], (string)claims?["name"], false);
        }

        public static void Map(WebApplication app, State state)
        {
            app.MapGet("/players/me", (HttpContext ctx) => Caller(state, ctx) is JObject p ? Web.Json(WithUnseen(state, p)) : Web.Error(401, "not signed in"));

            // Partial update of the client-writable fields.
            app.MapMethods("/players/me", new[] { "POST", "PUT", "PATCH" }, async (HttpContext ctx) =>
            {
                var me = Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                var body = await Web.ReadJson(ctx.Request) as JObject ?? new JObject();
                var updated = state.UpdatePlayer((string)me["playerId"], p =>
                {
                    foreach (var f in ClientFields)
                        if (body.TryGetValue(f, out var v)) p[f] = v;
                });
                return Web.Json(WithUnseen(state, updated));
            });

            app.MapPost("/players/me/channel-name", async (HttpContext ctx) =>
            {
                var me = Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                var name = (string)(await Web.ReadJson(ctx.Request))?["channelName"];
                if (string.IsNullOrWhiteSpace(name)) return Web.Error(400, "channelName is required");
                return Web.Json(state.UpdatePlayer((string)me["playerId"], p => p["channelName"] = name.Trim()));
            });

            // Body: the blob path of the new picture as a JSON string.
            app.MapPost("/players/profile-image", async (HttpContext ctx) =>
            {
                var me = Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                var body = await Web.ReadJson(ctx.Request);
                var path = body?.Type == JTokenType.String ? (string)body : (string)body?["profileImagePath"];
                if (string.IsNullOrWhiteSpace(path)) return Web.Error(400, "blob path is required");
                return Web.Json(state.UpdatePlayer((string)me["playerId"], p => p["profileImagePath"] = path));
            });

            app.MapGet("/players/{playerId}/profile-image", (string playerId) =>
            {
                var p = state.Players.Get(playerId);
                if (p == null) return Web.Error(404, "no such player");
                var d = new JObject { ["playerId"] = playerId };
                if (p["profileImagePath"]?.Type == JTokenType.String) d["profileImagePath"] = p["profileImagePath"];
                return Web.Json(d);
            });

            app.MapPost("/players/notify-account-deletion", (HttpContext ctx) =>
            {
                var me = Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                state.Messages.Put(State.NewId("deletion_"), new JObject { ["kind"] = "account-deletion", ["playerId"] = me["playerId"], ["email"] = me["email"], ["at"] = DateTime.UtcNow });
                return Web.Json(new JObject { ["received"] = true });
            });

            // Takes the pending pool grant: the message is cleared (the credits were added when it was granted).
            app.MapPost("/players/me/claim-pool-grant", (HttpContext ctx) =>
            {
                var me = Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                return Web.Json(state.UpdatePlayer((string)me["playerId"], p => { p["pendingPoolGrantMessage"] = null; }));
            });

            app.MapPost("/players/me/clear-pending-level-up", (HttpContext ctx) =>
            {
                var me = Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                return Web.Json(state.UpdatePlayer((string)me["playerId"], p => { p["pendingLevelUpFrom"] = 0; p["pendingLevelUpCredits"] = 0; }));
            });

            app.MapPost("/players/me/clear-gleam-grant", (HttpContext ctx) =>
            {
                var me = Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                return Web.Json(state.UpdatePlayer((string)me["playerId"], p => p["pendingGleamGrantMessage"] = null));
            });

            app.MapPost("/players/me/device-tokens", async (HttpContext ctx) =>
            {
                var me = Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                var body = await Web.ReadJson(ctx.Request) as JObject;
                var deviceId = (string)body?["deviceId"];
                if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty((string)body["token"])) return Web.Error(400, "deviceId and token are required");
                return Web.Json(state.UpdatePlayer((string)me["playerId"], p =>
                {
                    var list = (JArray)p["deviceTokens"];
                    foreach (var t in list.Where(t => (string)t["deviceId"] == deviceId).ToList()) t.Remove();
                    list.Add(new JObject { ["deviceId"] = deviceId, ["token"] = body["token"], ["platform"] = body["platform"] ?? "", ["registeredAtUtc"] = DateTime.UtcNow });
                }));
            });

            app.MapDelete("/players/me/device-tokens/{deviceId}", (HttpContext ctx, string deviceId) =>
            {
                var me = Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                return Web.Json(state.UpdatePlayer((string)me["playerId"], p =>
                {
                    foreach (var t in ((JArray)p["deviceTokens"]).Where(t => (string)t["deviceId"] == deviceId).ToList()) t.Remove();
                }));
            });

            // A game created or played counts on the player's record.
            app.MapPost("/players/me/game-created", async (HttpContext ctx) =>
            {
                var me = Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                return Web.Json(state.UpdatePlayer((string)me["playerId"], p => p["gamesCreated"] = (int)p["gamesCreated"] + 1));
            });

            app.MapPost("/players/me/game-played", async (HttpContext ctx) =>
            {
                var me = Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                var gameId = (string)(await Web.ReadJson(ctx.Request))?["gameId"];
                return Web.Json(SocialRoutes.RecordPlay(state, (string)me["playerId"], gameId));
            });

            app.MapGet("/players/me/game-creation-limit", (HttpContext ctx) =>
            {
                var me = Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                int cost = Pricing.GameCreationCost(me);
                return Web.Json(new JObject { ["GamesRemaining"] = cost == 0 ? 0 : (int)me["availableCredits"] / cost, ["GamesPerPlayerLimit"] = Pricing.GamesPerPlayerLimit });
            });

            // Credits changed by hand: admins only.
            app.MapPost("/players/credits", async (HttpContext ctx) =>
            {
                var me = Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                if (me.Value<bool?>("isInternal") != true) return Web.Error(403, "admin only");
                var body = await Web.ReadJson(ctx.Request) as JObject;
                var target = (string)body?["playerId"] ?? (string)me["playerId"];
                var updated = state.UpdatePlayer(target, p => p["availableCredits"] = Math.Max(0, (int)p["availableCredits"] + (body?.Value<int?>("creditAmount") ?? 0)));
                return updated == null ? Web.Error(404, "no such player") : Web.Json(updated);
            });

            app.MapGet("/products", () => Web.Json(Pricing.Products()));

            // Spends credits on a product (game creation, asset regeneration); 402 when the balance is short.
            app.MapPost("/products/{productId}/buy", (HttpContext ctx, string productId) => Spend(state, ctx, productId, null));
            app.MapPost("/products/regen-asset", async (HttpContext ctx) =>
            {
                var body = await Web.ReadJson(ctx.Request) as JObject;
                return Spend(state, ctx, "regen-asset", body);
            });
        }

        static IResult Spend(State state, HttpContext ctx, string productId, JObject request)
        {
            var me = Caller(state, ctx);
            if (me == null) return Web.Error(401, "not signed in");
            int? price = productId == "regen-asset" ? Pricing.RegenCost(me, request) : Pricing.Price(me, productId);
            if (price == null) return Web.Error(404, "no such product: " + productId);
            JObject updated = null;
            bool enough = false;
            updated = state.UpdatePlayer((string)me["playerId"], p =>
            {
                enough = (int)p["availableCredits"] >= price.Value;
                if (!enough) return;
                p["availableCredits"] = (int)p["availableCredits"] - price.Value;
                p["creditsSpent"] = (int)p["creditsSpent"] + price.Value;
            });
            return enough ? Web.Json(updated) : Web.Error(402, $"not enough credits: {price} needed", "insufficient_credits");
        }

        public static JObject WithUnseen(State state, JObject player)
        {
            var id = (string)player["playerId"];
            player["unseenNotificationCount"] = state.Notifications.All(n => (string)n["recipientId"] == id && !(bool)n["seen"]).Count;
            return player;
        }
    }

    /// <summary>Credit prices of the server's own products (game creation, asset regeneration).</summary>
    internal static class Pricing
    {
        public const int GamesPerPlayerLimit = 1000;
        static readonly (string id, int price, string description)[] Catalog =
        {
            ("game-creation", 10, "Create a game"),
            ("regen-asset", 2, "Regenerate one asset"),
        };

        public static JArray Products() => new(Catalog.Select(c => new JObject { ["id"] = c.id, ["price"] = c.price, ["description"] = c.description }));

        public static int? Price(JObject player, string productId)
        {
            foreach (var c in Catalog)
                if (c.id == productId) return Discounted(player, c.price);
            return null;
        }

        public static int GameCreationCost(JObject player) => Price(player, "game-creation") ?? 0;

        /// <summary>Regeneration costs more at higher quality tiers (the request's Tier, 0-based).</summary>
        public static int RegenCost(JObject player, JObject request)
        {
            int tier = request?["Tier"]?.Type == JTokenType.Integer ? (int)request["Tier"] : 1;
            return Discounted(player, (Price(null, "regen-asset") ?? 2) * Math.Max(1, tier + 1));
        }

        /// <summary>VIP halves prices, only while the VIP period the server recorded is running.</summary>
        static int Discounted(JObject player, int price)
        {
            bool vip = player != null && player.Value<bool?>("isVip") == true &&
                       (player["vipExpirationUtc"]?.Type != JTokenType.Date || (DateTime)player["vipExpirationUtc"] > DateTime.UtcNow);
            return vip ? (price + 1) / 2 : price;
        }
    }
}
