using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace Splats.Internal
{
    /// <summary>
    /// Finds recent games that have no splat background, or no close match for it in the
    /// library, then asks the editor LLM to write a fresh environment prompt for each so
    /// they can be batch-generated. Used by the "Research prompts" panel.
    /// </summary>
    internal class SplatPromptResearcher
    {
        /// <summary>
        /// How the model returns the per-game prompt suggestions. Field names double as the
        /// structured-output schema, so the JSON keys must match these exactly.
        /// </summary>
        class SplatPromptSet
        {
            [Description("One prompt suggestion per game, keyed by gameId.")]
            public List<SplatPromptEntry> Suggestions;
        }

        class SplatPromptEntry
        {
            [Description("The gameId this suggestion is for, copied verbatim from the input.")]
            public string GameId;
            [Description("A vivid 2:1 equirectangular panorama prompt for the wider environment surrounding the room.")]
            public string Prompt;
            [Description("6-10 single-word environment/setting keywords.")]
            public List<string> Keywords;
        }

        const int LoadConcurrency = 6;

        /// <summary>
        /// Lists recent games on the server and returns the ones that have no assigned splat
        /// or no close match for their environment in the library.
        /// Does network IO for every candidate, so run it off the UI thread.
        /// </summary>
        public async Cysharp.Threading.Tasks.UniTask<List<SplatNeedyGame>> FindGamesNeedingSplatsAsync(
            int count, System.Action<int, int> progress, System.Threading.CancellationToken ct)
        {
            // One listing call, then a definition load and possibly a library query for every
            // candidate, so scan time grows with the count.
            var list = await Backend.GamePersistenceClient.GetGames();
            // Candidates are taken in the order the server returns them. If fewer games exist than
            // requested, the whole list is scanned.
            var candidates = list.Take(count).ToList();
            var needy = new List<SplatNeedyGame>();
            int done = 0;
            // Games are evaluated six at a time, and each chunk is awaited before the next starts.
            // For example, 50 games run as eight chunks of 6 and a final chunk of 2.
            foreach (var chunk in Chunk(candidates, LoadConcurrency))
            {
                var evaluated = await Cysharp.Threading.Tasks.UniTask.WhenAll(
                    chunk.Select(g => EvaluateGame(g, ct)));
                needy.AddRange(evaluated.Where(n => n != null));
                // Progress is reported once per chunk, not per game, so a count of 50 reports 6,
                // 12, 18 and so on up to 48 and then 50.
                done += chunk.Count;
                progress?.Invoke(done, candidates.Count);
            }
            return needy;
        }

        /// <summary>
        /// Classifies one game. Games without an assigned splat folder are needy outright;
        /// the rest are checked against the library using their splat environment, or the
        /// game summary / title when there is none.
        /// </summary>
        async Cysharp.Threading.Tasks.UniTask<SplatNeedyGame> EvaluateGame(
            PelnoRo.Models.SharedGameDto dto, System.Threading.CancellationToken ct)
        {
            // Cancellation is checked only as each evaluation starts. A definition load or library
            // query already in progress still runs to completion.
            ct.ThrowIfCancellationRequested();
            var def = await Backend.GamePersistenceClient.LoadGameDefinition(dto.gameId);
            // Games whose definition fails to load are skipped silently rather than reported as
            // needy.
            if (def == null) return null;

            var splat = def.StoryBrief?.SplatBackground;
            var keywords = splat?.Keywords ?? new List<string>();
            // The text to match falls back from the splat description to the game summary, then to
            // the title. All of these may be null, and the null passes on to the keyword search
            // and the model query.
            string environment = splat?.Description ?? def.Prompt?.GameSummary ?? dto.title;

            // The folder check comes first, so games with no splat assigned skip the library query
            // entirely.
            if (string.IsNullOrEmpty(def.BackgroundSplatFolder))
                return Needy(dto, "No splat assigned", environment, keywords);
            if (!await HasLibraryMatch(environment, keywords))
                return Needy(dto, "No current library match", environment, keywords);
            return null;
        }

        static SplatNeedyGame Needy(PelnoRo.Models.SharedGameDto dto, string reason, string environment, List<string> keywords)
            => new SplatNeedyGame
            {
                GameId = dto.gameId,
                Title = dto.title,
                Reason = reason,
                Environment = environment,
                Keywords = keywords.ToList(),
            };

        /// <summary>
        /// Keyword-ranks the Splats folder and takes the single best match.
        /// </summary>
        static async Cysharp.Threading.Tasks.UniTask<bool> HasLibraryMatch(string description, List<string> keywords)
        {
            var (keywordList, keywordRankTable) = AssetLibraryProvider.BuildSearchKeywords(keywords, description, null);
            // Only one result is asked for, because any single hit counts as coverage.
            var results = await Backend.DreamFile.LoadAssetByKeywords(keywordList, "Splats", 1, null, null, null, keywordRankTable, true);
            // Results with an empty asset path do not count as a match.
            return results != null && results.Any(r => !string.IsNullOrEmpty(r.AssetPath));
        }

        /// <summary>
        /// Has the editor LLM write panorama prompts for the given games in one pass.
        /// Returns only the suggestions that matched an input game.
        /// </summary>
        public async Cysharp.Threading.Tasks.UniTask<List<SplatPromptSuggestion>> SuggestPromptsAsync(
            IReadOnlyList<SplatNeedyGame> games, System.Threading.CancellationToken ct)
        {
            // With no games there is nothing to ask, so the model is never called.
            if (games.Count == 0)
                return new List<SplatPromptSuggestion>();

            // The shared editor LLM may be left unconfigured; default to flash-lite in that case.
            ILLM llm = LLMDefault.Instance;
            if (llm == null) llm = new GeminiClient("gemini-3.1-flash-lite");

            var set = await llm.Get<SplatPromptSet>(
                BuildQuery(games),
                "Splat Prompt Research",
                ct: ct);

            // Duplicate game ids in the input make ToDictionary throw an ArgumentException.
            var byId = games.ToDictionary(g => g.GameId, g => g);
            // A null result or a null list yields no suggestions. Entries whose id does not match
            // an input game are dropped, and if the model returns one id twice, both entries are
            // kept.
            return (set?.Suggestions ?? new List<SplatPromptEntry>())
                .Where(e => byId.ContainsKey(e.GameId))
                .Select(e => new SplatPromptSuggestion
                {
                    GameId = e.GameId,
                    Title = byId[e.GameId].Title,
                    Reason = byId[e.GameId].Reason,
                    Prompt = e.Prompt,
                    Keywords = e.Keywords ?? new List<string>(),
                })
                .ToList();
        }

        /// <summary>
        /// These instructions must stay in line with the Description attributes on
        /// SplatPromptEntry, since the two together shape the model's output.
        /// </summary>
        static string BuildQuery(IReadOnlyList<SplatNeedyGame> games)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("You are writing image-generation prompts for 360-degree equirectangular panorama backgrounds (2:1 aspect) that will be turned into 3D Gaussian-splat environments surrounding a game's playable room.");
            sb.AppendLine("The engine places the actual playable room or building into the CENTER of this panorama. Your panorama supplies ONLY the outside world around it, so it must ALWAYS depict an EXTERIOR, outdoor environment — never an interior. Never show enclosed rooms, walls, ceilings, or the inside of a building.");
            sb.AppendLine("This holds even when the game itself is set indoors: describe the exterior surroundings visible from that location, not the interior. For example, a game set in a high-rise apartment should yield the surrounding city skyline and open sky seen from that height (the apartment building itself is placed into the center), NOT a furnished room.");
            sb.AppendLine("For EACH game below, write one vivid, concrete prompt describing that wider EXTERIOR setting (landscape, architecture, skyline, time of day, weather, atmosphere).");
            sb.AppendLine("Keep each prompt GENERAL and reusable: describe the place, biome, mood, and era so the same environment could serve many different games of a similar setting. Do NOT include story-specific, character-specific, or plot-specific details, and avoid named people, factions, or quest items.");
            sb.AppendLine("Ground rule: if the setting has ground (terrain, floor, street, field, etc.), the prompt MUST specify a flat, open clearing roughly 5 meters in radius at the very center of the scene, with level, unobstructed ground there, so a building can sit in it. If the setting is floating or has no ground plane (outer space, open sky, deep underwater void, abstract space), OMIT the clearing/flat-ground instruction entirely.");
            sb.AppendLine("Also give 6-10 single-word environment keywords (place/biome/architecture/time words).");
            sb.AppendLine();
            foreach (var game in games)
            {
                sb.AppendLine($"- gameId: {game.GameId}");
                sb.AppendLine($"  environment: {game.Environment}");
                // The keywords line is left out for games that have none, so the model is not
                // shown an empty list.
                if (game.Keywords.Count > 0)
                    sb.AppendLine($"  existing keywords: {string.Join(", ", game.Keywords)}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Size must be positive; with zero, i never advances and the loop never ends. The last
        /// chunk may be shorter than size.
        /// </summary>
        static IEnumerable<List<T>> Chunk<T>(IReadOnlyList<T> source, int size)
        {
            for (int i = 0; i < source.Count; i += size)
                yield return source.Skip(i).Take(size).ToList();
        }
    }

    /// <summary>
    /// Owns the transfer object handed to the world generation API.
    ///
    /// The server requires every externally supplied image / video to be either
    /// URL based (<c>{ "$type": "uri", "uri": "..." }</c>) or base64 encoded
    /// (<c>{ "$type": "data_base64", "data": "...", "extension": "png" }</c>).
    /// Local file paths are converted here so the UI can stay filesystem-agnostic.
    /// </summary>
    static class SplatRequestBuilder
    {
        /// <summary>
        /// Builds the request as an anonymous object graph ready for serialization.
        /// </summary>
        public static object BuildPayload(SplatGenerationRequest req)
        {
            // Anonymous types serialize by property name, so the property names here are the wire
            // field names.
            return new
            {
                display_name = Truncate(string.IsNullOrEmpty(req.DisplayName) ? req.TextPrompt : req.DisplayName, 64),
                model = req.Model,
                seed = req.Seed,
                tags = req.Tags,
                permission = BuildPermission(req),
                world_prompt = BuildWorldPrompt(req),
            };
        }

        static object BuildPermission(SplatGenerationRequest req)
        {
            return new
            {
                @public = req.Public,
                allow_id_access = req.AllowIdAccess,
                allowed_readers = req.AllowedReaders,
                allowed_writers = req.AllowedWriters,
            };
        }

        static object BuildWorldPrompt(SplatGenerationRequest req)
        {
            // Each kind reads only its own fields from the request; fields that belong to other
            // kinds are ignored.
            switch (req.Kind)
            {
                case SplatPromptKind.Text:
                    return BuildText(req);
                case SplatPromptKind.Image:
                    return BuildImage(req);
                case SplatPromptKind.MultiImage:
                    return BuildMultiImage(req);
                case SplatPromptKind.Video:
                    return BuildVideo(req);
                case SplatPromptKind.DepthPano:
                    return BuildDepthPano(req);
                case SplatPromptKind.InpaintPano:
                    return BuildInpaintPano(req);
                default:
                    throw new InvalidOperationException($"Unknown prompt kind: {req.Kind}");
            }
        }

        static object BuildText(SplatGenerationRequest req)
        {
            // Text is the only kind that requires a prompt. The other kinds send a null
            // text_prompt when it is empty.
            if (string.IsNullOrWhiteSpace(req.TextPrompt))
                throw new InvalidOperationException("A text prompt is required for text-to-world generation.");

            return new
            {
                type = "text",
                text_prompt = req.TextPrompt,
                disable_recaption = req.DisableRecaption,
            };
        }

        static object BuildImage(SplatGenerationRequest req)
        {
            var content = BuildDiscriminatedRef(req.ImageFilePath, req.ImageUrl, "image prompt");

            return new
            {
                type = "image",
                content,
                is_pano = req.IsPano,
                text_prompt = NullIfEmpty(req.TextPrompt),
                disable_recaption = req.DisableRecaption,
            };
        }

        static object BuildMultiImage(SplatGenerationRequest req)
        {
            if (req.MultiImage == null || req.MultiImage.Count == 0)
                throw new InvalidOperationException("Multi-image prompt requires at least one image.");

            // Each image keeps its own azimuth, in the order the caller supplied them.
            var images = req.MultiImage.Select(i => new
            {
                content = BuildDiscriminatedRef(i.FilePath, i.Url, "multi-image entry"),
                azimuth = i.AzimuthDegrees,
            }).ToArray();

            return new
            {
                type = "multi-image",
                images,
                reconstruct_images = req.ReconstructImages,
                text_prompt = NullIfEmpty(req.TextPrompt),
                disable_recaption = req.DisableRecaption,
            };
        }

        static object BuildVideo(SplatGenerationRequest req)
        {
            var content = BuildDiscriminatedRef(req.VideoFilePath, req.VideoUrl, "video prompt");

            return new
            {
                type = "video",
                content,
                text_prompt = NullIfEmpty(req.TextPrompt),
                disable_recaption = req.DisableRecaption,
            };
        }

        static object BuildDepthPano(SplatGenerationRequest req)
        {
            // The depth-pano and inpaint-pano kinds use the flat FileRef shape, not the "$type"
            // union, and send no disable_recaption.
            var depthPano = BuildPlainContent(req.DepthPanoFilePath, req.DepthPanoUrl, "depth pano image");

            return new
            {
                type = "depth-pano",
                depth_pano = depthPano,
                z_min = req.ZMin,
                z_max = req.ZMax,
                text_prompt = NullIfEmpty(req.TextPrompt),
            };
        }

        static object BuildInpaintPano(SplatGenerationRequest req)
        {
            var pano = BuildPlainContent(req.PanoImageFilePath, req.PanoImageUrl, "pano image");
            // The pano image is read before the mask, so when both are missing the pano error is
            // the one reported.
            var mask = BuildPlainContent(req.PanoMaskFilePath, req.PanoMaskUrl, "pano mask");

            return new
            {
                type = "inpaint-pano",
                pano_image = pano,
                mask_image = mask,
                text_prompt = NullIfEmpty(req.TextPrompt),
            };
        }

        // ---------------------------------------------------------------- FileRef encoding

        /// <summary>
        /// Resolves a caller-supplied image / video reference into the wire-level
        /// FileRef union (uri OR data_base64).
        /// </summary>
        static object BuildDiscriminatedRef(string filePath, string url, string fieldDesc)
        {
            // A file path takes precedence over a URL when both are set. An empty path falls
            // through to the URL.
            if (!string.IsNullOrEmpty(filePath))
            {
                var (base64, ext) = ReadFileAsBase64(filePath, fieldDesc);
                // A dictionary is used so the discriminator key can be written as "$type".
                return new Dictionary<string, object> { { "$type", "data_base64" }, { "data", base64 }, { "extension", ext } };
            }
            if (!string.IsNullOrEmpty(url))
            {
                return new Dictionary<string, object> { { "$type", "uri" }, { "uri", url } };
            }
            // The error names the field, for example "The image prompt requires either a file path
            // or a URL."
            throw new InvalidOperationException($"The {fieldDesc} requires either a file path or a URL.");
        }

        /// <summary>
        /// Same as <see cref="BuildDiscriminatedRef"/> but for the simple (non-union)
        /// pano FileRef shape that uses flat <c>{ "uri": ... }</c> or
        /// <c>{ "base64": ..., "extension": ... }</c>.
        /// </summary>
        static object BuildPlainContent(string filePath, string url, string fieldDesc)
        {
            if (!string.IsNullOrEmpty(filePath))
            {
                var (base64, ext) = ReadFileAsBase64(filePath, fieldDesc);
                // The flat shape puts the data under "base64" with no type discriminator.
                return new { base64, extension = ext };
            }
            if (!string.IsNullOrEmpty(url))
            {
                return new { uri = url };
            }
            throw new InvalidOperationException($"The {fieldDesc} requires either a file path or a URL.");
        }

        static (string base64, string extension) ReadFileAsBase64(string filePath, string fieldDesc)
        {
            // A missing file surfaces as FileNotFoundException. Other IO errors come straight from
            // File.ReadAllBytes.
            if (!File.Exists(filePath))
                throw new FileNotFoundException($"{fieldDesc} file not found: {filePath}");

            // The whole file is loaded into memory, and base64 adds about a third to its size: a 3
            // MB video becomes about 4 MB of text.
            byte[] bytes = File.ReadAllBytes(filePath);
            // The extension is lower-cased with the dot removed, so "Shot.PNG" gives "png". A file
            // with no extension gives an empty string.
            string ext = Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant();
            return (Convert.ToBase64String(bytes), ext);
        }

        static string NullIfEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;

        static string Truncate(string value, int max)
        {
            if (string.IsNullOrEmpty(value)) return value;
            // The cut counts UTF-16 units, so it can split a surrogate pair at position 64.
            return value.Length <= max ? value : value.Substring(0, max);
        }
    }
}
