using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

/// <summary>
/// What the player has shared about themselves with the companion (name, details by category,
/// pictures), kept in one file on this device.
/// </summary>
public class PlayerInformation
{
    public string Name;
    /// <summary>Details by category, each a key → value map.</summary>
    public Dictionary<PlayerInformationCategory, Dictionary<string, string>> Details = new();
    /// <summary>Pictures the player submitted: file name → local path.</summary>
    public Dictionary<string, string> Pictures = new();

    [JsonIgnore]
    public bool HasSharedDetails => Name != null || Details.Any(d => d.Value.Count > 0) || Pictures.Count > 0;

    private static string FilePath
    {
        get
        {
            var basePath = PelnoRo.CoreServices.File?.GetBasePath();
            return Path.Combine(string.IsNullOrEmpty(basePath) ? Directory.GetCurrentDirectory() : basePath, "PlayerInformation.json");
        }
    }

    /// <summary>Records (or, with an empty value, removes) a detail. PlayerData with any key sets the player's name.</summary>
    public void UpdateData(PlayerInformationCategory category, string key, string information)
    {
        bool remove = string.IsNullOrWhiteSpace(information);
        if (category == PlayerInformationCategory.PlayerData && (string.IsNullOrEmpty(key) || key.Equals("name", StringComparison.OrdinalIgnoreCase)))
        {
            Name = remove ? null : information.Trim();
        }
        else
        {
            if (!Details.TryGetValue(category, out var map)) Details[category] = map = new Dictionary<string, string>();
            key = string.IsNullOrWhiteSpace(key) ? category.ToString() : key.Trim();
            if (remove) map.Remove(key);
            else map[key] = information.Trim();
        }
        Save();
    }

    public static PlayerInformation Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonConvert.DeserializeObject<PlayerInformation>(File.ReadAllText(FilePath)) ?? new PlayerInformation();
        }
        catch (Exception) { }
        return new PlayerInformation();
    }

    public void Save()
    {
        try { File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented)); }
        catch (Exception) { }
    }

    /// <summary>Forgets everything (also on disk).</summary>
    public void Clear()
    {
        Name = null;
        Details.Clear();
        Pictures.Clear();
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch (Exception) { }
    }

    public override string ToString()
    {
        var parts = new List<string>();
        if (Name != null) parts.Add($"Name: {Name}");
        foreach (var (cat, map) in Details)
            foreach (var (k, v) in map) parts.Add($"{cat} / {k}: {v}");
        if (Pictures.Count > 0) parts.Add($"Pictures: {string.Join(", ", Pictures.Keys)}");
        return string.Join("\n", parts);
    }
}
