using PelnoRo;
using UnityEngine;

/// <summary>The system clipboard as the engine exposes it.</summary>
public class UnityClipboard : IClipboard
{
    public void Copy(string text) => GUIUtility.systemCopyBuffer = text;
}
