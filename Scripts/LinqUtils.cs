using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Sequence and dictionary helpers.
/// </summary>
public static class LinqUtils
{
    /// <summary>Both sequences in order; a null one counts as empty.</summary>
    public static IEnumerable<T> ConcatNullSafe<T>(this IEnumerable<T> first, IEnumerable<T> second)
        => (first ?? Enumerable.Empty<T>()).Concat(second ?? Enumerable.Empty<T>());

    /// <summary>The items in random order (a new list; the source is not changed).</summary>
    public static List<T> Shuffle<T>(this IEnumerable<T> source, Random random = null)
    {
        random ??= Random.Shared;
        var list = source.ToList();
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = random.Next(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
        return list;
    }

    /// <summary>Consecutive chunks of at most size items.</summary>
    public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> source, int size)
        => source.Chunk(Math.Max(1, size));

    /// <summary>The selected values, skipping nulls.</summary>
    public static IEnumerable<TResult> SelectNonNull<T, TResult>(this IEnumerable<T> source, Func<T, TResult> selector)
        => source.Select(selector).Where(x => x != null);

    /// <summary>Adds amount to the count stored for key (starting from 0).</summary>
    public static void Increment<TKey>(this IDictionary<TKey, int> counts, TKey key, int amount = 1)
        => counts[key] = counts.TryGetValue(key, out var current) ? current + amount : amount;

    /// <summary>The value for key, or fallback when the key is null or absent.</summary>
    public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, TValue fallback = default)
        => key != null && dict != null && dict.TryGetValue(key, out var value) ? value : fallback;
}
