namespace LanriNia.Internal.RuleBased.TabletopPlacement
{
    /// <summary>Weights and lengths the tabletop scorer uses (metres, score points).</summary>
    public static class PlacementConstants
    {
        /// <summary>Probe sphere radius as a share of the object's smaller footprint side.</summary>
        public const float SphereRadiusFraction = 0.25f;
        public const float TableSurfaceBonus = 2f;
        /// <summary>The ideal surface sits this far below the player's eye.</summary>
        public const float IdealSurfaceYOffset = 0.8f;
        public const float DefaultIdealSurfaceY = 0.8f;
        public const float DefaultEyeLevel = 1.6f;
        public const float IdealHeightBonus = 3f;
        public const float TooHighPenaltyPerMeter = 4f;
        /// <summary>A surface normal counts as horizontal above this dot product with up.</summary>
        public const float MinNormalDotUp = 0.9f;
        public const float HorizontalSurfaceWeight = 1f;
        public const float CornerMissPenalty = 2f;
        public const float CornerNormalWeight = 0.5f;
        public const float NoValidCornersPenalty = 10f;
        public const float CornerHeightRangeWeight = 5f;
        /// <summary>Added to a surface the story names as the object's mount.</summary>
        public const float PreferredMountBoost = 5f;
    }
}
