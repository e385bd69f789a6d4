using System;
using TMPro;
using UI.ButtonFX;
using UnityEngine;
using UnityEngine.UI;

public enum TitleDialogState
{
    Loading,
    WaitingForClick,
    Preview
}

/// <summary>
/// WidthPercent's range and what it is measured against are set by the code that reads it.
/// </summary>
public struct SpeechBubbleStyle
{
    public TMPro.FontStyles FontStyle;
    public Color TextColor;
    public float WidthPercent;
}

/// <summary>
/// Toggleable features for PlayerSpeech. Pass to OpenForTitle/OpenForLibrary to override defaults.
/// </summary>
[Flags]
public enum PlayerSpeechFeatures
{
    /// <summary>
    /// None is bit 0, not zero, so a mask can contain None together with other flags, and All
    /// doesn't include None.
    /// </summary>
    None        = 1 << 0,
    Suggestions = 1 << 1,
    ImageUpload = 1 << 2,
    CloseOnEscape = 1 << 3,
    GameGeneration = 1 << 4,
    Send        = 1 << 5,
    /// <summary>
    /// Combines every feature flag except None.
    /// </summary>
    All         = Suggestions | ImageUpload | CloseOnEscape | GameGeneration | Send
}

/// <summary>
/// Enum for game idea UI theme/scene type (determines sound/image/camera references per type).
/// </summary>
public enum GameIdeaTheme
{
    Default,
    Horror,
    SciFi,
    Mystery,
    None
}
