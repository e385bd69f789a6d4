using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A serializable ScriptableObject that holds a list of bone names to be ignored by RuntimeRigAligner,
/// especially useful for preserving custom transforms for weapon attachments or special gear.
/// </summary>
[CreateAssetMenu(fileName = "IgnoreBonesData", menuName = "RigAligner/IgnoreBonesData")]
public class IgnoreBonesData : ScriptableObject
{
    /// <summary>
    /// Names are matched exactly against transform names anywhere under the aligned root;
    /// duplicates collapse into a single set entry.
    /// </summary>
    public List<string> BonesToIgnore = new List<string>();
}
