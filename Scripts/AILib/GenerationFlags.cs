using System;

namespace AILib
{
    /// <summary>
    /// Options for one mesh generation request.
    /// </summary>
    [Flags]
    public enum GenerationFlags
    {
        None = 0,
        /// <summary>Return a stored mesh for the same category and name instead of generating.</summary>
        AllowCache = 1 << 0,
        /// <summary>Look the object up in the asset library before generating.</summary>
        ConsultLibrary = 1 << 1,
        /// <summary>Load the mesh's materials with alpha cut-out.</summary>
        AlphaMask = 1 << 2,
        /// <summary>Load the mesh's materials with alpha blending.</summary>
        AlphaBlend = 1 << 3,
        /// <summary>Keep the alpha modes the GLB declares.</summary>
        AlphaGltf = 1 << 4
    }
}
