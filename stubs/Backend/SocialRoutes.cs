// Stand-in for the game's server: social (likes, comments, plays, follows, public profiles, referrals) and the
// DreamScore entries these award.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Backend
{
    /// <summary>
    /// Map registers endpoints that all share one State, and most of them follow the same path.
    /// They resolve the caller and check the game through Visible, which rejects archived games and
    /// lets through public games or the viewer's own. They then change State collections and adjust
    /// player counters through UpdatePlayer. DreamScore points and a notification go to the game's
    /// creator only when someone else acted, and first plays and endings are rewarded once per key.
    /// A follow is stored as two directed edges keyed "owner|other": following on the actor's edge
    /// and followedBy on the other player's edge. Recount then rebuilds the follower, following and
    /// friend counts of both players from the edges each one owns.
    /// </summary>
    internal static class SocialRoutes
    {
        public const int MaxCommentLength = 500;

        public static void Map(WebApplication app, State state)
        {
            // Toggles the caller's like; returns {liked, likeCount}.
            app.MapPost("/games/{gameId}/like", (HttpContext ctx, string gameId) =>
            {
                var me = PlayerRoutes.Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                var game = Visible(state, gameId, (string)me["playerId"]);
                if (game == null) return Web.Error(404, "no such game");
                string myId = (string)me["playerId"], key = gameId + "|" + myId;
                bool liked = state.Likes.Get(key) == null;
                if (liked) state.Likes.Put(key, new JObject { ["gameId"] = gameId, ["playerId"] = myId, ["at"] = DateTime.UtcNow });
                else state.Likes.Remove(key);
                state.UpdatePlayer(myId, p =>
                {
                    var list = (JArray)p["likedGameIds"];
                    foreach (var t in list.Where(t => (string)t == gameId).ToList()) t.Remove();
                    if (liked) list.Add(gameId);
                });
                var creator = (string)game["creatingUserId"];
                if (liked && creator != myId)
                {
                    state.UpdatePlayer(creator, p => p["likesReceived"] = (int)p["likesReceived"] + 1);
                    DreamScore.Award(state, creator, DreamScore.Likes, DreamScore.PointsPerLike, "likes:" + gameId, gameId, (string)game["name"], "A player liked your game");
                    _ = NotificationRoutes.Add(state, creator, "GameLiked", "New like", $"{me["displayName"]} liked {game["name"]}", myId, (string)me["displayName"], gameId, DreamScore.PointsPerLike);
                }
                return Web.Json(new JObject { ["liked"] = liked, ["likeCount"] = state.Likes.All(l => (string)l["gameId"] == gameId).Count });
            });

            app.MapGet("/games/{gameId}/comments", (HttpContext ctx, string gameId) =>
            {
                int skip = int.TryParse(ctx.Request.Query["skip"], out var s) ? s : 0, take = int.TryParse(ctx.Request.Query["take"], out var t) ? t : 50;
                return Web.Json(new JArray(state.Comments.All(c => (string)c["gameId"] == gameId).OrderByDescending(c => (DateTime)c["createdAt"])
                    .Skip(skip).Take(take).Select(c => Comment(state, c))));
            });

            app.MapPost("/games/{gameId}/comments", async (HttpContext ctx, string gameId) =>
            {
                var me = PlayerRoutes.Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                var game = Visible(state, gameId, (string)me["playerId"]);
                if (game == null) return Web.Error(404, "no such game");
                var body = await Web.ReadJson(ctx.Request);
                var text = (body?.Type == JTokenType.String ? (string)body : (string)body?["text"])?.Trim();
                if (string.IsNullOrEmpty(text)) return Web.Error(400, "comment text is required");
                if (text.Length > MaxCommentLength) return Web.Error(400, $"comment is longer than {MaxCommentLength} characters");
                var id = State.NewId("c_");
                var row = new JObject { ["commentId"] = id, ["gameId"] = gameId, ["playerId"] = me["playerId"], ["text"] = text, ["createdAt"] = DateTime.UtcNow };
                state.Comments.Put(id, row);
                var creator = (string)game["creatingUserId"];
                if (creator != (string)me["playerId"])
                {
                    state.UpdatePlayer(creator, p => p["commentsReceived"] = (int)p["commentsReceived"] + 1);
                    DreamScore.Award(state, creator, DreamScore.Comments, DreamScore.PointsPerComment, "comments:" + gameId, gameId, (string)game["name"], "A player commented on your game");
                    await NotificationRoutes.Add(state, creator, "GameCommented", "New comment", text, (string)me["playerId"], (string)me["displayName"], gameId, DreamScore.PointsPerComment);
                }
                return Web.Json(Comment(state, row));
            });

            app.MapDelete("/games/{gameId}/comments/{commentId}", (HttpContext ctx, string gameId, string commentId) =>
            {
                var me = Web.CallerId(ctx);
                if (me == null) return Web.Error(401, "not signed in");
                var c = state.Comments.Get(commentId);
                if (c == null || (string)c["gameId"] != gameId) return Web.Error(404, "no such comment");
                var game = state.Games.Get(gameId);
                if ((string)c["playerId"] != me && (string)game?["creatingUserId"] != me) return Web.Error(403, "not your comment");
                state.Comments.Remove(commentId);
                return Web.Json(new JObject { ["deleted"] = true });
            });

            app.MapPost("/games/{gameId}/play", (HttpContext ctx, string gameId) =>
            {
                var me = Web.CallerId(ctx);
                if (me == null) return Web.Error(401, "not signed in");
                if (Visible(state, gameId, me) == null) return Web.Error(404, "no such game");
                return Web.Json(RecordPlay(state, me, gameId));
            });

            // An ending reached: first earn of (game, ending) counts and awards DreamScore. gameId from the query, path or body.
            foreach (var route in new[] { "/api/endings/record", "/api/endings/record/{gameId}" })
                app.MapPost(route, async (HttpContext ctx) =>
                {
                    var me = Web.CallerId(ctx);
                    if (me == null) return Web.Error(401, "not signed in");
                    var req = await Web.ReadJson(ctx.Request) as JObject ?? new JObject();
                    var gameId = (string)ctx.Request.RouteValues["gameId"] ?? (string)ctx.Request.Query["gameId"] ?? (string)req["gameId"];
                    int index = req.Value<int?>("endingIndex") ?? 0, count = req.Value<int?>("endingCount") ?? 0;
                    if (string.IsNullOrEmpty(gameId)) return Web.Error(400, "gameId is required");
                    if (index < 1 || (count > 0 && index > count)) return Web.Error(400, "endingIndex out of range");
                    var game = Visible(state, gameId, me);
                    var docId = $"ending|{me}|{gameId}|{index}";
                    bool isNew = state.Messages.Get(docId) == null;
                    if (isNew)
                    {
                        state.Messages.Put(docId, new JObject
                        {
                            ["kind"] = "ending", ["playerId"] = me, ["gameId"] = gameId, ["gameTitle"] = (string)req["gameTitle"] ?? (string)game?["name"] ?? "",
                            ["endingIndex"] = index, ["endingTitle"] = req["endingTitle"] ?? "", ["endingCount"] = count, ["dateEarned"] = DateTime.UtcNow,
                        });
                        state.UpdatePlayer(me, p => { p["endingCount"] = (int)p["endingCount"] + 1; p["lastEndingUtc"] = DateTime.UtcNow; });
                        int bonus = Math.Clamp(req.Value<int?>("dreamScoreBonus") ?? 20, 0, 100);
                        DreamScore.Award(state, me, DreamScore.Endings, bonus, $"endings:{gameId}:{index}", gameId, (string)req["gameTitle"] ?? (string)game?["name"], "Reached an ending");
                    }
                    return Web.Json(new JObject
                    {
                        ["playerId"] = me, ["docId"] = docId, ["isNewEarn"] = isNew, ["reconcileError"] = null,
                        ["newEndingCount"] = state.Messages.All(m => (string)m["kind"] == "ending" && (string)m["playerId"] == me).Count,
                    });
                });

            app.MapGet("/api/endings/player", (HttpContext ctx) =>
            {
                var me = Web.CallerId(ctx);
                if (me == null) return Web.Error(401, "not signed in");
                var who = (string)ctx.Request.Query["playerId"] ?? me;
                var rows = state.Messages.All(m => (string)m["kind"] == "ending" && (string)m["playerId"] == who).OrderByDescending(m => (DateTime)m["dateEarned"]).ToList();
                if (ctx.Request.Query["grouped"] == "true")
                    return Web.Json(new JArray(rows.GroupBy(r => (string)r["gameId"]).Select(g =>
                    {
                        var game = state.Games.Get(g.Key);
                        var cover = (string)game?["coverImagePath"];
                        return new JObject
                        {
                            ["gameId"] = g.Key, ["gameTitle"] = g.First()["gameTitle"], ["coverImagePath"] = cover,
                            ["coverImageUrl"] = cover != null && BlobRoutes.BlobExists(state, cover) ? state.BlobUrl(cover) : null,
                            ["badgeSheetPath"] = null, ["badgeSheetUrl"] = null, ["endingCount"] = g.Max(r => (int)r["endingCount"]),
                            ["endings"] = new JArray(g.Select(r => new JObject { ["endingIndex"] = r["endingIndex"], ["endingTitle"] = r["endingTitle"], ["dateEarned"] = r["dateEarned"] })),
                        };
                    })));
                return Web.Json(new JObject
                {
                    ["endings"] = new JArray(rows.Select(r => new JObject
                    {
                        ["gameId"] = r["gameId"], ["gameTitle"] = r["gameTitle"], ["endingIndex"] = r["endingIndex"], ["endingTitle"] = r["endingTitle"],
                        ["endingCount"] = r["endingCount"], ["dateEarned"] = r["dateEarned"],
                    })),
                });
            });

            app.MapPost("/social/follow/{playerId}", (HttpContext ctx, string playerId) => SetFollow(state, ctx, playerId, true));
            app.MapDelete("/social/follow/{playerId}", (HttpContext ctx, string playerId) => SetFollow(state, ctx, playerId, false));
            app.MapGet("/social/followers", (HttpContext ctx) => People(state, ctx, e => (bool)e["followedBy"]));
            app.MapGet("/social/following", (HttpContext ctx) => People(state, ctx, e => (bool)e["following"]));
            app.MapGet("/social/friends", (HttpContext ctx) => People(state, ctx, e => (bool)e["following"] && (bool)e["followedBy"]));

            // Developer tools (internal players only): follow other internal players, drop every follow edge.
            app.MapPost("/social/dev/random-follows", async (HttpContext ctx) =>
            {
                var me = PlayerRoutes.Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                if (me.Value<bool?>("isInternal") != true) return Web.Error(403, "developer tools are for internal players");
                var body = await Web.ReadJson(ctx.Request) as JObject;
                int count = Math.Clamp(body?.Value<int?>("count") ?? 1, 1, 50);
                bool mutual = body?.Value<bool?>("mutual") ?? false;
                string myId = (string)me["playerId"];
                var others = state.Players.All(p => (string)p["playerId"] != myId && p.Value<bool?>("isInternal") == true
                                                     && state.Follows.Get(myId + "|" + (string)p["playerId"])?.Value<bool?>("following") != true).Take(count).ToList();
                foreach (var o in others)
                {
                    Link(state, me, o, true);
                    if (mutual) Link(state, o, me, true);
                }
                return Web.Json(new JObject { ["added"] = others.Count });
            });
            app.MapDelete("/social/dev/follows", (HttpContext ctx) =>
            {
                var me = PlayerRoutes.Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                if (me.Value<bool?>("isInternal") != true) return Web.Error(403, "developer tools are for internal players");
                string myId = (string)me["playerId"];
                var touched = new HashSet<string> { myId };
                foreach (var e in state.Follows.All(e => (string)e["ownerId"] == myId || (string)e["otherId"] == myId))
                {
                    state.Follows.Remove((string)e["id"]);
                    touched.Add((string)e["ownerId"]);
                    touched.Add((string)e["otherId"]);
                }
                foreach (var id in touched) Recount(state, id);
                return Web.Json(new JObject { ["removed"] = true });
            });

            app.MapGet("/social/profile/{playerId}", (HttpContext ctx, string playerId) =>
            {
                var me = Web.CallerId(ctx);
                var p = state.Players.Get(playerId);
                if (p == null) return Web.Error(404, "no such player");
                var edge = me == null ? null : state.Follows.Get(me + "|" + playerId);
                return Web.Json(new JObject
                {
                    ["playerId"] = playerId, ["displayName"] = p["displayName"], ["dreamLevel"] = p["dreamLevel"], ["profileImagePath"] = p["profileImagePath"],
                    ["followerCount"] = p["followerCount"], ["followingCount"] = p["followingCount"], ["friendCount"] = p["friendCount"],
                    ["gamesCreated"] = state.Games.All(g => (string)g["creatingUserId"] == playerId && !(bool)g["archived"]).Count,
                    ["createdAtUtc"] = p["createdAtUtc"],
                    ["relation"] = new JObject { ["following"] = edge?["following"] ?? false, ["followedBy"] = edge?["followedBy"] ?? false, ["blocked"] = edge?["blocked"] ?? false },
                });
            });

            // Invites a friend by email, spending one of the inviter's invites (referralBalance), or just makes a code.
            app.MapPost("/referral", async (HttpContext ctx) =>
            {
                var me = PlayerRoutes.Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                var email = (string)(await Web.ReadJson(ctx.Request))?["email"];
                if (email != null && !System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                    return Web.Error(400, "not an email address");
                if (email != null && state.Referrals.All(r => string.Equals((string)r["email"], email, StringComparison.OrdinalIgnoreCase)).Count > 0)
                    return Web.Error(409, "already invited");
                if (email != null && (int)(me["referralBalance"] ?? 0) <= 0) return Web.Error(403, "no invites left");
                var code = State.NewId().Substring(0, 8).ToUpperInvariant();
                state.Referrals.Put(code, new JObject { ["code"] = code, ["inviterId"] = me["playerId"], ["email"] = email, ["createdAt"] = DateTime.UtcNow });
                if (email != null) { me["referralBalance"] = (int)me["referralBalance"] - 1; state.Players.Put((string)me["playerId"], me); }
                return Web.Json(new JObject { ["success"] = true, ["referralCode"] = code, ["referralUrl"] = state.BaseUrl + "/r/" + code, ["email"] = email });
            });
        }

        static JObject Visible(State state, string gameId, string viewer)
        {
            var g = state.Games.Get(gameId);
            return g != null && !(bool)g["archived"] && ((bool)g["isPublic"] || (string)g["creatingUserId"] == viewer) ? g : null;
        }

        static JObject Comment(State state, JObject c)
        {
            var p = state.Players.Get((string)c["playerId"]);
            return new JObject
            {
                ["commentId"] = c["commentId"], ["playerId"] = c["playerId"], ["playerName"] = p?["displayName"] ?? "",
                ["playerDreamLevel"] = p?["dreamLevel"] ?? 1, ["text"] = c["text"], ["createdAt"] = c["createdAt"],
            };
        }

        public static JObject RecordPlay(State state, string playerId, string gameId)
        {
            var game = gameId == null ? null : state.Games.Get(gameId);
            bool first = false;
            var me = state.UpdatePlayer(playerId, p =>
            {
                p["gamesPlayed"] = (int)p["gamesPlayed"] + 1;
                if (gameId == null) return;
                var played = (JArray)p["playedGameIds"];
                first = !played.Any(t => (string)t == gameId);
                if (first) { played.Add(gameId); p["uniqueGamesPlayed"] = (int)p["uniqueGamesPlayed"] + 1; }
            });
            if (game == null) return me;
            state.Games.Update(gameId, g => g["playCount"] = (g.Value<int?>("playCount") ?? 0) + 1);
            var creator = (string)game["creatingUserId"];
            if (first && creator != playerId)
            {
                state.UpdatePlayer(creator, p => p["uniquePlayersAttracted"] = (int)p["uniquePlayersAttracted"] + 1);
                DreamScore.Award(state, creator, DreamScore.Players, DreamScore.PointsPerUniquePlayer, "players:" + gameId, gameId, (string)game["name"], "A new player played your game");
            }
            return state.Players.Get(playerId);
        }

        static IResult SetFollow(State state, HttpContext ctx, string otherId, bool follow)
        {
            var me = PlayerRoutes.Caller(state, ctx);
            if (me == null) return Web.Error(401, "not signed in");
            string myId = (string)me["playerId"];
            if (otherId == myId) return Web.Error(400, "cannot follow yourself");
            var other = state.Players.Get(otherId);
            if (other == null) return Web.Error(404, "no such player");
            var mine = Link(state, me, other, follow);
            if (follow) _ = NotificationRoutes.Add(state, otherId, "NewFollower", "New follower", $"{me["displayName"]} follows you", myId, (string)me["displayName"], null, 0);
            return Web.Json(new JObject { ["following"] = mine["following"], ["followedBy"] = mine["followedBy"], ["blocked"] = mine["blocked"] });
        }

        /// <summary>Sets whether <paramref name="from"/> follows <paramref name="to"/> (both edges) and recounts both players.</summary>
        static JObject Link(State state, JObject from, JObject to, bool follow)
        {
            string a = (string)from["playerId"], b = (string)to["playerId"];
            JObject Edge(string owner, string o, JObject op) => new()
            {
                ["id"] = owner + "|" + o, ["ownerId"] = owner, ["otherId"] = o, ["following"] = false, ["followedBy"] = false, ["blocked"] = false,
                ["createdAtUtc"] = DateTime.UtcNow, ["lastSeenActivityUtc"] = DateTime.UtcNow, ["otherNameSnapshot"] = op["displayName"],
            };
            var mine = state.Follows.Update(a + "|" + b, e => e["following"] = follow, () => Edge(a, b, to));
            state.Follows.Update(b + "|" + a, e => e["followedBy"] = follow, () => Edge(b, a, from));
            Recount(state, a);
            Recount(state, b);
            return mine;
        }

        static void Recount(State state, string id)
        {
            var edges = state.Follows.All(e => (string)e["ownerId"] == id);
            state.UpdatePlayer(id, p =>
            {
                p["followingCount"] = edges.Count(e => (bool)e["following"]);
                p["followerCount"] = edges.Count(e => (bool)e["followedBy"]);
                p["friendCount"] = edges.Count(e => (bool)e["following"] && (bool)e["followedBy"]);
            });
        }

        static IResult People(State state, HttpContext ctx, Func<JObject, bool> which)
        {
            var me = Web.CallerId(ctx);
            if (me == null) return Web.Error(401, "not signed in");
            return Web.Json(new JArray(state.Follows.All(e => (string)e["ownerId"] == me && which(e)).Select(e =>
            {
                var p = state.Players.Get((string)e["otherId"]);
                return new JObject
                {
                    ["playerId"] = e["otherId"], ["displayName"] = p?["displayName"] ?? e["otherNameSnapshot"], ["dreamLevel"] = p?["dreamLevel"] ?? 1,
                    ["profileImagePath"] = p?["profileImagePath"], ["isFollowing"] = e["following"], ["isFollowedBy"] = e["followedBy"],
                    ["lastSeenActivityUtc"] = e["lastSeenActivityUtc"],
                };
            })));
        }
    }
}
