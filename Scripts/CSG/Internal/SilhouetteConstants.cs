namespace CSG.Internal
{
    /// <summary>Internal constants shared across the CSG pipeline.</summary>
    internal static class SilhouetteConstants
    {
        /// <summary>Default extrusion depth.</summary>
        public const float DefaultExtrudeDepth = 2.5f;
        /// <summary>Default voxel cell size for voxel-based partitioning.</summary>
        public const float DefaultVoxelSize = 0.035f;
        /// <summary>Default alpha threshold for silhouette rasterization.</summary>
        public const float DefaultAlpha = 0.1f;
        /// <summary>Default angular resolution (sectors) for polar-based partitioning.</summary>
        public const int DefaultSectorResolution = 360;
        /// <summary>Inset scale applied to silhouette contour points.</summary>
        public const float SilhouetteInsetScale = 0.98f;
        /// <summary>Tolerance for deduplicating entries.</summary>
        public const float DefaultDuplicateTolerance = 0.0001f;
        /// <summary>Threshold for cleaning boundary artifacts.</summary>
        public const float DefaultCleanBoundaryThreshold = 0.005f;
        /// <summary>Minimum edge length.</summary>
        public const float MinEdgeLength = 0.01f;
        /// <summary>Epsilon below which a triangle is considered degenerate.</summary>
        public const float DegenerateTriangleThreshold = 0.0001f;
        /// <summary>Threshold for treating two points as the same point.</summary>
        public const float PointEqualityThreshold = 0.001f;
        /// <summary>Grid scale factor for vertex keying.</summary>
        public const float DefaultVertexPrecision = 1000f;
        /// <summary>Grid scale factor for connectivity tolerance.</summary>
        public const float ConnectivityPrecision = 40f;
    }
}
