using UnityEngine;

/// <summary>
/// Component that stores the original font size of TMP_Text components
/// before they are modified by FontNormalizer.
/// </summary>
[DisallowMultipleComponent]
public class FontSizeCache : MonoBehaviour
{
    [HideInInspector] public float OriginalSize;
    [HideInInspector] public bool Captured;
}
