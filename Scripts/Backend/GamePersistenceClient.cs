/*
 * Talks to the backend's games endpoints and keeps local copies of a game definition in step.
 * UpdateGameDefinition posts a definition with the current game's name and cover path and sets an
 * upload flag; PersistPristineGame saves the pristine game through a callback and the generation
 * cache file, and re-posts it only once that flag is set. LoadGameDefinition goes the other way:
 * it reads the definition through DreamFile, makes it the current game and pulls its generation
 * log into the cache. The remaining methods build endpoint URLs, and several turn null responses
 * into empty collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using PelnoRo;
using static PelnoRo.CoreServices;
using PelnoRo.Models;
using Newtonsoft.Json;
using Utils;

namespace Backend
{
    public static class GamePersistenceClient
    {
        private static bool showLogs = false;
        private static readonly DualLocalValue<bool> _isGameDefUploaded = new DualLocalValue<bool>();
        public static bool IsGameDefUploaded
        {
            // Reads false while the stored value is unset, until an upload or ResetUploadState
            // gives it one.
            get => _isGameDefUploaded.Value ?? false;
            private set => _isGameDefUploaded.Value = value;
        }

        /// <summary>
        /// Invoked by PersistPristineGame with the pristine game before the cache file is written;
        /// when null, that local save is skipped.
        /// </summary>
        public static Action<AIGameDefinition> LocalSaveCallback;

        public static void ResetUploadState()
        {
            IsGameDefUploaded = false;
        }

        /// <summary>
        /// Uploads the game definition to the server.
        /// </summary>
        /// <param name="description">Game description/summary</param>
        public static async Task UpdateGameDefinition(object definition, string description = null)
        {
            var persistenceParams = GamePersistenceUtils.GetCurrentGamePersistenceParams();
            string genre = persistenceParams.genre;
            string gameId = persistenceParams.gameId;
            string name = persistenceParams.name;

            // With gameId "g1" the cover path is "g1/Cover Image/" plus the file-friendly title
            // and ".jpg"; while the title is still null, name and path are both sent as
            // "Generating".
            var coverImagePath = name != null
                ? gameId + "/Cover Image/" + FileUtils.FileFriendlyName(name) + ".jpg" 
                : "Generating";
            
            var request = new UploadGameDefinitionRequest
            {
                gameId = gameId,
                name = name ?? "Generating",
                description = description,
                coverImagePath = coverImagePath,
                definition = definition,
                qualityTier = SwitchboardConfigExtensions.ActiveQualityLevel.ToString()
            };

            var response = await BackendUtils.PostAsync<object>("games/uploadGameDef", request);

            // Mark as uploaded after successful request
            IsGameDefUploaded = true;
        }

        public static void PersistPristineGame()
        {
            var pristine = AIGameDefinition.CurrentPristineGame;
            if (pristine == null)
                return;

            // Order is local callback, then cache file, then a server update that is not awaited
            // and runs only after an earlier UpdateGameDefinition has set the flag.
            LocalSaveCallback?.Invoke(pristine);
            UpdateGenerationCache(pristine);
 
            if (GamePersistenceClient.IsGameDefUploaded)
            {
                GamePersistenceClient.UpdateGameDefinition(pristine, pristine.Prompt?.GameSummary).Forget();
            }
        }

        private static void UpdateGenerationCache(AIGameDefinition pristine)
        {
            if (string.IsNullOrEmpty(pristine.GameId))
                return;
            try
            {
                // Written as GameId + ".json" at the cache root in UTF-8 without a byte order
                // mark; write errors are logged rather than thrown.
                var path = System.IO.Path.Combine(PathLocations.GenerationCacheRoot, pristine.GameId + ".json");
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(pristine);
                System.IO.File.WriteAllText(path, json, new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                Logger.LogError($"[GamePersistenceClient] Failed to update GenerationCache for {pristine.GameId}: {ex.Message}");
            }
        }

        public static async Task<List<SharedGameDto>> GetGames(string nameFilter = null, bool myGamesOnly = true, IEnumerable<string> creatorIds = null)
        {
            // Blank ids are dropped, and if creatorIds was given but none remain, an empty list
            // returns with no request. Example: ["a","b"] with nameFilter "x y" gives
            // "games?take=200&creatorIds=a%2Cb&nameFilter=x%20y"; myGamesOnly matters only when no
            // creator ids are sent.
            var ownerIds = creatorIds?.Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
            if (creatorIds != null && (ownerIds == null || ownerIds.Count == 0))
                return new List<SharedGameDto>();
            var query = new List<string> { "take=200" };
            if (ownerIds != null && ownerIds.Count > 0)
                query.Add($"creatorIds={Uri.EscapeDataString(string.Join(",", ownerIds))}");
            else if (!myGamesOnly) query.Add("myGamesOnly=false");
            if (!string.IsNullOrWhiteSpace(nameFilter)) query.Add("nameFilter=" + Uri.EscapeDataString(nameFilter));
            var page = await BackendUtils.GetAsync<GamesPageDto>("games?" + string.Join("&", query));
            return page?.games ?? new List<SharedGameDto>();
        }

        public static async Task<Dictionary<string, string>> GetCoverUrls(List<string> gameIds)
        {
            // gameIds must be non-null; an empty list returns an empty map without a request.
            if (gameIds.Count == 0)
                return new Dictionary<string, string>();
            var result = await BackendUtils.PostAsync<Dictionary<string, string>>("games/coverUrls", gameIds);
            return result ?? new Dictionary<string, string>();
        }

        public static async Task<Dictionary<string, string>> GetCoverThumbnailUrls(List<string> gameIds)
        {
            // Same empty-list and null handling as GetCoverUrls, against the thumbnail endpoint.
            if (gameIds.Count == 0)
                return new Dictionary<string, string>();
            var result = await BackendUtils.PostAsync<Dictionary<string, string>>("games/coverThumbUrls", gameIds);
            return result ?? new Dictionary<string, string>();
        }

        // Calls POST games/{id}/togglePublic to set visibility.
        public static async Task<SetGameVisibilityResponse> SetGameVisibility(string gameId, bool isPublic)
        {
            // The id is escaped because it becomes a path segment; the bool itself is the request
            // body.
            string encodedGameId = Uri.EscapeDataString(gameId);
            return await BackendUtils.PostAsync<SetGameVisibilityResponse>("games/" + encodedGameId + "/togglePublic", isPublic);
        }

        public static async Task<bool> ArchiveGame(string gameId)
        {
            string encodedGameId = Uri.EscapeDataString(gameId);
            return await BackendUtils.DeleteAsync("games/" + encodedGameId);
        }

        /// <summary>
        /// Acknowledges the game on the server.
        /// </summary>
        public static async Task AcknowledgeGame(string gameId)
        {
            string encodedGameId = Uri.EscapeDataString(gameId);
            await BackendUtils.PostAsync<object>("games/" + encodedGameId + "/acknowledge", null);
        }

        /// <summary>
        /// Gets a URL for a cloud asset.
        /// </summary>
        /// <param name="blobPath">Path relative to the container (e.g. "gameId/CoverImage/cover.jpg")</param>
        /// <param name="ttlMinutes">Optional expiry in minutes</param>
        public static async Task<string> GetAssetUrl(string blobPath, int? ttlMinutes = null)
        {
            // Example: blobPath "g1/a.jpg" with ttl 30 gives "games/asset?path=g1%2Fa.jpg&ttl=30";
            // without a ttl the parameter is left off.
            string encodedGameId = "games/asset?path=" + Uri.EscapeDataString(blobPath);
            if (ttlMinutes.HasValue)
                encodedGameId += $"&ttl={ttlMinutes.Value}";
            var entry = await BackendUtils.GetAsync<GameAssetEntry>(encodedGameId);
            return TextUtils.EncodeUrlPath(entry.sasUrl);
        }

        public static async Task<AIGameDefinition> LoadGameDefinition(string gameId)
        {
            if (showLogs) Logger.Log($"[GamePersistenceClient] Loading game definition for gameId: {gameId}");

            // The "game-" prefix is added only when missing, so "42" and "game-42" both load
            // "game-42.json" through DreamFile, which also caches it on a cloud hit.
            var definitionGameId = gameId.StartsWith("game-") ? gameId : "game-" + gameId;
            var definitionPath = definitionGameId + ".json";
            var (definitionBytes, _) = await DreamFile.Load(definitionPath);

            if (definitionBytes == null || definitionBytes.Length == 0)
            {
                if (showLogs) Logger.LogError($"[GamePersistenceClient] Failed to load game definition: {definitionPath}");
                return null;
            }

            if (showLogs) Logger.Log($"[GamePersistenceClient] Deserializing game definition JSON (length: {definitionBytes.Length})");
            string definitionJson = Encoding.UTF8.GetString(definitionBytes);

            // Remove BOM if present (UTF-8 BOM: EF BB BF, which when decoded is U+FEFF)
            if (definitionJson.Length > 0 && definitionJson[0] == 0xFEFF)
            {
                definitionJson = definitionJson.Substring(1);
            }

            if (string.IsNullOrEmpty(definitionJson))
            {
                if (showLogs) Logger.LogError($"[GamePersistenceClient] Game definition JSON is empty");
                return null;
            }
            
            JsonUtils.EnsureInitialized();
            var game = JsonConvert.DeserializeObject<AIGameDefinition>(definitionJson);
            if (game == null)
            {
                if (showLogs) Logger.LogError($"[GamePersistenceClient] Failed to deserialize game definition JSON");
                return null;
            }

            // A definition without its own GameId takes the id as passed, without the prefix added
            // above.
            if (string.IsNullOrEmpty(game.GameId))
                game.GameId = gameId;

            // Each story object's current holder is reset to its initial owner, so a loaded game
            // starts from its defined inventory state.
            foreach (var element in game.AllElements)
            {
                if (element.Story is AIStoryObject storyObject)
                    storyObject.InInventoryOfCharacterOrObject = storyObject.InitialOwner;
            }

            // From here on the loaded game is what GamePersistenceUtils and the reference types
            // read as the current game.
            AIGameDefinition.SetCurrentGame(game);

            // The result is discarded; the call only pulls the generation log into the local
            // cache, and a missing log does not fail the load.
            await DreamFile.Load(game.GameId + "/GenerationLog.txt");

            if (showLogs)
            {
                Logger.Log($"[GamePersistenceClient] Successfully loaded game definition: {game.StoryBrief?.StoryTitle ?? "Unknown"}");
                Logger.Log($"[GamePersistenceClient] Game has {game.AllElements?.Count() ?? 0} elements");
                Logger.Log($"[GamePersistenceClient] Game has {game.Characters?.Count() ?? 0} characters");
                Logger.Log($"[GamePersistenceClient] Game has {game.Objects?.Count() ?? 0} objects");
            }

            return game;
        }
    }
}
