using System;
using UnityEngine;

/// <summary>
/// Helpers for synthesized speech with per-character (or per-word) timings.
/// </summary>
public static class VoiceUtils
{
    /// <summary>
    /// Finds where <paramref name="sentence"/> is spoken in <paramref name="synthesis"/>, reading the
    /// timing entries from <paramref name="startIndex"/> on until the sentence's visible characters
    /// are covered (whitespace is not counted on either side). Returns the slice's start and end in
    /// seconds and the index of the first entry after it. Past the end of the timings, the slice
    /// runs to the clip's end.
    /// </summary>
    public static (float startTime, float endTime, int nextIndex) ExtractSentenceTiming(
        SynthesisWithTimestampsResult synthesis, int startIndex, string sentence)
    {
        if (synthesis == null) throw new ArgumentNullException(nameof(synthesis));
        var chars = synthesis.Characters ?? Array.Empty<string>();
        var ends = synthesis.CharacterEndTimesSeconds ?? Array.Empty<float>();
        var starts = synthesis.CharacterStartTimesSeconds;
        int count = Math.Min(chars.Length, ends.Length);
        float clipLength = synthesis.Clip != null ? synthesis.Clip.length : (ends.Length > 0 ? ends[ends.Length - 1] : 0f);

        int index = Mathf.Clamp(startIndex, 0, count);
        // Leading entries that are only whitespace belong to the gap before the sentence.
        while (index < count && string.IsNullOrWhiteSpace(chars[index])) index++;
        if (index >= count)
            return (index > 0 && index - 1 < ends.Length ? ends[index - 1] : 0f, clipLength, count);

        float startTime = starts != null && index < starts.Length ? starts[index] : index > 0 ? ends[index - 1] : 0f;
        int needed = VisibleLength(sentence);
        int covered = 0;
        int last = index;
        while (index < count && covered < needed)
        {
            covered += VisibleLength(chars[index]);
            last = index;
            index++;
        }

        float endTime = covered >= needed ? ends[last] : clipLength;
        return (startTime, Mathf.Max(startTime, endTime), index);
    }

    private static int VisibleLength(string s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        int n = 0;
        foreach (char c in s)
            if (!char.IsWhiteSpace(c)) n++;
        return n;
    }
}
