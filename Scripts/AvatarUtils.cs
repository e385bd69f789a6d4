using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Provides utility methods for working with Unity's Avatar system.
/// This class helps define the humanoid rig structure and its relationship to a skeleton.
/// </summary>
public class AvatarUtils
{
    /// <summary>
    /// Creates a HumanDescription for the given avatar root GameObject.
    /// </summary>
    /// <param name="avatarRoot">The root GameObject of the avatar setup.</param>
    /// <returns>A valid HumanDescription object.</returns>
    public static HumanDescription CreateHumanDescription(GameObject avatarRoot)
    {
        // Stretch 0.05 and twist 0.5 are fixed rig settings here; translation DoF stays off, so
        // only rotations of the mapped bones are retargeted.
        return new HumanDescription
        {
            armStretch = 0.05f,
            feetSpacing = 0.0f,
            hasTranslationDoF = false,
            legStretch = 0.05f,
            lowerArmTwist = 0.5f,
            lowerLegTwist = 0.5f,
            upperArmTwist = 0.5f,
            upperLegTwist = 0.5f,
            skeleton = CreateSkeleton(avatarRoot),
            human = CreateHuman(avatarRoot),
        };
    }

    /// <summary>
    /// Creates a SkeletonBone array by iterating through all transforms in the hierarchy.
    /// </summary>
    /// <param name="avatarRoot">The root GameObject of the avatar setup.</param>
    /// <returns>An array of SkeletonBone structs.</returns>
    private static SkeletonBone[] CreateSkeleton(GameObject avatarRoot)
    {
        // One SkeletonBone per transform, root included, taken from the current local pose, so the
        // avatar's rest pose is whatever pose the hierarchy is in when this runs.
        var skeleton = new List<SkeletonBone>();

        // GetComponentsInChildren returns the root transform and all its descendants.
        Transform[] transforms = avatarRoot.GetComponentsInChildren<Transform>();

        foreach (Transform t in transforms)
        {
            // Only name and local TRS are copied; duplicate transform names in the hierarchy yield
            // duplicate skeleton entries.
            var bone = new SkeletonBone
            {
                name = t.name,
                position = t.localPosition,
                rotation = t.localRotation,
                scale = t.localScale
            };
            skeleton.Add(bone);
        }

        return skeleton.ToArray();
    }

    /// <summary>
    /// A dictionary to map Tripo skeleton naming to the standard Human Skeleton naming conventions.
    /// </summary>
    public static Dictionary<string, string> HumanSkeletonNamesTripo =
        new Dictionary<string, string>()
        {
            {"Hip", "Hips"},
            {"Waist", "Spine"},
            {"Spine01", "Chest"},
            {"Spine02", "UpperChest"},
            {"L_Clavicle", "LeftShoulder"},
            {"L_Upperarm", "LeftUpperArm"},
            {"L_Forearm", "LeftLowerArm"},
            {"L_Hand", "LeftHand"},
            {"R_Clavicle", "RightShoulder"},
            {"R_Upperarm", "RightUpperArm"},
            {"R_Forearm", "RightLowerArm"},
            {"R_Hand", "RightHand"},
            {"L_Thigh", "LeftUpperLeg"},
            {"L_Calf", "LeftLowerLeg"},
            {"L_Foot", "LeftFoot"},
            {"R_Thigh", "RightUpperLeg"},
            {"R_Calf", "RightLowerLeg"},
            {"R_Foot", "RightFoot"},
            {"NeckTwist01", "Neck"},
            {"Head", "Head"},
        };

    /// <summary>
    /// Creates an avatar HumanBone array struct (mapping skeleton names to human pose names).
    /// </summary>
    /// <param name="avatarRoot">The root GameObject of the avatar setup.</param>
    /// <returns>An array of HumanBone structs.</returns>
    public static HumanBone[] CreateHuman(GameObject avatarRoot)
    {
        var human = new List<HumanBone>();

        // GetComponentsInChildren returns the root transform and all its descendants.
        Transform[] transforms = avatarRoot.GetComponentsInChildren<Transform>();

        foreach (Transform t in transforms)
        {
            // Transforms whose names are absent from the table are skipped, so a rig with
            // different naming yields a shorter array, possibly without required bones.
            if (HumanSkeletonNamesTripo.TryGetValue(t.name, out var value))
            {
                var readyMadeBone = new HumanBone
                {
                    boneName = t.name,
                    humanName = value,
                    limit = new HumanLimit()
                };

                // HumanLimit is a struct, so the flag is set on the copy held by readyMadeBone
                // before that bone is added to the list.
                readyMadeBone.limit.useDefaultValues = true;

                human.Add(readyMadeBone);
            }
        }

        // Order follows the hierarchy traversal, not the human bone order; if two transforms share
        // a mapped name, both entries are kept.
        return human.ToArray();
    }
}
