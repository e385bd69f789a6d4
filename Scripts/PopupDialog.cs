using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Each option has a verb, debug text, a money flag and a greyed-out flag. The clicked callback
/// receives a verb string.
/// </summary>
public delegate UnityEngine.GameObject ShowInteractions(List<(string Verb, string Debug, bool ShowMoney, bool Gray)> Options,
                                       GameObject target, Action<string> clicked, string title = null);
/// <summary>
/// The returned bool carries the answer alongside the yes and no callbacks. Null button texts are
/// left to the implementation.
/// </summary>
public delegate UniTask<bool> PopupDelegate(string message, string title, Action yesCallback, Action noCallback, string yesText = null, string noText = null);

/// <summary>
/// Returns the entered text together with the final checkbox state.
/// </summary>
public delegate UniTask<(string text, bool checkedState)> PopupInputDelegate(
    string message,
    string title,
    string checkboxText,
    string initialText = null);

/// <summary>
/// Returns the chosen option string. The default index selects which option starts out chosen.
/// </summary>
public delegate UniTask<string> PopupDropdownDelegate(
    string message,
    string title,
    List<string> options,
    string dropdownLabel = null,
    int defaultIndex = 0);

public delegate UniTask PopupSelectableTextDelegate(string message, string title);

public delegate void CreateFloatingTextDelegate(string message, Vector2 screenPosition,
    float offsetPixels = 0f, bool goUp = true, float duration = 2f);

/// <summary>
/// Takes a Vector3 screen position, unlike the Vector2 delegate above. A font size of 0 is passed
/// when none is specified.
/// </summary>
public delegate void CreateFloatingTextAtScreenPositionDelegate(string message, Vector3 screenPos,
    bool goUp = true, float duration = 3f, FloatCorner corner = FloatCorner.None, float fontSize = 0);

public delegate void CreateFloatingTextObjDelegate(string message, GameObject target,
    float offsetPixels = 0f, bool goUp = true, float duration = 2);

/// <summary>
/// Contract for queuing and showing character and player speech, transient messages and player
/// reply choices.
/// </summary>
public interface ISpeechDisplay
{
    /// <summary>
    /// Gets or sets whether the next speech should come from the character.
    /// </summary>
    bool CharacterGeneratedSpeech { get; set; }

    /// <summary>
    /// Gets or sets whether the next speech should come from the player.
    /// </summary>
    bool PlayerGeneratedSpeech { get; set; }

    /// <summary>
    /// Enqueues a character speech event.
    /// </summary>
    /// <param name="character">the character who speaks</param>
    /// <param name="text">the spoken text</param>
    /// <param name="stageAction">whether the character should go into the staging state before the next event</param>
    /// <param name="onStart">called immediately </param>
    /// <param name="onAudioComplete">called when the audio is done playing </param>
    /// <param name="performance"> u to perform, i to exit performance, blank for no change </param>
    void Enqueue(string character, string text, bool stageAction, Action onStart = null, Action<bool> onComplete = null, Action onAudioComplete = null,
        bool skipFocus = false, string performance = null);

    /// <summary>
    /// Registers a callback for when the display is done.
    /// </summary>
    void WhenDone(Action done);
    void ShowTransientMessage(string text, float durationSeconds);
    bool IsOpen();
    void OpenPlayerSpeechOptions(string characterName, string headerText, Action<string, bool> textSelected, Action onBye);
    void Exit();
    void SkipNonBlockingSpeech();
}

public enum FloatCorner { None, UpperLeft, UpperRight, LowerLeft, LowerRight }
