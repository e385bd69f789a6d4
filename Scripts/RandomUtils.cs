using System;
using System.Collections.Generic;

/// <summary>Random picks shared by the engine-free parts (one generator for the process).</summary>
public static class RandomUtils
{
    private static readonly Random Shared = new Random();

    /// <summary>An int in [minInclusive, maxExclusive).</summary>
    public static int Range(int minInclusive, int maxExclusive)
    {
        lock (Shared) return Shared.Next(minInclusive, maxExclusive);
    }

    /// <summary>A random item of the list; default for a null or empty list.</summary>
    public static T Random<T>(this IList<T> items)
    {
        if (items == null || items.Count == 0) return default;
        return items[Range(0, items.Count)];
    }

    /// <summary>A random item of the list drawn from the given generator, for seeded placement.</summary>
    public static T PickRandom<T>(this IList<T> items, Random rng)
    {
        if (items == null || items.Count == 0) return default;
        return items[(rng ?? Shared).Next(items.Count)];
    }
}
