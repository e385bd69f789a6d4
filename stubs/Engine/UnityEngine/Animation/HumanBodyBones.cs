// Stand-in for UnityEngine's humanoid description types: HumanBodyBones, HumanTrait, HumanDescription, HumanBone, SkeletonBone.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4, LeftFoot = 5, RightFoot = 6,
        Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftShoulder = 11, RightShoulder = 12, LeftUpperArm = 13, RightUpperArm = 14,
        LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18, LeftToes = 19, RightToes = 20, LeftEye = 21,
        RightEye = 22, Jaw = 23,
        LeftThumbProximal = 24, LeftThumbIntermediate = 25, LeftThumbDistal = 26, LeftIndexProximal = 27, LeftIndexIntermediate = 28,
        LeftIndexDistal = 29, LeftMiddleProximal = 30, LeftMiddleIntermediate = 31, LeftMiddleDistal = 32, LeftRingProximal = 33,
        LeftRingIntermediate = 34, LeftRingDistal = 35, LeftLittleProximal = 36, LeftLittleIntermediate = 37, LeftLittleDistal = 38,
        RightThumbProximal = 39, RightThumbIntermediate = 40, RightThumbDistal = 41, RightIndexProximal = 42, RightIndexIntermediate = 43,
        RightIndexDistal = 44, RightMiddleProximal = 45, RightMiddleIntermediate = 46, RightMiddleDistal = 47, RightRingProximal = 48,
        RightRingIntermediate = 49, RightRingDistal = 50, RightLittleProximal = 51, RightLittleIntermediate = 52, RightLittleDistal = 53,
        UpperChest = 54, LastBone = 55
    }

    public static class HumanTrait
    {
        private static readonly HumanBodyBones[] s_Required =
        {
            HumanBodyBones.Hips, HumanBodyBones.LeftUpperLeg, HumanBodyBones.RightUpperLeg, HumanBodyBones.LeftLowerLeg,
            HumanBodyBones.RightLowerLeg, HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot, HumanBodyBones.Spine, HumanBodyBones.Head,
            HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.RightLowerArm,
            HumanBodyBones.LeftHand, HumanBodyBones.RightHand
        };

        /// <summary>Human bone names as the engine spells them: body bones as one word, finger bones with spaces.</summary>
        public static readonly string[] BoneName = Enumerable.Range(0, (int)HumanBodyBones.LastBone).Select(i =>
        {
            var n = ((HumanBodyBones)i).ToString();
            if (i < 24 || i == 54) return n;
            return System.Text.RegularExpressions.Regex.Replace(n, "(?<=[a-z])(?=[A-Z])", " ");
        }).ToArray();

        public static int BoneCount => BoneName.Length;
        public static int RequiredBoneCount => s_Required.Length;
        public static bool RequiredBone(int i) => s_Required.Contains((HumanBodyBones)i);
        public static int GetParentBone(int i) => i switch
        {
            0 => -1, 1 or 2 or 7 => 0, 3 => 1, 4 => 2, 5 => 3, 6 => 4, 8 => 7, 54 => 8, 9 => 54, 10 => 9, 11 or 12 => 54,
            13 => 11, 14 => 12, 15 => 13, 16 => 14, 17 => 15, 18 => 16, 19 => 5, 20 => 6, 21 or 22 or 23 => 10,
            _ => i < 39 ? ((i - 24) % 3 == 0 ? 17 : i - 1) : ((i - 39) % 3 == 0 ? 18 : i - 1)
        };
    }

    public struct HumanLimit
    {
        public bool useDefaultValues { get; set; }
        public Vector3 min { get; set; }
        public Vector3 max { get; set; }
        public Vector3 center { get; set; }
        public float axisLength { get; set; }
    }

    public struct HumanBone
    {
        public string boneName { get; set; }
        public string humanName { get; set; }
        public HumanLimit limit;
    }

    public struct SkeletonBone
    {
        public string name;
        public string parentName;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
    }

    public struct HumanDescription
    {
        public HumanBone[] human;
        public SkeletonBone[] skeleton;
        public float upperArmTwist, lowerArmTwist, upperLegTwist, lowerLegTwist, armStretch, legStretch, feetSpacing;
        public bool hasTranslationDoF;
    }
}
