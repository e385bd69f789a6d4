using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Provides a mechanism to dynamically realign the bone transforms of a character's skeleton
/// to match a reference rig at runtime.
/// </summary>
public static class RuntimeRigAligner
{
    /// <summary>
    /// Static, shared state cleared on every Align call, so calls must not overlap.
    /// </summary>
    private static Dictionary<string, Vector3> cachedPositions = new();
    private static Dictionary<string, Quaternion> cachedRotations = new();
    private static HashSet<string> ignoreList = new();

    /// <summary>
    /// Aligns the target character's root and bone transforms to match the reference rig's transforms.
    /// </summary>
    /// <param name="reference">The transform hierarchy serving as the alignment template.</param>
    /// <param name="targetRoot">The root transform of the character being aligned.</param>
    /// <param name="targetSkinnedMesh">The SkinnedMeshRenderer to rebind after alignment.</param>
    /// <param name="bonesToIgnore">List of bone names to exclude from alignment.</param>
    public static void Align(
        RigAlignerRootReference reference,
        Transform targetRoot,
        SkinnedMeshRenderer targetSkinnedMesh,
        List<string> bonesToIgnore)
    {
        // A null reference component throws here, before the null check below.
        Transform referenceRoot = reference.rootTransform;

        if (referenceRoot == null || targetRoot == null || targetSkinnedMesh == null)
        {
            Debug.LogError("RuntimeRigAligner: One or more of the required arguments (reference, target, mesh) is null.");
            return;
        }

        // Reset
        cachedPositions.Clear();
        cachedRotations.Clear();

        // Replaced on every call, so ignore names from a previous call do not carry over.
        ignoreList = new HashSet<string>(bonesToIgnore);

        // 1. Cache transforms of bones to ignore
        CacheBoneTransforms(targetRoot);

        // 2. Find the root in the target hierarchy under targetRoot
        Transform correspondingRootTransform = FindMatchingRoot(referenceRoot, targetRoot);

        // Ignored bones were cached but nothing has moved yet, so returning here leaves the target
        // untouched.
        if (correspondingRootTransform == null)
        {
            Debug.LogError("RuntimeRigAligner: Could not find matching root in target hierarchy.");
            return;
        }

        // 3. Align recursively using matching correspondingRootTransform
        AlignRecursive(referenceRoot, correspondingRootTransform);

        // 4. Restore cached bone transforms
        RestoreCachedBoneTransforms(targetRoot);

        // 5. Rebind skinned mesh
        RebindMesh(targetSkinnedMesh);
    }

    /// <summary>
    /// Recursively aligns a bone and all its descendants to match the reference hierarchy.
    /// </summary>
    private static void AlignRecursive(Transform refCurrent, Transform targetCurrent)
    {
        // 1. Create a lookup dictionary for the target's direct children
        var targetChildrenLookup = new Dictionary<string, Transform>();
        // Only direct children are indexed; with duplicate names the first child wins and later
        // siblings are never aligned.
        foreach (Transform child in targetCurrent)
        {
            // Handle potential duplicate names to avoid errors (optional but safer)
            if (!targetChildrenLookup.ContainsKey(child.name))
            {
                targetChildrenLookup.Add(child.name, child);
            }
        }

        // 2. Iterate through reference children
        foreach (Transform refChild in refCurrent)
        {
            // 3. Instantly find the match by name using the dictionary (O(1))
            if (targetChildrenLookup.TryGetValue(refChild.name, out Transform targetChild))
            {
                // 4. Align the found child
                targetChild.localPosition = refChild.localPosition;
                // Only position and rotation are copied; scale keeps the target's own value.
                // Unmatched reference children and their subtrees are skipped.
                targetChild.localRotation = refChild.localRotation;

                // 5. Recurse deeper
                AlignRecursive(refChild, targetChild);
            }
        }
    }

    /// <summary>
    /// Breadth first per level: direct children are checked before descending, so a shallower match
    /// beats a deeper one.
    /// </summary>
    private static Transform FindChildInHierarchy(Transform parent, string childName)
    {
        foreach (Transform child in parent)
        {
            if (child.name == childName)
            {
                return child;
            }
        }
        foreach (Transform child in parent)
        {
            Transform found = FindChildInHierarchy(child, childName);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Rebinds a SkinnedMeshRenderer to its current bone transform hierarchy.
    /// </summary>
    /// <param name="skinnedMesh">The SkinnedMeshRenderer to rebind.</param>
    private static void RebindMesh(SkinnedMeshRenderer skinnedMesh)
    {
        Debug.Log("Runtime Alignment: Rebinding mesh...");
        // Bind poses are rebuilt from the current bone pose, so the aligned pose becomes the new
        // rest pose for skinning.
        Transform[] newBones = skinnedMesh.bones;
        Matrix4x4[] newBindPoses = new Matrix4x4[newBones.Length];
        Matrix4x4 rendererWorldMatrix = skinnedMesh.transform.localToWorldMatrix;
        for (int i = 0; i < newBones.Length; i++)
        {
            // Inverse bone matrix times the renderer matrix, the standard bind pose for each bone
            // relative to the mesh.
            newBindPoses[i] = newBones[i].worldToLocalMatrix * rendererWorldMatrix;
        }
        // Writes to the shared mesh, so every renderer that uses this mesh gets the new bind
        // poses.
        skinnedMesh.sharedMesh.bindposes = newBindPoses;
        Debug.Log("Runtime Alignment: Skinned mesh has been rebound successfully.");
    }

    /// <summary>
    /// Recursively caches the transforms of bones that should be ignored during alignment.
    /// </summary>
    /// <param name="currentTransform">The current transform to cache.</param>
    private static void CacheBoneTransforms(Transform currentTransform)
    {
        // Check each child
        foreach (Transform child in currentTransform)
        {
            // Keyed by name: if several ignored bones share one name, the last visited value is
            // kept and all of them get it back on restore.
            if (ignoreList.Contains(child.name))
            {
                cachedPositions[child.name] = child.localPosition;
                cachedRotations[child.name] = child.localRotation;
            }
            // The root passed in is never checked itself, only its descendants.
            CacheBoneTransforms(child);
        }
    }

    /// <summary>
    /// Restores the transforms of bones that were cached.
    /// </summary>
    /// <param name="currentTransform">The current transform.</param>
    private static void RestoreCachedBoneTransforms(Transform currentTransform)
    {
        // Check each child
        foreach (Transform child in currentTransform)
        {
            if (ignoreList.Contains(child.name))
            {
                // Safe lookup because the same ignore set and hierarchy were walked to fill the
                // cache before alignment.
                child.localPosition = cachedPositions[child.name];
                child.localRotation = cachedRotations[child.name];
            }
            RestoreCachedBoneTransforms(child);
        }
    }

    /// <summary>
    /// Finds a transform with the same name as the reference root within the target hierarchy.
    /// </summary>
    private static Transform FindMatchingRoot(Transform referenceRoot, Transform targetRoot)
    {
        // Check if the target's current transform is the one we're looking for
        if (targetRoot.name == referenceRoot.name)
        {
            // Name match on the target root itself; otherwise the search continues level by level
            // through the descendants.
            return targetRoot;
        }

        // Iterate through the target's children
        foreach (Transform targetChild in targetRoot)
        {
            if (targetChild.name == referenceRoot.name)
            {
                return targetChild;
            }
        }

        // If not found among direct children, search recursively deeper
        foreach (Transform child in targetRoot)
        {
            Transform found = FindChildInHierarchy(child, referenceRoot.name);
            if (found != null)
            {
                return found;
            }
        }

        return null; // No matching root found
    }
}
