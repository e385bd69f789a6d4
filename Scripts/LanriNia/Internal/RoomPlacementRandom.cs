using System;

namespace LanriNia.Internal
{
    /// <summary>
    /// Fixed-seed RNG for a single object-placement pass.
    /// </summary>
    public static class RoomPlacementRandom
    {
        public const int DefaultSeed = 1347174723;

        static Random rng;

        /// <summary>
        /// Call at the start of each pass so every pass draws the same sequence.
        /// </summary>
        public static void ResetForPlacementPass()
        {
            rng = new Random(DefaultSeed);
        }

        /// <summary>
        /// Created lazily with the same seed if no reset has happened yet.
        /// </summary>
        public static Random Rng => rng ?? (rng = new Random(DefaultSeed));
    }
}
