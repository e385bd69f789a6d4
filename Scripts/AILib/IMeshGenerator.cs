using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PelnoRo;

namespace AILib
{
    /// <summary>
    /// Generates 3D meshes (GLB) from images or text. The result carries the loaded object, the
    /// local file path and the mesh bytes.
    /// </summary>
    public interface IMeshGenerator
    {
        /// <summary>True when the provider cannot generate from text alone.</summary>
        bool RequiresInputImage { get; }

        /// <summary>True when generated meshes should go through the object cleaner.</summary>
        bool RequiresCleaning => true;

        Task<ModelGenerationResult> ImageToGameObject(
            ImageData image, Action<float, string> progress, GenerationFlags flags,
            string category = null, string assetName = null, string assetPath = null,
            string description = null, string assetType = null,
            IEnumerable<string> keywords = null, string mediaType = null,
            Dictionary<string, int> keywordWeights = null,
            IEnumerable<string> identityKeywords = null,
            IReadOnlyDictionary<string, string> providerSettings = null,
            CancellationToken ct = default);

        /// <summary>Several views of one object.</summary>
        Task<ModelGenerationResult> ImagesToGameObject(
            IReadOnlyList<ImageData> images, Action<float, string> progress, GenerationFlags flags,
            string category = null, string assetName = null, string assetPath = null,
            string description = null, string assetType = null,
            IEnumerable<string> keywords = null, string mediaType = null,
            Dictionary<string, int> keywordWeights = null,
            IEnumerable<string> identityKeywords = null,
            IReadOnlyDictionary<string, string> providerSettings = null,
            CancellationToken ct = default);

        Task<ModelGenerationResult> TextToGameObject(
            string prompt, string category, string name,
            Action<float, string> progress, GenerationFlags flags,
            string mediaType = null, CancellationToken ct = default);

        /// <summary>A character mesh in a rig-ready pose.</summary>
        Task<ModelGenerationResult> ImageToCharacter(
            ImageData image, Action<float, string> progress, GenerationFlags flags,
            string category = null, string assetName = null, string assetPath = null,
            string description = null, string assetType = null,
            IEnumerable<string> keywords = null, string mediaType = null,
            Dictionary<string, int> keywordWeights = null,
            IEnumerable<string> identityKeywords = null,
            IReadOnlyDictionary<string, string> providerSettings = null,
            CancellationToken ct = default);

        Task<ModelGenerationResult> TextToCharacter(
            string prompt, string category, string name,
            Action<float, string> progress, GenerationFlags flags,
            string mediaType = null, CancellationToken ct = default);

        /// <summary>True when a mesh for category/name is already stored.</summary>
        bool AlreadyExists(string category, string name);
    }
}
