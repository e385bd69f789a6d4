using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LanriNia.Internal
{
    /// <summary>
    /// Runtime counterpart of the editor's avatar setup: lists the skeleton of a model and keeps the
    /// human bone mappings that point at bones the model has.
    /// </summary>
    public static class AvatarSetupTool
    {
        /// <summary>
        /// Fills <paramref name="skeletonBones"/> with every transform under <paramref name="target"/> (root first)
        /// in its rest pose and drops human bones whose bone is missing. With <paramref name="matchLoosely"/>, bone
        /// names also match ignoring case and any "prefix:" or "prefix|" part, and take the model's spelling.
        /// </summary>
        public static void SetupHumanSkeleton(GameObject target, bool matchLoosely, ref HumanBone[] humanBones,
            out SkeletonBone[] skeletonBones, out bool hasTranslationDof)
        {
            var transforms = target.GetComponentsInChildren<Transform>(true);
            skeletonBones = transforms.Select(t => new SkeletonBone
            {
                name = t.name,
                parentName = t == target.transform || t.parent == null ? "" : t.parent.name,
                position = t.localPosition,
                rotation = t.localRotation,
                scale = t.localScale
            }).ToArray();

            var exact = new HashSet<string>(transforms.Select(t => t.name));
            var loose = new Dictionary<string, string>();
            foreach (var t in transforms)
                loose.TryAdd(LooseName(t.name), t.name);

            var kept = new List<HumanBone>();
            foreach (var bone in humanBones ?? new HumanBone[0])
            {
                if (string.IsNullOrEmpty(bone.boneName)) continue;
                if (exact.Contains(bone.boneName)) { kept.Add(bone); continue; }
                if (matchLoosely && loose.TryGetValue(LooseName(bone.boneName), out var actual))
                {
                    var renamed = bone;
                    renamed.boneName = actual;
                    kept.Add(renamed);
                }
            }
            humanBones = kept.ToArray();
            hasTranslationDof = false;
        }

        private static string LooseName(string name)
        {
            int cut = name.LastIndexOfAny(new[] { ':', '|' });
            return (cut >= 0 ? name.Substring(cut + 1) : name).ToLowerInvariant();
        }
    }
}
