// Stand-in for glTFast: loading by Uri, instantiating as a task, and the GLB's animations as clips (name and length from the keyframe times).
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace GLTFast
{
    public partial class GltfImport
    {
        public Task<bool> Load(Uri url, ImportSettings importSettings = null) =>
            Load(url.IsFile ? url.LocalPath : url.AbsoluteUri, importSettings);

        public Task<bool> InstantiateMainSceneAsync(Transform parent) => Task.FromResult(InstantiateMainScene(parent));

        /// <summary>One clip per glTF animation; its length is the latest keyframe time of its samplers.</summary>
        public AnimationClip[] GetAnimationClips()
        {
            if (gltf?["animations"] is not JArray animations) return Array.Empty<AnimationClip>();
            var accessors = gltf["accessors"] as JArray ?? new JArray();
            return animations.Select((a, i) =>
            {
                float length = (a["samplers"] as JArray ?? new JArray())
                    .Select(s => (int?)s["input"])
                    .Where(input => input.HasValue && input.Value < accessors.Count)
                    .Select(input => (float?)(accessors[input.Value]["max"] as JArray)?.FirstOrDefault() ?? 0f)
                    .DefaultIfEmpty(0f).Max();
                return new AnimationClip { name = (string)a["name"] ?? "animation" + i, length = length };
            }).ToArray();
        }
    }
}
