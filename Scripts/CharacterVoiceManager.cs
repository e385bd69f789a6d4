/*
 * Keeps a static registry of voice sources keyed by character name, so other code can look a
 * source up, stop all registered sources, or empty the registry. Names that TextUtils.IsSet
 * rejects are never stored or looked up.
 */
using System.Collections.Generic;

public static class CharacterVoiceManager
{
    private static Dictionary<string, CharacterVoiceSource> sources = new();

    public static void Register(CharacterVoiceSource source)
    {
        // A later source with the same name replaces the earlier entry.
        if (TextUtils.IsSet(source.CharacterName))
            sources[source.CharacterName] = source;
    }

    public static void Unregister(CharacterVoiceSource source)
    {
        if (TextUtils.IsSet(source.CharacterName))
            sources.Remove(source.CharacterName);
    }

    public static CharacterVoiceSource GetSource(string characterName)
    {
        return TextUtils.IsSet(characterName)
            ? sources.GetOrDefault(characterName)
            : null;
    }

    public static void StopAll()
    {
        foreach (var source in sources.Values)
            source.Stop();
    }

    public static void Clear()
    {
        sources.Clear();
    }
}
