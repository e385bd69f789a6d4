using PelnoRo;
using UnityEngine;

/// <summary>The library's log lines go to the engine's console.</summary>
public class UnityCoreLogger : ICoreLogger
{
    public void Log(string message) => Debug.Log(message);
    public void LogWarning(string message) => Debug.LogWarning(message);
    public void LogError(string message) => Debug.LogError(message);
}
