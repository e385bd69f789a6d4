using System;
using System.IO;
using System.Linq;
using System.Text;
using Backend;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using Utils;

/// <summary>
/// Keeps played games on this device (one JSON file a game, progress included) and starts a game
/// that is to be played: subscribers of <see cref="OnPlayGame"/> take it from there.
/// </summary>
public static class SaveGameManager
{
    /// <summary>Raised with the game the player chose to play.</summary>
    public static DreamEvent<AIGameDefinition> OnPlayGame = new DreamEvent<AIGameDefinition>();

    public static string SaveFolder => Path.Combine(Application.persistentDataPath, "SavedGames");

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    public static void Init()
    {
        GamePersistenceClient.LocalSaveCallback = game => SaveGame(game);
    }

    public static void PlayGame(AIGameDefinition game)
    {
        if (game == null) return;
        OnPlayGame.Invoke(game);
    }

    /// <summary>Writes the game (and where the player is in it) to this device; returns the file written.</summary>
    public static string SaveGame(AIGameDefinition game)
    {
        if (game == null || string.IsNullOrEmpty(game.GameId)) return null;
        Directory.CreateDirectory(SaveFolder);
        JsonUtils.EnsureInitialized();
        var path = PathFor(game.GameId);
        File.WriteAllText(path, JsonConvert.SerializeObject(game), new UTF8Encoding(false));
        var progress = new Progress
        {
            Complete = game.Steps?.Where(s => s.Complete).Select(s => s.Name).ToList() ?? new(),
            Open = game.Steps?.Where(s => s.Open).Select(s => s.Name).ToList() ?? new(),
        };
        File.WriteAllText(ProgressPathFor(path), JsonConvert.SerializeObject(progress), new UTF8Encoding(false));
        return path;
    }

    /// <summary>Where the player is in a game: the steps completed and opened (not part of the game definition's JSON).</summary>
    private class Progress
    {
        public System.Collections.Generic.List<string> Complete = new();
        public System.Collections.Generic.List<string> Open = new();
    }

    private static string ProgressPathFor(string gamePath) => Path.ChangeExtension(gamePath, ".progress");

    /// <summary>The game saved on this device under <paramref name="gameId"/>, or null.</summary>
    public static AIGameDefinition LoadGame(string gameId)
    {
        var path = PathFor(gameId);
        return File.Exists(path) ? Read(path) : null;
    }

    /// <summary>The game saved last on this device, or null when none is saved.</summary>
    public static AIGameDefinition GetMostRecentGame()
    {
        if (!Directory.Exists(SaveFolder)) return null;
        var latest = new DirectoryInfo(SaveFolder).GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
        return latest != null ? Read(latest.FullName) : null;
    }

    /// <summary>Loads a game from the server; falls back to this device's copy when the server has none.</summary>
    public static async UniTask<AIGameDefinition> LoadGameByIdFromCloud(string gameId)
    {
        if (string.IsNullOrEmpty(gameId)) return null;
        AIGameDefinition game = null;
        try { game = await GamePersistenceClient.LoadGameDefinition(gameId); }
        catch (Exception e) { Debug.LogWarning($"[SaveGameManager] Could not load '{gameId}' from the server: {e.Message}"); }
        game ??= LoadGame(gameId) ?? LoadGame(gameId.StartsWith("game-") ? gameId.Substring(5) : "game-" + gameId);
        if (game != null && string.IsNullOrEmpty(game.GameId)) game.GameId = gameId;
        return game;
    }

    private static string PathFor(string gameId) => Path.Combine(SaveFolder, string.Concat(gameId.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".json");

    private static AIGameDefinition Read(string path)
    {
        JsonUtils.EnsureInitialized();
        try
        {
            var game = JsonConvert.DeserializeObject<AIGameDefinition>(File.ReadAllText(path));
            var progressPath = ProgressPathFor(path);
            if (game?.Steps != null && File.Exists(progressPath))
            {
                var progress = JsonConvert.DeserializeObject<Progress>(File.ReadAllText(progressPath));
                foreach (var step in game.Steps)
                {
                    step.Complete = progress.Complete.Contains(step.Name);
                    step.Open = progress.Open.Contains(step.Name);
                }
            }
            return game;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[SaveGameManager] Unreadable save '{path}': {e.Message}");
            return null;
        }
    }
}
