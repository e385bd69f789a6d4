/*
 * Component storing the skeleton root that RuntimeRigAligner.Align copies bone poses from.
 */
using UnityEngine;

public class RigAlignerRootReference : MonoBehaviour
{
    /// <summary>
    /// If left unassigned, Align logs an error and changes nothing.
    /// </summary>
    public Transform rootTransform;
}
