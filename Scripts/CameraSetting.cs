/*
 * Serializable pair of a camera transform and its field of view.
 */
using UnityEngine;

[System.Serializable]
public struct CameraSetting
{
    public Transform Transform;
    public float FieldOfView;
}
