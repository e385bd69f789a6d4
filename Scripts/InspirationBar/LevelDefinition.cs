using System;
using UnityEngine;

namespace InspirationBar
{
/// <summary>
/// Definition for one level in the inspiration system.
/// </summary>
[Serializable]
public class LevelDefinition
{
    public string Name;
    public string Emoji;
    /// <summary>
    /// GetLevelIndex and GetLevelProgress read this threshold to place a score on a level.
    /// </summary>
    public float MinScore;
    public Color ProgressColor;
    public AnimatedButtonController.ButtonState ButtonState;
}

}
