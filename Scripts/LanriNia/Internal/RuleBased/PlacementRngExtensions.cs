using System.Collections.Generic;
    using Utils;

namespace LanriNia.Internal.RuleBased
{
/// <summary>
/// LinqUtils.Shuffle with a fixed seed when <paramref name="randomize"/> is false (stable debug order).
/// </summary>
    public static class PlacementRngExtensions
    {
        public static IEnumerable<T> PlacementShuffle<T>(this IEnumerable<T> source, bool randomize)
            => !randomize ? source.Shuffle(new System.Random(43)) : source.Shuffle(RoomPlacementRandom.Rng);
    }
}
