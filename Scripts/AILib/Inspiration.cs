namespace AILib;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using PelnoRo;

/// <summary>
/// The player's gathered material: text entries, images and voices. Every mutator recalculates the
/// score and then raises the matching update event.
/// </summary>
public class Inspiration
{
    public List<InspirationEntry> InspirationEntries = new();
    public List<InspirationImage> InspirationImages = new();
    public List<InspirationVoice> InspirationVoices = new();

    [ExcludeFromSerialization(SerializationType.Contextual)]
    public InspirationScore Score = new();

    // The coalescing key for character/location identity: the character's name or the
    // location's name. Null for any other category (and for characters/locations missing a name).
    private static string MergeKeyOf(InspirationEntry e) => e.Category switch
    {
        InspirationCategory.Character => e.CharacterName,
        InspirationCategory.Location => e.LocationName,
        _ => null
    };

    /// <summary>
    /// Returns the existing entry when a character or location was merged into it by name, and null
    /// when the payload was added or replaced by Id. Callers must not read null as failure.
    /// </summary>
    public InspirationEntry AddInspiration(InspirationEntry payload)
    {
        if (string.IsNullOrWhiteSpace(payload.Id))
        {
            // Generated Ids start from the count and skip any Id already in use, so after removals
            // they do not repeat an existing entry's Id.
            var idNumber = InspirationEntries.Count + 1;
            while (InspirationEntries.Any(e => string.Equals(e.Id,
                       $"{payload.Category.ToString().ToLower()}_{idNumber}", StringComparison.OrdinalIgnoreCase)))
                idNumber++;
            payload.Id = $"{payload.Category.ToString().ToLower()}_{idNumber}";
        }

        // Only one player at a time: when a player character is (re)registered, demote any other
        // player character that currently holds the flag.
        if (payload.Category == InspirationCategory.Character &&
            payload.IsPlayer &&
            !string.IsNullOrWhiteSpace(payload.CharacterName))
        {
            // Comparison is by name, so a re-registration of the same player under any casing
            // keeps its own flag.
            foreach (var other in InspirationEntries)
            {
                if (other.Category == InspirationCategory.Character && other.IsPlayer &&
                    !string.Equals(other.CharacterName, payload.CharacterName, StringComparison.OrdinalIgnoreCase))
                {
                    other.IsPlayer = false;
                }
            }
        }

        // Characters and locations merge by name: registering the same one again (any casing)
        // updates its existing entry instead of making a near-duplicate. Anything else merges by
        // Id below.
        var mergeKey = MergeKeyOf(payload);
        if (!string.IsNullOrWhiteSpace(mergeKey))
        {
            var existing = InspirationEntries.FirstOrDefault(e =>
                e.Category == payload.Category &&
                string.Equals(MergeKeyOf(e), mergeKey, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                // A merge appends the text. Summary and emojis are replaced only when the new
                // values are non-empty, and the player flag always follows the payload.
                existing.Inspiration = existing.Inspiration + "\n" + payload.Inspiration;
                if (!string.IsNullOrEmpty(payload.InspirationSummary))
                    existing.InspirationSummary = payload.InspirationSummary;
                // Progress is capped at 100. Example: 70 plus 50 stores 100.
                existing.Progress = Math.Min(existing.Progress + payload.Progress, 100);
                if (!string.IsNullOrEmpty(payload.Emojis))
                    existing.Emojis = payload.Emojis;
                existing.IsPlayer = payload.IsPlayer;
                RecalculateScore();
                InspirationUpdatedEvent.Invoke(existing);
                return existing;
            }
        }

        var index = InspirationEntries.FindIndex(e =>
            !string.IsNullOrWhiteSpace(e.Id) &&
            string.Equals(e.Id, payload.Id, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            // Falls back to matching by category and summary, so an entry re-sent with a new Id
            // but the same summary replaces the old one instead of adding a duplicate.
            index = InspirationEntries.FindIndex(e =>
                !string.IsNullOrEmpty(payload.InspirationSummary) &&
                e.Category == payload.Category &&
                string.Equals(e.InspirationSummary, payload.InspirationSummary, StringComparison.OrdinalIgnoreCase));
        }

        if (index >= 0)
        {
            // Replacement is wholesale; the earlier entry's fields are not kept.
            InspirationEntries[index] = payload;
        }
        else
        {
            InspirationEntries.Add(payload);
        }
        RecalculateScore();
        InspirationUpdatedEvent.Invoke(payload);
        return null;
    }

    public bool RemoveInspiration(string id)
    {
        var removed = InspirationEntries.FirstOrDefault(e =>
            string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
        if (removed == null)
        {
            return false;
        }

        InspirationEntries.Remove(removed);
        RecalculateScore();
        InspirationUpdatedEvent.Invoke(removed);
        return true;
    }

    public void AddInspirationImage(InspirationImage image)
    {
        InspirationImages.Add(image);
        RecalculateScore();
        InspirationImageUpdatedEvent.Invoke(image);
    }

    public void RemoveCharacterFromImage(string imageName, string characterName)
    {
        var image = InspirationImages.FirstOrDefault(x => x.Name == imageName);
        if (image == null)
            return;

        // Name match ignores case; a missing People list is treated as no people.
        image.People?.RemoveAll(p =>
            string.Equals(p.CharacterName, characterName, StringComparison.OrdinalIgnoreCase));
        PruneOrRefreshImage(image);
    }

    public void RemoveLocationFromImage(string imageName)
    {
        var image = InspirationImages.FirstOrDefault(x => x.Name == imageName);
        if (image == null)
            return;

        image.ContainsLocations = false;
        PruneOrRefreshImage(image);
    }

    // If an image is no longer referenced by any character or location, drop it entirely —
    // remove it from the collection and delete its file from disk — otherwise refresh score
    // and notify the UI of the change.
    private void PruneOrRefreshImage(InspirationImage image)
    {
        // An image counts as unreferenced when it has no people and no location flag. Its file is
        // deleted from disk too. The update event still fires afterwards, so listeners must check
        // whether the image is still in the collection.
        if (!(image.People?.Count > 0 || image.ContainsLocations))
        {
            InspirationImages.Remove(image);
            if (!string.IsNullOrEmpty(image.ImagePath))
            {
                var localPath = FileUtils.GetLocalPathFromAssetPath(image.ImagePath);
                if (File.Exists(localPath))
                    File.Delete(localPath);
            }
        }
        RecalculateScore();
        InspirationImageUpdatedEvent.Invoke(image);
    }

    public void AddInspirationVoice(InspirationVoice voice)
    {
        // At most one voice per character: any earlier voice is replaced. This match is
        // case-sensitive, unlike the lookups below.
        InspirationVoices.RemoveAll(v => v.CharacterName == voice.CharacterName);
        InspirationVoices.Add(voice);
        RecalculateScore();
        InspirationVoiceUpdatedEvent.Invoke(voice);
    }

    public bool RemoveInspirationVoice(string characterName)
    {
        var removed = InspirationVoices.FirstOrDefault(v =>
            string.Equals(v.CharacterName, characterName, StringComparison.OrdinalIgnoreCase));
        if (removed == null)
        {
            return false;
        }

        InspirationVoices.Remove(removed);
        RecalculateScore();
        InspirationVoiceUpdatedEvent.Invoke(removed);
        return true;
    }

    public void RecalculateScore()
    {
        Score.Recalculate(InspirationEntries, InspirationImages, InspirationVoices);
    }

    public void ResetScore()
    {
        Score.Reset();
    }

    /// <summary>
    /// LevelIndex is zero-based, so an index of 2 or more is story level 2 or above.
    /// </summary>
    public bool EnoughProgressToStart()
    {
        // Game creation opens at story level 2.
        return Score.LevelIndex > 1;
    }

    public float TotalProgress => InspirationEntries.Sum(x => x.Progress);

    public float Progress(InspirationCategory category) => InspirationEntries
        .Where(x => x.Category == category)
        .Sum(x => x.Progress);

    public string GetFullContext()
    {
        return this.ToStringPretty();
    }

    public bool Any()
    {
        return InspirationEntries.Any() || InspirationImages.Any();
    }

    public static void CleanupPersistedImages()
    {
        // Silently delete the entire inspiration images folder.
        var folder = PathLocations.InspirationImagesRoot;
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// Every category must exceed the threshold; a category with no entries sums to 0 and fails the
    /// default threshold of 0.
    /// </summary>
    public bool AllProgressMoreThan(float threshold = 0f)
    {
        var progresses = EnumUtils.Entries<InspirationCategory>()
            .ToDictionary(x => x, x => Progress(x));
        return progresses.All(x => x.Value > threshold);
    }

    public void UpdatedInspirationImage(InspirationImage image)
    {
        // An image not already in the collection is not added, but the score is still recalculated
        // and the event is still raised.
        InspirationImages.FirstOrDefault(x => x.Name == image.Name)?.Merge(image);
        RecalculateScore();
        InspirationImageUpdatedEvent.Invoke(image);
    }

    public List<CharacterImageWithPosition> GetPicsOfCharacterWithPosition(string name)
    {
        return InspirationImages.Select(x => x.GetImageForPerson(name)).Where(x => x.HasValue).Select(x => x.Value).ToList();
    }

    public IEnumerable<string> GetAllCharacterNamesWithPictures()
    {
        return InspirationImages.Where(x => x.People != null).SelectMany(x => x.People.Select(p => p.CharacterName));
    }

    /// <summary>
    /// Name comparison here is case-sensitive, unlike CharacterHasPicture; the picture name list is
    /// rebuilt for each entry.
    /// </summary>
    public IEnumerable<string> CharacterVisualNamesWithoutPictures()
    {
        return InspirationEntries
            .Where(x => x.Category == InspirationCategory.Character && 
                        !GetAllCharacterNamesWithPictures().Contains(x.CharacterName))
            .Select(x => x.CharacterName);
    }

    public IEnumerable<string> GetAllCharacterNamesWithVoices()
    {
        return InspirationVoices.Select(v => v.CharacterName);
    }

    public bool CharacterHasPicture(string characterName)
    {
        return GetAllCharacterNamesWithPictures().Any(n =>
            string.Equals(n, characterName, StringComparison.OrdinalIgnoreCase));
    }

    public bool CharacterHasVoice(string characterName)
    {
        return InspirationVoices.Any(v =>
            string.Equals(v.CharacterName, characterName, StringComparison.OrdinalIgnoreCase));
    }

    public InspirationVoice GetVoiceForCharacter(string characterName)
    {
        return InspirationVoices.FirstOrDefault(v =>
            string.Equals(v.CharacterName, characterName, StringComparison.OrdinalIgnoreCase));
    }

    // The registered player character's name, or null if none is registered.
    public string GetPlayerCharacterName()
    {
        var entry = InspirationEntries.FirstOrDefault(e =>
            e.Category == InspirationCategory.Character && e.IsPlayer && !string.IsNullOrWhiteSpace(e.CharacterName));
        return entry?.CharacterName;
    }

    // Normalizes a character name to the lowercase_with_underscores form character names are
    // expected to use. Null input yields null.
    public static string SanitizeCharacterName(string name)
    {
        // Example: "  Elena Maro " becomes "elena_maro". Only spaces are replaced, not tabs or
        // other whitespace.
        return name?.Trim().ToLowerInvariant().Replace(' ', '_');
    }

    // Registers the character entry with the given Id as THE player character: sets its name to
    // the sanitized form of newCharacterName, demotes any other player's IsPlayer to false, and
    // sets the chosen entry's IsPlayer = true. The chosen entry keeps its Id — only its
    // CharacterName changes. If its old name isn't already the new one, all references to it
    // (entries, images, voices, relationships) are carried over before notifying update
    // listeners once on the re-tagged entry. Fails without mutating anything if the entry
    // doesn't exist, isn't a character, or the new name already belongs to another character.
    public RenameAndTagResult RenameAndTagAsPlayer(string entryId, string newCharacterName)
    {
        // Checks run in order and return before any mutation, so a failed call leaves every entry
        // unchanged.
        if (string.IsNullOrWhiteSpace(entryId) || string.IsNullOrWhiteSpace(newCharacterName))
            return RenameAndTagResult.InvalidInput;

        var entry = InspirationEntries.FirstOrDefault(e =>
            string.Equals(e.Id, entryId, StringComparison.OrdinalIgnoreCase));
        if (entry == null || entry.Category != InspirationCategory.Character)
            return RenameAndTagResult.NotFound;

        var sanitized = SanitizeCharacterName(newCharacterName);
        // Checked again after sanitizing in case the cleaned name ends up empty.
        if (string.IsNullOrWhiteSpace(sanitized))
            return RenameAndTagResult.InvalidInput;

        // The collision test uses the sanitized name and ignores case, so "Elena" is rejected when
        // "elena" belongs to another character.
        var collision = InspirationEntries.FirstOrDefault(e =>
            e != entry &&
            e.Category == InspirationCategory.Character &&
            string.Equals(e.CharacterName, sanitized, StringComparison.OrdinalIgnoreCase));
        if (collision != null)
            return RenameAndTagResult.NameCollision;

        // The old name is captured before overwriting, because RenameCharacterReferences finds
        // references by that old name.
        var oldName = entry.CharacterName;
        entry.CharacterName = sanitized;
        entry.IsPlayer = true;

        foreach (var other in InspirationEntries)
        {
            if (other != entry && other.Category == InspirationCategory.Character && other.IsPlayer)
                other.IsPlayer = false;
        }

        // Skipped when only casing changed or no old name existed, since the references already
        // match.
        if (!string.IsNullOrWhiteSpace(oldName) &&
            !string.Equals(oldName, sanitized, StringComparison.OrdinalIgnoreCase))
        {
            RenameCharacterReferences(oldName, sanitized);
        }

        RecalculateScore();
        InspirationUpdatedEvent.Invoke(entry);
        return RenameAndTagResult.Success;
    }

    // Re-keys a character whose name changed: entries, voice entries, image people and
    // relationship peers all follow the character to its new key.
    public void RenameCharacterReferences(string oldName, string newName)
    {
        foreach (var entry in InspirationEntries)
        {
            if (string.Equals(entry.CharacterName, oldName, StringComparison.OrdinalIgnoreCase))
                entry.CharacterName = newName;
        }

        foreach (var voice in InspirationVoices)
        {
            if (string.Equals(voice.CharacterName, oldName, StringComparison.OrdinalIgnoreCase))
                voice.CharacterName = newName;
        }

        foreach (var image in InspirationImages)
        {
            if (image.People == null) continue;
            foreach (var person in image.People)
            {
                if (string.Equals(person.CharacterName, oldName, StringComparison.OrdinalIgnoreCase))
                    person.CharacterName = newName;
            }
        }

        foreach (var entry in InspirationEntries.Where(e => e.Category == InspirationCategory.Relationship && e.RelatedCharacters != null))
        {
            for (var i = 0; i < entry.RelatedCharacters.Count; i++)
            {
                if (string.Equals(entry.RelatedCharacters[i], oldName, StringComparison.OrdinalIgnoreCase))
                    entry.RelatedCharacters[i] = newName;
            }
        }
    }

    /// <summary>
    /// Static events are shared by every Inspiration instance; listeners receive changes from all
    /// of them.
    /// </summary>
    public static DreamEvent<InspirationEntry> InspirationUpdatedEvent = new();
    public static DreamEvent<InspirationImage> InspirationImageUpdatedEvent = new();
    public static DreamEvent<InspirationVoice> InspirationVoiceUpdatedEvent = new();
    public static DreamEvent InspirationClearedEvent = new();
}
