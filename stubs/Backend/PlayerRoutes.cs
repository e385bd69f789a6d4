// Stand-in for the game's server: players (the Player DTO of PelnoRo.Models), profile images, claims and credits.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Backend
{
    /// <summary>
    /// Keeps player records as JSON objects in state.Players and serves the player, credit and
    /// product routes on them. Caller finds the signed-in id through Web.CallerId. On first sight
    /// it builds a record with Ensure, which applies PoolGrants.OnSignUp, and every record passes
    /// through StaffAccounts.Mark. Writes go through state.UpdatePlayer: self-updates are limited
    /// to ClientFields, each device keeps one token entry, and a game-created call adds 25 +
    /// conversationScore clamped to 0–25 points and may notify followers. Spend checks and deducts
    /// credits inside the same update callback and answers 402 when the balance is short. Pricing
    /// sums the grid cells for each display category at the chosen tier, and VIP prices round up
    /// after the discount. Most responses go through WithUnseen, which counts unseen notifications
    /// and clears isVip once the expiry has passed.
    /// </summary>
    internal static class PlayerRoutes
    {
        /// <summary>Fields a player may set on their own record; everything else is server-managed.</summary>
        static readonly string[] ClientFields = { "displayName", "name", "channelName", "profileImagePath" };

        public const int StartingCredits = 100;
        public const int StartingInvites = 3;

        public static JObject NewPlayer(string id, string email, string name) => new()
        {
            ["playerId"] = id, ["email"] = email, ["displayName"] = name, ["name"] = name,
            ["availableCredits"] = StartingCredits, ["creditsPurchased"] = 0, ["creditsSpent"] = 0,
            ["gamesCreated"] = 0, ["gamesPlayed"] = 0, ["isInternal"] = false, ["canEditSwitchboard"] = false,
            ["isVip"] = false, ["vipExpirationUtc"] = null, ["vipPurchaseStore"] = null, ["referralBalance"] = StartingInvites,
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
            }, () => PoolGrants.OnSignUp(NewPlayer(id, email ?? id + "@localhost", name ?? (email ?? id).Split('@')[0])));

        /// <summary>The signed-in player's record, made on first sight of a valid token.</summary>
        public static JObject Caller(State state, HttpContext ctx)
        {
            var id = Web.CallerId(ctx);
            if (id == null) return null;
            var claims = Jwt.Read(ctx.Request.Headers.Authorization.ToString().Replace("Bearer ", ""));
            return StaffAccounts.Mark(state, state.Players.Get(id) ?? Ensure(state, id, (string)claims?["email"], (string)claims?["name"], false));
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
            // {gameId, notifyFollowers, conversationScore}: counts the game, awards creation points, tells followers.
            app.MapPost("/players/me/game-created", async (HttpContext ctx) =>
            {
                var me = Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                var body = await Web.ReadJson(ctx.Request) as JObject ?? new JObject();
                string id = (string)me["playerId"], gameId = (string)body["gameId"];
                var game = gameId == null ? null : state.Games.Get(gameId);
                state.UpdatePlayer(id, p => p["gamesCreated"] = (int)p["gamesCreated"] + 1);
                int points = 25 + Math.Clamp(body.Value<int?>("conversationScore") ?? 0, 0, 25);
                var updated = DreamScore.Award(state, id, DreamScore.Creations, points, "creations:" + (gameId ?? State.NewId()), gameId, (string)game?["name"], "Created a game");
                if (body.Value<bool?>("notifyFollowers") == true)
                    foreach (var edge in state.Follows.All(e => (string)e["ownerId"] == id && (bool)e["followedBy"]))
                        await NotificationRoutes.Add(state, (string)edge["otherId"], "FollowedPublished", "New game", $"{me["displayName"]} made {game?["name"] ?? "a new game"}", id, (string)me["displayName"], gameId, 0);
                return Web.Json(WithUnseen(state, updated));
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
                int cost = Pricing.GameCreation(state, me, null);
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

            app.MapGet("/products", () => Web.Json(Pricing.Products(state)));

            // Spends credits on a product (game creation at the chosen tiers, asset regeneration); 402 when the balance is short.
            app.MapPost("/products/{productId}/buy", async (HttpContext ctx, string productId) =>
            {
                if (productId != "game-creation") return Web.Error(404, "no such product: " + productId);
                var body = await Web.ReadJson(ctx.Request) as JObject;
                return Spend(state, ctx, me => Pricing.GameCreation(state, me, body?["selections"] as JObject));
            });
            app.MapPost("/products/regen-asset", async (HttpContext ctx) =>
            {
                var body = await Web.ReadJson(ctx.Request) as JObject;
                return Spend(state, ctx, me => Pricing.Regen(state, me, body));
            });

            // Developer tools: internal players only.
            app.MapPost("/players/me/dev/{tool}", async (HttpContext ctx, string tool) =>
            {
                var me = Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                if (me.Value<bool?>("isInternal") != true) return Web.Error(403, "developer tools are for internal players");
                var body = await Web.ReadJson(ctx.Request) as JObject;
                var id = (string)me["playerId"];
                switch (tool)
                {
                    case "award-dream-score":
                        return Web.Json(DreamScore.Award(state, id, DreamScore.Creations, Math.Clamp(body?.Value<int?>("amount") ?? 10, 1, 100000), "dev:" + State.NewId(), null, null, "Developer award"));
                    case "award-social":
                        int n = Math.Clamp(body?.Value<int?>("count") ?? 1, 1, 100);
                        for (int i = 0; i < n; i++) DreamScore.Award(state, id, i % 3, 10, new[] { "likes", "comments", "players" }[i % 3] + ":dev", null, "Developer game", "Developer social activity");
                        return Web.Json(state.Players.Get(id));
                    case "seed-point-sources":
                        foreach (var c in new[] { DreamScore.Likes, DreamScore.Comments, DreamScore.Players, DreamScore.Creations, DreamScore.Endings })
                            DreamScore.Award(state, id, c, 5, "seed:" + c, null, "Developer game", "Developer point source");
                        return Web.Json(state.Players.Get(id));
                    case "engagement":
                        return Web.Json(state.UpdatePlayer(id, p => { p["likesReceived"] = (int)p["likesReceived"] + 1; p["commentsReceived"] = (int)p["commentsReceived"] + 1; p["uniquePlayersAttracted"] = (int)p["uniquePlayersAttracted"] + 1; }));
                    case "grant-achievement":
                        return Web.Json(state.UpdatePlayer(id, p => DreamScore.UnlockNext(p)));
                    case "clear-achievements":
                        return Web.Json(state.UpdatePlayer(id, p => p["unlockedAchievements"] = new JArray()));
                    default:
                        return Web.Error(404, "no such developer tool: " + tool);
                }
            });
        }

        static IResult Spend(State state, HttpContext ctx, Func<JObject, int> priceFor)
        {
            var me = Caller(state, ctx);
            if (me == null) return Web.Error(401, "not signed in");
            int price = priceFor(me);
            bool enough = false;
            var updated = state.UpdatePlayer((string)me["playerId"], p =>
            {
                enough = (int)p["availableCredits"] >= price;
                if (!enough) return;
                p["availableCredits"] = (int)p["availableCredits"] - price;
                p["creditsSpent"] = (int)p["creditsSpent"] + price;
            });
            return enough ? Web.Json(updated) : Web.Error(402, $"not enough credits: {price} needed", "insufficient_credits");
        }

        /// <summary>The record as sent: unseen notifications counted, a lapsed VIP period shown as not VIP.</summary>
        public static JObject WithUnseen(State state, JObject player)
        {
            var id = (string)player["playerId"];
            if (player["vipExpirationUtc"]?.Type == JTokenType.Date && (DateTime)player["vipExpirationUtc"] <= DateTime.UtcNow) player["isVip"] = false;
            player["unseenNotificationCount"] = state.Notifications.All(n => (string)n["recipientId"] == id && !(bool)n["seen"]).Count;
            return player;
        }
    }

    /// <summary>Credit prices from the switchboard config's pricing grid (credits per display category per tier).</summary>
    internal static class Pricing
    {
        public const int GamesPerPlayerLimit = 1000;
        const string DefaultTier = "Standard";

        static int Cell(JObject config, string tier, string category) =>
            config["Pricing"]?["Cells"]?[tier]?[category]?.Value<int?>("Credits") ?? 0;

        static string Name(JToken value, string[] names, string fallback) =>
            value?.Type == JTokenType.Integer && (int)value >= 0 && (int)value < names.Length ? names[(int)value]
            : value?.Type == JTokenType.String && names.Contains((string)value) ? (string)value : fallback;

        /// <summary>One game at the chosen tier per display category (each missing category at the default tier).</summary>
        public static int GameCreation(State state, JObject player, JObject selections)
        {
            var config = ConfigRoutes.Config(state);
            int total = ConfigRoutes.DisplayCategories.Sum(c => Cell(config, Name(selections?[c], ConfigRoutes.Tiers, DefaultTier), c));
            return Discounted(config, player, total);
        }

        /// <summary>Regenerating one asset: its category's price at its tier, at least one credit.</summary>
        public static int Regen(State state, JObject player, JObject request)
        {
            var config = ConfigRoutes.Config(state);
            var cat = Name(request?["Category"], ConfigRoutes.DisplayCategories, "Object");
            var tier = Name(request?["Tier"], ConfigRoutes.Tiers, DefaultTier);
            return Math.Max(1, Discounted(config, player, Cell(config, tier, cat)));
        }

        public static JArray Products(State state) => new(
            new JObject { ["id"] = "game-creation", ["price"] = GameCreation(state, null, null), ["description"] = "Create a game (" + DefaultTier + " quality)" },
            new JObject { ["id"] = "regen-asset", ["price"] = Regen(state, null, null), ["description"] = "Regenerate one asset" });

        /// <summary>VIP takes the config's discount off, only while the VIP period the server recorded is running.</summary>
        static int Discounted(JObject config, JObject player, int price)
        {
            bool vip = player != null && player.Value<bool?>("isVip") == true &&
                       (player["vipExpirationUtc"]?.Type != JTokenType.Date || (DateTime)player["vipExpirationUtc"] > DateTime.UtcNow);
            double off = config["Pricing"]?.Value<double?>("VipDiscountFraction") ?? 0;
            return vip ? (int)Math.Ceiling(price * (1 - Math.Clamp(off, 0, 1))) : price;
        }
    }
}
