namespace AILib;

using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using PelnoRo;
using PelnoRo.Models;

/// <summary>
/// Saved game request, stored as indented JSON; also used as the snapshot for resuming a dismissed
/// dialog or an abandoned generation.
/// </summary>
public class GamePrompt
{
    public string GameTitle;
    public string GameSummary;
    public string GameDescription;
    public FictionGenre GameFictionGenre;
    public string GameVisualStyle;
    public string Objective;
    public string Room;
    public List<GameCharacter> Characters;
    public GameLength Length;
    /// <summary>
    /// Defaults apply when a field is absent from older saved JSON, because deserialization keeps
    /// initializer values.
    /// </summary>
    public int EndingsCount = 2;
    public Inspiration Inspiration = new Inspiration();

    // Persisted so a restarted game gets the exact same mix as the detection screen recommended
    // rather than regenerating different ones.
    public GenerationQuality QualityTier = GenerationQuality.Excellent;

    // Empty keys mean "use QualityTier uniformly". Non-empty keys hold per-category overrides
    // (keys are DisplayCategory.ToString(), values are GenerationQuality.ToString()) from the
    // recommended mix.
    public Dictionary<string, string> CategoryOverrides;

    // Tracks generation progress so we can detect and resume abandoned games
    public GenerationStatus GenerationStatus;
    public DateTime? GenerationStartedAt;

    // Captured alongside GenerationStatus = InProgress. When we resume, this lets us detect the
    // left-and-came-back-to-a-different-API-environment case and fall back to the detection
    // screen instead of silently querying a different backend.
    [AllowEmpty]
    public string GenerationEnvironment;

    /// <summary>
    /// Stored with the prompt, so it is persisted and restored along with the rest of the request.
    /// </summary>
    public bool DeclinedRetry;

    public bool IsValid()
    {
        // Every text field and at least one character and inspiration entry are required;
        // HasIncompleteGeneration will not resume a prompt that fails this.
        return TextUtils.IsSet(GameTitle) &&
               TextUtils.IsSet(GameSummary) &&
               TextUtils.IsSet(GameDescription) &&
               TextUtils.IsSet(GameVisualStyle) &&
               TextUtils.IsSet(Objective) &&
               TextUtils.IsSet(Room) &&
               Characters != null && Characters.Count > 0 &&
               Inspiration != null && Inspiration.InspirationEntries.Count > 0;
    }

    private static string path =>
        Path.Combine(PathLocations.GenerationCacheRoot, "LastGamePrompt.txt");

    public void Save()
    {
        FileUtils.WriteAllTextWithDirectory(path, JsonConvert.SerializeObject(this, Formatting.Indented));
    }

    public static bool HasLastGamePrompt()
    {
        return File.Exists(path);
    }

    /// <summary>
    /// A missing file yields a fresh default prompt rather than null, so callers must use IsValid
    /// to tell an empty prompt from a saved one.
    /// </summary>
    public static GamePrompt Load()
    {
        if (!HasLastGamePrompt())
            return new GamePrompt();
        return JsonConvert.DeserializeObject<GamePrompt>(File.ReadAllText(path));
    }

    // Path for a dialog-in-progress snapshot. When one exists, it means the dialog was dismissed
    // between confirmation and a successful first-game start — the user can resume where they
    // left off instead of starting from a blank prompt.
    private static string sessionPath =>
        Path.Combine(PathLocations.GenerationCacheRoot, "ForgeSessionState.txt");

    public void SaveSessionState()
    {
        FileUtils.WriteAllTextWithDirectory(sessionPath, JsonConvert.SerializeObject(this, Formatting.Indented));
    }

    public static bool HasSessionState()
    {
        return File.Exists(sessionPath);
    }

    public static GamePrompt LoadSessionState()
    {
        if (!HasSessionState())
            return new GamePrompt();
        return JsonConvert.DeserializeObject<GamePrompt>(File.ReadAllText(sessionPath));
    }

    // Full wipe of both files — leaving no leftover state in either path.
    public static void DeletePersisted()
    {
        if (File.Exists(path))
            File.Delete(path);
        if (File.Exists(sessionPath))
            File.Delete(sessionPath);
    }

    public static void DeleteSessionState()
    {
        if (File.Exists(sessionPath))
            File.Delete(sessionPath);
    }

    /// <summary>
    /// Keeps only a prompt whose generation finished; a None or InProgress prompt file is removed.
    /// The session snapshot file is left untouched.
    /// </summary>
    public static void DeleteIfNotCompleted()
    {
        if (!File.Exists(path)) return;
        var prompt = JsonConvert.DeserializeObject<GamePrompt>(File.ReadAllText(path));
        // The null-conditional covers a file whose content deserializes to null, such as the JSON
        // literal null; that case falls through to deletion.
        if (prompt?.GenerationStatus == GenerationStatus.Completed) return;
        File.Delete(path);
    }

    /// <summary>
    /// Fields are set before Save so the file on disk records the in-progress state together with
    /// its start time and environment.
    /// </summary>
    public void MarkGenerationStarted()
    {
        GenerationStatus = GenerationStatus.InProgress;
        GenerationStartedAt = DateTime.UtcNow;
        GenerationEnvironment = CoreServices.Auth?.ApiBaseUrl;
        Save();
    }

    public void MarkGenerationCompleted()
    {
        // Saved before the session file is removed, so a crash in between leaves a completed
        // prompt rather than a lost one.
        GenerationStatus = GenerationStatus.Completed;
        Save();
        // Generation is done — the in-progress session state is no longer needed. Drop it so a
        // future cold start doesn't mistake this completed prompt for an abandoned in-progress one.
        DeleteSessionState();
    }

    public void ClearGenerationStatus()
    {
        // Resets all three tracking fields together so a cleared prompt is never treated as
        // resumable or tied to an old environment.
        GenerationStatus = GenerationStatus.NotStarted;
        GenerationStartedAt = null;
        GenerationEnvironment = null;
        Save();
    }

    public bool HasIncompleteGeneration()
    {
        if (GenerationStatus != GenerationStatus.InProgress || !IsValid()) return false;
        // If we recorded which environment the prompt was generated in, it must match the
        // current one — otherwise we'd be resuming against the wrong backend. Treat the mismatch
        // as "not resumable".
        if (GenerationEnvironment != null && GenerationEnvironment != CoreServices.Auth?.ApiBaseUrl) return false;
        return true;
    }

    // Resolves the persisted tier + per-category overrides into the map that drives
    // quality selection.
    public Dictionary<DisplayCategory, GenerationQuality> BuildSelections()
    {
        // Starts from the uniform tier; each override replaces one category's entry.
        var map = GenerationTierConfig.CreateUniform(QualityTier);
        if (CategoryOverrides != null)
        {
            foreach (var kvp in CategoryOverrides)
            {
                // Entries whose key or value no longer parse as enum names are skipped silently,
                // so renamed enum members fall back to the uniform tier.
                if (Enum.TryParse<DisplayCategory>(kvp.Key, out var display) &&
                    Enum.TryParse<GenerationQuality>(kvp.Value, out var q))
                {
                    map[display] = q;
                }
            }
        }
        return map;
    }

    public void ApplyQualityToSwitchboard()
    {
        GenerationTierConfig.ApplyToSwitchboard(BuildSelections());
    }
}
