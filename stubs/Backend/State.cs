// Stand-in for the game's server: its storage. Tables of JSON documents kept in memory and written to the data folder.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    /// <summary>One table of JSON documents by id, saved whole to {dataDir}/{name}.json after each change.</summary>
    internal sealed class Table
    {
        readonly string path;
        readonly object gate = new();
        readonly Dictionary<string, JObject> rows = new();

        public Table(string dataDir, string name)
        {
            path = Path.Combine(dataDir, name + ".json");
            if (File.Exists(path))
                foreach (var p in JObject.Parse(File.ReadAllText(path)).Properties())
                    rows[p.Name] = (JObject)p.Value;
        }

        public JObject Get(string id)
        {
            lock (gate) return id != null && rows.TryGetValue(id, out var r) ? (JObject)r.DeepClone() : null;
        }

        public List<JObject> All(Func<JObject, bool> where = null)
        {
            lock (gate) return rows.Values.Where(r => where == null || where(r)).Select(r => (JObject)r.DeepClone()).ToList();
        }

        public void Put(string id, JObject row)
        {
            lock (gate) { rows[id] = (JObject)row.DeepClone(); Save(); }
        }

        /// <summary>Changes one row under the table's lock; a missing row is made by <paramref name="create"/> (or the change is skipped).</summary>
        public JObject Update(string id, Action<JObject> change, Func<JObject> create = null)
        {
            lock (gate)
            {
                if (!rows.TryGetValue(id, out var row))
                {
                    if (create == null) return null;
                    row = create();
                    rows[id] = row;
                }
                change(row);
                Save();
                return (JObject)row.DeepClone();
            }
        }

        public bool Remove(string id)
        {
            lock (gate) { var removed = rows.Remove(id); if (removed) Save(); return removed; }
        }

        void Save()
        {
            var o = new JObject();
            foreach (var kv in rows) o[kv.Key] = kv.Value;
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, o.ToString(Formatting.None));
            File.Move(tmp, path, true);
        }
    }

    /// <summary>Rows only ever added (AI call records): kept in memory and appended to {dataDir}/{name}.jsonl.</summary>
    internal sealed class Log
    {
        readonly string path;
        readonly object gate = new();
        readonly List<JObject> rows = new();

        public Log(string dataDir, string name)
        {
            path = Path.Combine(dataDir, name + ".jsonl");
            if (File.Exists(path))
                foreach (var line in File.ReadLines(path))
                    if (!string.IsNullOrWhiteSpace(line)) rows.Add(JObject.Parse(line));
        }

        public void Add(JObject row)
        {
            lock (gate)
            {
                rows.Add(row);
                File.AppendAllText(path, row.ToString(Formatting.None) + "\n");
            }
        }

        public List<JObject> All(Func<JObject, bool> where) { lock (gate) return rows.Where(where).ToList(); }
    }

    internal sealed class State
    {
        public readonly string DataDir;
        public string BaseUrl;
        public IServiceProvider Services;

        public readonly Table Players, Games, Comments, Likes, Follows, Notifications, Purchases, Feedback,
            Referrals, Assets, Votes, Products, Messages;
        public readonly Log AiCalls;
        public readonly ConcurrentDictionary<string, bool> AcceptedTransactions = new();
        public readonly ConcurrentDictionary<string, JObject> Tasks = new();
        public readonly ConcurrentDictionary<string, AuthCode> AuthCodes = new();
        public readonly string BlobDir, MediaDir;

        /// <summary>Seconds an async provider task stays running before it succeeds (BACKEND_TASK_SECONDS).</summary>
        public readonly double TaskSeconds;

        public State(string dataDir)
        {
            DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(DataDir);
            BlobDir = Path.Combine(DataDir, "blobs");
            MediaDir = Path.Combine(DataDir, "media");
            Directory.CreateDirectory(BlobDir);
            Directory.CreateDirectory(MediaDir);
            Players = new Table(DataDir, "players");
            Games = new Table(DataDir, "games");
            Comments = new Table(DataDir, "comments");
            Likes = new Table(DataDir, "likes");
            Follows = new Table(DataDir, "follows");
            Notifications = new Table(DataDir, "notifications");
            Purchases = new Table(DataDir, "purchases");
            Feedback = new Table(DataDir, "feedback");
            Referrals = new Table(DataDir, "referrals");
            Assets = new Table(DataDir, "assets");
            AiCalls = new Log(DataDir, "aicalls");
            Votes = new Table(DataDir, "votes");
            Products = new Table(DataDir, "products");
            Messages = new Table(DataDir, "messages");
            TaskSeconds = double.TryParse(Environment.GetEnvironmentVariable("BACKEND_TASK_SECONDS"),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : 0;
        }

        public IHubContext<T> Hub<T>() where T : Hub => (IHubContext<T>)Services.GetService(typeof(IHubContext<T>));

        public JObject UpdatePlayer(string playerId, Action<JObject> change) =>
            Players.Update(playerId, p => { change(p); DreamScore.Settle(p); p["updatedAtUtc"] = DateTime.UtcNow; });

        public static string NewId(string prefix = "") => prefix + Guid.NewGuid().ToString("N").Substring(0, 20);

        /// <summary>Safe file path under a root for a client-given relative path.</summary>
        public static string PathUnder(string root, string relative)
        {
            relative = (relative ?? "").Replace('\\', '/').TrimStart('/');
            var full = Path.GetFullPath(Path.Combine(root, relative));
            if (!full.StartsWith(root, StringComparison.Ordinal) || relative.Length == 0)
                throw new BadRequestException("bad path: " + relative);
            return full;
        }

        /// <summary>Writes generated media into the data folder and returns its URL on this server.</summary>
        public string SaveMedia(byte[] bytes, string ext)
        {
            var name = NewId() + "." + ext;
            File.WriteAllBytes(Path.Combine(MediaDir, name), bytes);
            return BaseUrl + "/media/" + name;
        }

        public string BlobUrl(string blobPath) =>
            BaseUrl + "/blobs/" + string.Join("/", blobPath.Replace('\\', '/').TrimStart('/').Split('/').Select(Uri.EscapeDataString));
    }

    internal sealed class AuthCode
    {
        public string PlayerId, Email, Name, ClientId, RedirectUri, Challenge, Method, Scope;
        public DateTime Expires;
    }

    internal sealed class BadRequestException(string message) : Exception(message);
}
