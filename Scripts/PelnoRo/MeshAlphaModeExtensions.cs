using AILib;

namespace PelnoRo
{
    public static class MeshAlphaModeExtensions
    {
        /// <summary>The generation flag that carries this alpha mode (none for Opaque).</summary>
        public static GenerationFlags ToFlags(this MeshAlphaMode mode) => mode switch
        {
            MeshAlphaMode.Mask => GenerationFlags.AlphaMask,
            MeshAlphaMode.Blend => GenerationFlags.AlphaBlend,
            MeshAlphaMode.Gltf => GenerationFlags.AlphaGltf,
            _ => GenerationFlags.None
        };
    }
}
