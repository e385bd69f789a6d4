// Stand-in for the game's server: blob storage and the asset library (uploads, downloads, metadata, search, orientation).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Newtonsoft.Json.Linq;

namespace Backend
{
    /// <summary>
    /// Keeps blobs as files under state.BlobDir, with every path passed through State.PathUnder,
    /// and keeps asset rows in state.Assets keyed by assetPath, each holding id, gameId, createdAt
    /// and a metadata object. Data comes in through a raw PUT, a base64 JSON upload, or a multipart
    /// upload that writes the file and then creates or merges the row. Deleting by path removes
    /// only the file, while batch delete removes both the file and the row. The search, keyword
    /// search, catalog and orientation routes read those rows. Keyword search counts query words
    /// found in an asset's keywords, name, description or prompt, multiplies the summed keyword
    /// weights by a genre weight, and always returns at least one entry. Routes that change data
    /// answer 401 when Web.CallerId finds no caller.
    /// </summary>
    internal static class BlobRoutes
    {
        static readonly FileExtensionContentTypeProvider Types = new();

        public static bool BlobExists(State state, string path)
        {
            try { return File.Exists(State.PathUnder(state.BlobDir, path)); }
            catch (BadRequestException) { return false; }
        }

        public static void WriteBlob(State state, string path, byte[] bytes)
        {
            var file = State.PathUnder(state.BlobDir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, bytes);
        }

        static string Mime(string path) => Types.TryGetContentType(path, out var t) ? t : "application/octet-stream";

        public static void Map(WebApplication app, State state)
        {
            app.MapGet("/blobs/{**path}", (string path) =>
            {
                var file = State.PathUnder(state.BlobDir, Uri.UnescapeDataString(path));
                return File.Exists(file) ? Results.File(file, Mime(file)) : Web.Error(404, "no such blob: " + path);
            });

            app.MapGet("/media/{name}", (string name) =>
            {
                var file = State.PathUnder(state.MediaDir, name);
                return File.Exists(file) ? Results.File(file, Mime(file)) : Web.Error(404, "no such file");
            });

            app.MapPut("/blobs/{**path}", async (HttpContext ctx, string path) =>
            {
                if (Web.CallerId(ctx) == null) return Web.Error(401, "not signed in");
                using var ms = new MemoryStream();
                await ctx.Request.Body.CopyToAsync(ms);
                WriteBlob(state, Uri.UnescapeDataString(path), ms.ToArray());
                return Web.Json(new JObject { ["blobPath"] = path, ["url"] = state.BlobUrl(path) });
            });

            app.MapDelete("/blobs/{**path}", (HttpContext ctx, string path) =>
            {
                if (Web.CallerId(ctx) == null) return Web.Error(401, "not signed in");
                var file = State.PathUnder(state.BlobDir, Uri.UnescapeDataString(path));
                if (!File.Exists(file)) return Web.Error(404, "no such blob");
                File.Delete(file);
                return Web.Json(new JObject { ["deleted"] = true });
            });

            // {blobPath, data (base64)}
            app.MapPost("/games/uploadToBlob", async (HttpContext ctx) =>
            {
                if (Web.CallerId(ctx) == null) return Web.Error(401, "not signed in");
                var body = await Web.ReadJson(ctx.Request) as JObject;
                var path = (string)body?["blobPath"];
                if (string.IsNullOrWhiteSpace(path) || body["data"]?.Type != JTokenType.String) return Web.Error(400, "blobPath and data are required");
                byte[] bytes;
                try { bytes = Convert.FromBase64String((string)body["data"]); }
                catch (FormatException) { return Web.Error(400, "data is not base64"); }
                WriteBlob(state, path, bytes);
                return Web.Json(new JObject { ["blobPath"] = path, ["url"] = state.BlobUrl(path), ["size"] = bytes.Length });
            });

            // Multipart: file + metadata (AssetMetadata JSON); the asset is stored at metadata.assetPath.
            app.MapPost("/games/{gameId}/assetUpload", (HttpContext ctx, string gameId) => Upload(state, ctx, gameId));
            app.MapPost("/assets/upload", async (HttpContext ctx) => { return await Upload(state, ctx, null); });

            app.MapGet("/games/asset", (HttpContext ctx) =>
            {
                var path = ctx.Request.Query["path"].ToString();
                if (string.IsNullOrWhiteSpace(path)) return Web.Error(400, "path is required");
                if (!BlobExists(state, path)) return Web.Error(404, "no such asset: " + path);
                var meta = state.Assets.Get(path)?["metadata"];
                return Web.Json(new JObject { ["sasUrl"] = state.BlobUrl(path), ["metadata"] = meta });
            });

            app.MapGet("/assets/metadata", (HttpContext ctx) =>
            {
                var row = state.Assets.Get(ctx.Request.Query["path"].ToString());
                return row == null ? Web.Error(404, "no such asset") : Web.Json(row["metadata"]);
            });

            // {mediaCategory, gameId, text, skip, take, sortBy, sortAsc}
            app.MapPost("/assets/search", async (HttpContext ctx) =>
            {
                var q = await Web.ReadJson(ctx.Request) as JObject ?? new JObject();
                string cat = (string)q["mediaCategory"], gameId = (string)q["gameId"], text = (string)q["text"] ?? (string)q["name"];
                var rows = state.Assets.All(a => (cat == null || string.Equals((string)a["metadata"]?["mediaCategory"], cat, StringComparison.OrdinalIgnoreCase))
                                                 && (gameId == null || (string)a["gameId"] == gameId)
                                                 && (text == null || ((string)a["metadata"]?["assetName"] ?? "").Contains(text, StringComparison.OrdinalIgnoreCase)));
                var sortBy = (string)q["sortBy"] ?? "createdAt";
                rows = (q.Value<bool?>("sortAsc") ?? false ? rows.OrderBy(r => r[sortBy]?.ToString()) : rows.OrderByDescending(r => r[sortBy]?.ToString())).ToList();
                var page = rows.Skip(q.Value<int?>("skip") ?? 0).Take(q.Value<int?>("take") ?? 50).Select(a => LibraryItem(state, a));
                return Web.Json(new JObject { ["assets"] = new JArray(page), ["totalCount"] = rows.Count });
            });

            // Keyword search over asset metadata, best matches first (AssetKeywordSearchRequest → AssetSearchResult[]).
            app.MapPost("/assets/searchByKeywords", async (HttpContext ctx) =>
            {
                var q = await Web.ReadJson(ctx.Request) as JObject ?? new JObject();
                var words = (q["Keywords"] as JArray ?? new JArray()).Select(k => ((string)k ?? "").Trim().ToLowerInvariant()).Where(k => k.Length > 0).Distinct().ToList();
                var weights = q["KeywordWeights"] as JObject;
                var genreWeights = q["GenreWeights"] as JObject;
                var exclude = (q["ExcludePaths"] as JArray)?.Select(p => (string)p).ToHashSet() ?? new HashSet<string>();
                string type = (string)q["AssetType"], name = ((string)q["Name"])?.ToLowerInvariant(), gender = ((string)q["Gender"])?.ToLowerInvariant();
                bool validated = q.Value<bool?>("RequireGenerationValidated") ?? false;
                var candidates = state.Assets.All(a => type == null || string.Equals((string)a["metadata"]?["assetType"], type, StringComparison.OrdinalIgnoreCase)
                                                       || string.Equals((string)a["metadata"]?["category"], type, StringComparison.OrdinalIgnoreCase));
                var hits = new List<JObject>();
                foreach (var a in candidates)
                {
                    var m = a["metadata"] as JObject ?? new JObject();
                    if (exclude.Contains((string)a["assetPath"]) || (validated && m.Value<bool?>("generationIsValidated") != true)) continue;
                    var keywords = (m["keywords"] as JArray)?.Select(k => ((string)k ?? "").ToLowerInvariant()).ToList() ?? new List<string>();
                    var text = string.Join(" ", new[] { (string)m["assetName"], (string)m["assetDescription"], (string)m["prompt"] }).ToLowerInvariant();
                    var otherGender = gender == "male" ? "female" : gender == "female" ? "male" : null;
                    if (otherGender != null && keywords.Contains(otherGender)) continue;
                    var matched = words.Where(w => keywords.Contains(w) || text.Contains(w)).ToList();
                    if (name != null && text.Contains(name) && !matched.Contains(name)) matched.Add(name);
                    if (matched.Count == 0) continue;
                    var genre = (string)m["genre"];
                    float genreWeight = genre != null ? genreWeights?.Value<float?>(genre) ?? 1f : 1f;
                    float weighted = matched.Sum(w => weights?.Value<float?>(w) ?? 1f) * genreWeight;
                    hits.Add(new JObject
                    {
                        ["AssetPath"] = a["assetPath"], ["AssetName"] = m["assetName"], ["Genre"] = genre, ["AssetGenre"] = genre,
                        ["GenreWeight"] = genreWeight, ["AssetKeywords"] = new JArray(keywords), ["MatchedKeywords"] = new JArray(matched),
                        ["MatchCount"] = matched.Count, ["Score"] = words.Count == 0 ? 1f : (float)matched.Count / words.Count, ["WeightedScore"] = weighted,
                        ["MatchTier"] = matched.Count >= words.Count ? "Exact" : "Partial", ["TotalCandidates"] = candidates.Count,
                    });
                }
                var best = hits.OrderByDescending(h => (float)h["WeightedScore"]).Take(Math.Max(1, q.Value<int?>("Limit") ?? 1)).ToList();
                if (best.Count == 0) best.Add(new JObject { ["AssetPath"] = null, ["TotalCandidates"] = candidates.Count, ["MatchCount"] = 0 });
                return Web.Json(new JArray(best));
            });

            app.MapGet("/assets/catalog", (HttpContext ctx) =>
            {
                string cat = ctx.Request.Query["category"];
                return Web.Json(new JArray(state.Assets.All(a => cat == null || string.Equals((string)a["metadata"]?["assetType"], cat, StringComparison.OrdinalIgnoreCase)
                                                                 || string.Equals((string)a["metadata"]?["category"], cat, StringComparison.OrdinalIgnoreCase)
                                                                 || string.Equals((string)a["metadata"]?["mediaCategory"], cat, StringComparison.OrdinalIgnoreCase))
                    .Select(a => new JObject
                    {
                        ["AssetPath"] = a["assetPath"], ["AssetName"] = a["metadata"]?["assetName"], ["Genre"] = a["metadata"]?["genre"],
                        ["Keywords"] = a["metadata"]?["keywords"] as JArray ?? new JArray(),
                    })));
            });

            // {operation: "delete"|"update", assets:[{id, gameId, ...fields}]}
            app.MapPost("/assets/batch-update", async (HttpContext ctx) =>
            {
                if (Web.CallerId(ctx) == null) return Web.Error(401, "not signed in");
                var body = await Web.ReadJson(ctx.Request) as JObject;
                var op = (string)body?["operation"] ?? "update";
                int n = 0;
                foreach (var item in body?["assets"] as JArray ?? new JArray())
                {
                    var row = state.Assets.All(a => (string)a["id"] == (string)item["id"]).FirstOrDefault();
                    if (row == null) continue;
                    var path = (string)row["assetPath"];
                    if (op == "delete")
                    {
                        state.Assets.Remove(path);
                        var file = State.PathUnder(state.BlobDir, path);
                        if (File.Exists(file)) File.Delete(file);
                    }
                    else state.Assets.Update(path, a => { foreach (var p in ((JObject)item).Properties()) if (p.Name != "id" && p.Name != "gameId") a["metadata"][p.Name] = p.Value; });
                    n++;
                }
                return Web.Json(new JObject { ["updated"] = n, ["operation"] = op });
            });

            app.MapGet("/assets/orientation/audit", (HttpContext ctx) =>
            {
                var rows = Since(state, ctx);
                return Web.Json(new JObject
                {
                    ["total"] = rows.Count,
                    ["withFront"] = rows.Count(a => a["metadata"]?["indexOfFront"]?.Type == JTokenType.Integer),
                    ["verified"] = rows.Count(a => a["metadata"]?.Value<bool?>("verified") == true),
                });
            });

            app.MapGet("/assets/orientation/list", (HttpContext ctx) =>
            {
                var rows = Since(state, ctx).Where(a => a["metadata"]?["mimeType"]?.ToString().Contains("gltf") == true || ((string)a["assetPath"]).EndsWith(".glb")).ToList();
                int skip = int.TryParse(ctx.Request.Query["skip"], out var s) ? s : 0, limit = int.TryParse(ctx.Request.Query["limit"], out var l) ? l : 20;
                return Web.Json(new JObject
                {
                    ["total"] = rows.Count,
                    ["assets"] = new JArray(rows.Skip(skip).Take(limit).Select(a => new JObject
                    {
                        ["id"] = a["id"], ["gameId"] = a["gameId"], ["assetPath"] = a["assetPath"], ["assetName"] = a["metadata"]?["assetName"],
                        ["assetDescription"] = a["metadata"]?["assetDescription"], ["assetType"] = a["metadata"]?["assetType"],
                        ["imagePath"] = a["metadata"]?["imagePath"], ["indexOfFront"] = a["metadata"]?["indexOfFront"],
                        ["indexOfWallMountingSide"] = a["metadata"]?["indexOfWallMountingSide"],
                        ["minimumSize"] = a["metadata"]?["minimumSize"], ["maximumSize"] = a["metadata"]?["maximumSize"],
                    })),
                });
            });

            // {assets:[{id, frontViewIndex, wallViewIndex, minimumSize, maximumSize}]} or {Items:[{assetId, frontIndex, wallIndex}]}
            app.MapPost("/assets/orientation/update", async (HttpContext ctx) =>
            {
                if (Web.CallerId(ctx) == null) return Web.Error(401, "not signed in");
                var body = await Web.ReadJson(ctx.Request) as JObject;
                var items = (body?["assets"] ?? body?["Items"] ?? body?["items"]) as JArray ?? new JArray();
                int n = 0;
                foreach (var it in items)
                {
                    var id = (string)it["id"] ?? (string)it["assetId"];
                    var row = state.Assets.All(a => (string)a["id"] == id).FirstOrDefault();
                    if (row == null) continue;
                    state.Assets.Update((string)row["assetPath"], a =>
                    {
                        var m = (JObject)a["metadata"];
                        if ((it["frontViewIndex"] ?? it["frontIndex"]) is JToken f) m["indexOfFront"] = f;
                        if ((it["wallViewIndex"] ?? it["wallIndex"]) is JToken w) m["indexOfWallMountingSide"] = w;
                        if (it["minimumSize"] != null) m["minimumSize"] = it["minimumSize"];
                        if (it["maximumSize"] != null) m["maximumSize"] = it["maximumSize"];
                        m["verified"] = true;
                    });
                    n++;
                }
                return Web.Json(new JObject { ["updated"] = n });
            });
        }

        static List<JObject> Since(State state, HttpContext ctx)
        {
            var since = DateTime.TryParse(ctx.Request.Query["since"], out var d) ? d.ToUniversalTime() : DateTime.MinValue;
            return state.Assets.All(a => (DateTime)a["createdAt"] >= since);
        }

        static JObject LibraryItem(State state, JObject a)
        {
            var image = (string)a["metadata"]?["imagePath"];
            return new JObject
            {
                ["id"] = a["id"], ["gameId"] = a["gameId"], ["assetName"] = a["metadata"]?["assetName"], ["assetPath"] = a["assetPath"],
                ["imageUrl"] = image != null && BlobExists(state, image) ? state.BlobUrl(image) : null, ["metadata"] = a["metadata"],
            };
        }

        static async Task<IResult> Upload(State state, HttpContext ctx, string gameId)
        {
            if (Web.CallerId(ctx) == null) return Web.Error(401, "not signed in");
            if (!ctx.Request.HasFormContentType) return Web.Error(400, "multipart form expected");
            var form = await ctx.Request.ReadFormAsync();
            var file = form.Files["file"] ?? form.Files.FirstOrDefault();
            if (file == null) return Web.Error(400, "file part is required");
            JObject meta;
            try { meta = string.IsNullOrEmpty(form["metadata"]) ? new JObject() : JObject.Parse(form["metadata"]); }
            catch (Newtonsoft.Json.JsonReaderException) { return Web.Error(400, "metadata is not JSON"); }
            var path = (string)meta["assetPath"];
            if (string.IsNullOrWhiteSpace(path)) path = form["assetPath"];
            if (string.IsNullOrWhiteSpace(path)) path = (gameId ?? "assets") + "/" + file.FileName;
            meta["assetPath"] = path;
            if (string.IsNullOrEmpty((string)meta["mimeType"])) meta["mimeType"] = file.ContentType ?? Mime(path);
            meta["assetName"] ??= Path.GetFileNameWithoutExtension(path);
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            WriteBlob(state, path, ms.ToArray());
            var gid = gameId ?? (string)meta["gameId"] ?? path.Split('/')[0];
            var row = state.Assets.Update(path, a => { a["metadata"] = meta; a["gameId"] = gid; a["updatedAt"] = DateTime.UtcNow; },
                () => new JObject { ["id"] = State.NewId("asset_"), ["assetPath"] = path, ["createdAt"] = DateTime.UtcNow });
            return Web.Json(new JObject { ["id"] = row["id"], ["assetPath"] = path, ["url"] = state.BlobUrl(path), ["size"] = ms.Length });
        }
    }
}
