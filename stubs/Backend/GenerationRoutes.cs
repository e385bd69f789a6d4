// Stand-in for the game's server: game generation on the server, through its queue. Off unless BACKEND_GENERATION=on
// (start-check then answers available and the client sends new games here). Jobs wait in one first-in-first-out queue
// of at most BACKEND_GENERATION_QUEUE waiting jobs (default 10) and run one at a time for BACKEND_GENERATION_SECONDS
// each (default 20): queued (with its place in line) → running (percent growing with time) → completed, or failed
// (the player's credits no longer cover the game when it is charged, at the end) or cancelled. The game's record is made
// when the job starts (the title preview acknowledges it) and archived when the job fails or is cancelled; a completed
// game counts as the player's creation (games created, creation points). The stand-in cannot run
// the game's generation pipeline: the game it stores under the job's game id is what it can build from the request —
// the player's idea (the prompt), generation info and blank title media — and the client completes the story, cast and
// room on the device when the game is played.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal sealed class GenerationQueue
    {
        readonly State state;
        readonly Table jobs;
        readonly object gate = new();
        public readonly bool On;
        public readonly double Seconds;
        public readonly int Capacity;

        public GenerationQueue(State state)
        {
            this.state = state;
            jobs = new Table(state.DataDir, "generations");
            On = string.Equals(Environment.GetEnvironmentVariable("BACKEND_GENERATION"), "on", StringComparison.OrdinalIgnoreCase);
            Seconds = double.TryParse(Environment.GetEnvironmentVariable("BACKEND_GENERATION_SECONDS"),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s) ? Math.Max(0, s) : 20;
            Capacity = int.TryParse(Environment.GetEnvironmentVariable("BACKEND_GENERATION_QUEUE"), out var c) ? Math.Max(0, c) : 10;
        }

        static DateTime Time(JObject job, string key) => job[key].ToObject<DateTime>();

        /// <summary>Brings every job up to now: the one running finishes when its time is up, the next waiting one starts then.</summary>
        List<JObject> Advance()
        {
            var now = DateTime.UtcNow;
            var all = jobs.All().OrderBy(j => Time(j, "createdAt")).ToList();
            var free = all.Where(j => j["finishedAt"] != null).Select(j => Time(j, "finishedAt")).DefaultIfEmpty(DateTime.MinValue).Max();
            foreach (var job in all.Where(j => (string)j["status"] is "running" or "queued"))
            {
                if ((string)job["status"] == "queued")
                {
                    if (all.Any(j => (string)j["status"] == "running")) break;
                    var start = new[] { free, Time(job, "createdAt") }.Max();
                    if (start > now) break;
                    job["status"] = "running";
                    job["startedAt"] = start;
                    jobs.Put((string)job["jobId"], job);
                }
                var ends = Time(job, "startedAt").AddSeconds(Seconds);
                if (ends > now)
                {
                    if (now >= Time(job, "startedAt").AddSeconds(Seconds / 2) && Cover(job)) jobs.Put((string)job["jobId"], job);
                    break;
                }
                Finish(job, ends);
                free = ends;
            }
            return all;
        }

        /// <summary>
        /// Makes the game's title media once the job is half done — a blank cover image of cover size, a six-second cover
        /// video and a silent 35-second theme (the lengths the game asks its providers for); false when it has them.
        /// </summary>
        bool Cover(JObject job)
        {
            if (job["assets"] is JArray { Count: > 0 }) return false;
            var gameId = (string)job["gameId"];
            JObject Asset(string step, string message, string path, byte[] bytes)
            {
                BlobRoutes.WriteBlob(state, path, bytes);
                return new JObject { ["step"] = step, ["message"] = message, ["path"] = path };
            }
            job["assets"] = new JArray(
                Asset("CoverImageReady", "Cover image ready!", gameId + "/Cover Image/cover.png", Media.Png(1024, 576)),
                Asset("CoverVideoReady", "Cover video ready!", gameId + "/Cover Video/cover.mp4", Media.Mp4(6)),
                Asset("ThemeMusicReady", "Theme music ready!", gameId + "/Audio/ThemeMusic.mp3", Media.Mp3(35)));
            return true;
        }

        void Finish(JObject job, DateTime at)
        {
            int price = (int)job["price"];
            bool paid = false;
            state.UpdatePlayer((string)job["playerId"], p =>
            {
                paid = (int)p["availableCredits"] >= price;
                if (!paid) return;
                p["availableCredits"] = (int)p["availableCredits"] - price;
                p["creditsSpent"] = (int)p["creditsSpent"] + price;
            });
            job["finishedAt"] = at;
            if (!paid)
            {
                job["status"] = "failed";
                job["error"] = $"not enough credits to finish the game: {price} needed";
                jobs.Put((string)job["jobId"], job);
                state.Games.Update((string)job["gameId"], g => g["archived"] = true);
                return;
            }

            string gameId = (string)job["gameId"], playerId = (string)job["playerId"];
            var prompt = job["prompt"] as JObject ?? new JObject();
            Cover(job);
            var coverPath = (string)job["assets"][0]["path"];
            var definition = new JObject
            {
                ["GameId"] = gameId, ["Prompt"] = prompt, ["CoverImagePath"] = coverPath, ["CoverVideoPath"] = job["assets"][1]["path"],
                ["GenerationInfo"] = new JObject
                {
                    ["GeneratedAt"] = at, ["GeneratedBy"] = state.Players.Get(playerId)?["displayName"] ?? "Unknown",
                    ["QualityTier"] = prompt["QualityTier"], ["CategoryOverrides"] = prompt["CategoryOverrides"],
                },
            };
            var defPath = gameId + ".json";
            BlobRoutes.WriteBlob(state, defPath, System.Text.Encoding.UTF8.GetBytes(definition.ToString(Formatting.None)));
            state.Games.Update(gameId, g =>
            {
                g["coverImagePath"] = coverPath;
                g["gameDefinitionPath"] = defPath;
                g["updatedAt"] = at;
            });
            state.UpdatePlayer(playerId, p => p["gamesCreated"] = (int)p["gamesCreated"] + 1);
            DreamScore.Award(state, playerId, DreamScore.Creations, 25, "creations:" + gameId, gameId, (string)prompt["GameTitle"], "Created a game");
            job["status"] = "completed";
            jobs.Put((string)job["jobId"], job);
        }

        /// <summary>The player's credits less what the player's waiting and running games will be charged.</summary>
        static int Spendable(List<JObject> all, JObject player) => (int)player["availableCredits"] -
            all.Where(j => (string)j["playerId"] == (string)player["playerId"] && (string)j["status"] is "queued" or "running").Sum(j => (int)j["price"]);

        public JObject Check(JObject player)
        {
            lock (gate)
            {
                if (!On) return new JObject { ["available"] = false, ["reason"] = "this server does not generate games; they are generated on the device" };
                var all = Advance();
                if (all.Count(j => (string)j["status"] == "queued") >= Capacity) return new JObject { ["available"] = false, ["reason"] = "the generation queue is full" };
                int price = Pricing.GameCreation(state, player, null);
                return new JObject { ["available"] = true, ["reason"] = Spendable(all, player) < price ? $"you need {price} credits to create a game" : null };
            }
        }

        /// <summary>A start the server refuses, with the reason the companion tells the player.</summary>
        static IResult Refused(string reason) => Web.Json(new JObject { ["error"] = reason });

        public IResult Start(JObject player, JObject body)
        {
            lock (gate)
            {
                if (!On) return Refused("this server does not generate games");
                var prompt = body?["prompt"] as JObject;
                if (string.IsNullOrWhiteSpace((string)prompt?["GameTitle"])) return Refused("the game idea has no title");
                var all = Advance();
                if (all.Count(j => (string)j["status"] == "queued") >= Capacity) return Refused("the generation queue is full");
                int price = Pricing.GameCreation(state, player, body["selections"] as JObject);
                if (Spendable(all, player) < price) return Refused($"not enough credits: {price} needed");
                var job = new JObject
                {
                    ["jobId"] = Guid.NewGuid().ToString(), ["gameId"] = "game-" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant(),
                    ["playerId"] = player["playerId"], ["status"] = "queued", ["createdAt"] = DateTime.UtcNow, ["price"] = price,
                    ["prompt"] = prompt, ["conversationScript"] = body["conversationScript"], ["conversationSeconds"] = body["conversationSeconds"],
                };
                jobs.Put((string)job["jobId"], job);
                var now = DateTime.UtcNow;
                state.Games.Put((string)job["gameId"], new JObject
                {
                    ["id"] = job["gameId"], ["creatingUserId"] = player["playerId"], ["createdAt"] = now, ["updatedAt"] = now,
                    ["name"] = prompt["GameTitle"], ["description"] = prompt["GameDescription"] ?? prompt["GameSummary"],
                    ["qualityTier"] = prompt["QualityTier"]?.ToString(), ["isPublic"] = false, ["archived"] = false, ["acknowledged"] = false,
                });
                var status = Status((string)player["playerId"], (string)job["jobId"]);
                return Web.Json(new JObject { ["jobId"] = job["jobId"], ["gameId"] = job["gameId"], ["queuePosition"] = status["queuePosition"] });
            }
        }

        /// <summary>The job as the client polls it, or null when the caller has no such job.</summary>
        public JObject Status(string playerId, string jobId)
        {
            lock (gate)
            {
                var all = Advance();
                var job = all.FirstOrDefault(j => (string)j["jobId"] == jobId && (string)j["playerId"] == playerId);
                if (job == null) return null;
                var status = (string)job["status"];
                int ahead = all.Count(j => (string)j["status"] is "queued" or "running" && Time(j, "createdAt") < Time(job, "createdAt"));
                double percent = status switch
                {
                    "completed" => 1,
                    "running" => Seconds <= 0 ? 0.99 : Math.Min(0.99, (DateTime.UtcNow - Time(job, "startedAt")).TotalSeconds / Seconds),
                    _ => 0,
                };
                var (step, message) = status switch
                {
                    "queued" => ("Queued", $"Waiting in the queue: position {ahead}"),
                    "running" => ("GeneratingGameDefinition", "Creating game world..."),
                    "completed" => ("Complete", "Game generation complete!"),
                    _ => (status, (string)job["error"]),
                };
                return new JObject
                {
                    ["jobId"] = jobId, ["gameId"] = job["gameId"], ["status"] = status, ["queuePosition"] = status == "queued" ? ahead : 0,
                    ["percent"] = percent, ["step"] = step, ["message"] = message, ["error"] = job["error"], ["assets"] = job["assets"] ?? new JArray(),
                };
            }
        }

        /// <summary>Cancels a job that is waiting or running; null when the caller has no such job, false when it already ended.</summary>
        public bool? Cancel(string playerId, string jobId)
        {
            lock (gate)
            {
                var job = Advance().FirstOrDefault(j => (string)j["jobId"] == jobId && (string)j["playerId"] == playerId);
                if (job == null) return null;
                if ((string)job["status"] is not ("queued" or "running")) return false;
                job["status"] = "cancelled";
                job["error"] = "cancelled by the player";
                job["finishedAt"] = DateTime.UtcNow;
                jobs.Put(jobId, job);
                state.Games.Update((string)job["gameId"], g => g["archived"] = true);
                return true;
            }
        }

        public JArray Active(string playerId)
        {
            lock (gate)
                return new JArray(Advance().Where(j => (string)j["playerId"] == playerId && (string)j["status"] is "queued" or "running")
                    .Select(j => new JObject { ["jobId"] = j["jobId"], ["gameId"] = j["gameId"], ["prompt"] = j["prompt"] }));
        }
    }

    internal static class GenerationRoutes
    {
        public static void Map(WebApplication app, State state)
        {
            var queue = new GenerationQueue(state);

            app.MapGet("/generation/start-check", (HttpContext ctx) =>
                PlayerRoutes.Caller(state, ctx) is JObject me ? Web.Json(queue.Check(me)) : Web.Error(401, "not signed in"));

            app.MapPost("/generation/start", async (HttpContext ctx) =>
            {
                var me = PlayerRoutes.Caller(state, ctx);
                if (me == null) return Web.Error(401, "not signed in");
                return queue.Start(me, await Web.ReadJson(ctx.Request) as JObject);
            });

            app.MapGet("/generation/active", (HttpContext ctx) =>
                Web.CallerId(ctx) is string me ? Web.Json(queue.Active(me)) : Web.Error(401, "not signed in"));

            app.MapGet("/generation/{jobId}/status", (HttpContext ctx, string jobId) =>
            {
                var me = Web.CallerId(ctx);
                if (me == null) return Web.Error(401, "not signed in");
                return queue.Status(me, jobId) is JObject status ? Web.Json(status) : Web.Error(404, "no such generation");
            });

            app.MapPost("/generation/{jobId}/cancel", (HttpContext ctx, string jobId) =>
            {
                var me = Web.CallerId(ctx);
                if (me == null) return Web.Error(401, "not signed in");
                return queue.Cancel(me, jobId) switch
                {
                    null => Web.Error(404, "no such generation"),
                    false => Web.Error(409, "the generation has already ended"),
                    _ => Web.Json(new JObject { ["cancelled"] = true }),
                };
            });
        }
    }
}
