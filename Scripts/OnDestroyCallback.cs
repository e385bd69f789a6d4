using System;
using UnityEngine;

/// <summary>
/// Runs OnDestroyed when its GameObject is destroyed.
/// </summary>
public class OnDestroyCallback : MonoBehaviour
{
    public Action OnDestroyed;

    private void OnDestroy()
    {
        OnDestroyed?.Invoke();
    }
}
