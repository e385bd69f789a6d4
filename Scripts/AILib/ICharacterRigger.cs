using System;
using System.Threading;
using System.Threading.Tasks;

namespace AILib
{
    /// <summary>
    /// Rigs a character mesh and adds its animations.
    /// </summary>
    public interface ICharacterRigger
    {
        /// <summary>
        /// Rigs the GLB at meshFilePath. meshGenerationTaskId and meshProviderName let a provider
        /// rig its own earlier output without uploading the mesh again.
        /// </summary>
        Task<ModelGenerationResult> RigAndAnimate(
            string meshFilePath, Action<float, string> progress,
            string category = null, string assetName = null, string assetPath = null,
            string mediaType = null, string meshGenerationTaskId = null, string meshProviderName = null,
            CancellationToken ct = default);
    }
}
