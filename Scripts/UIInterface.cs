using System;

using TMPro;

using UnityEngine;

using Debug = UnityEngine.Debug;

// !! THIS IS A SHARED PLUGIN FILE !!
// Changes here affect multiple projects. Test in all dependent projects before committing.

public static class UIInterface
{
    /// <summary>
    /// Hooks stay null until some project assigns them, so callers must null-check before invoking.
    /// </summary>
    public static PopupDelegate Popup;
    public static PopupInputDelegate PopupInput;
    public static PopupDropdownDelegate PopupDropdown;
    public static PopupSelectableTextDelegate PopupOk;
    public static CreateFloatingTextDelegate CreateFloatingText;
    public static CreateFloatingTextObjDelegate CreateFloatingTextObj;
    public static CreateFloatingTextAtScreenPositionDelegate CreateFloatingTextAtScreenPosition;
    /// <summary>Spawn a FloatingText on <c>inventoryContainer</c> (parented, bottom-right anchor).
    /// Args: iconPath (Resources, nullable), text.</summary>
    public static Action<string, string> QueueInventoryFloatingText;
    public static Action<string> ShowStepCompletionFeedback;
    public static Action ShowHintButton;
    public static Canvas TopCanvas;
    public static Canvas DevCanvas;
    public static Camera ActiveUICamera;
    public static GameObject FloatingText;
    /// <summary>
    /// When this is null, the TooltipPopup Open methods return without doing anything.
    /// </summary>
    public static TooltipPopup TooltipPrefab = null;

    /// <summary>Fired when the player presses Up/Left/Right/Back to move between scenes.</summary>
    public static Action MoveStarted;

    /// <summary>Fired when the player clicks the View inventory button with a held item.
    /// Arg: itemId of the held inventory item (so the publisher knows which closeup to show).</summary>
    public static Action<string> ViewItemCloseup;

    /// <summary>對話氣泡 / 頭像 / cutscene 共用的顯示介面。</summary>
    public static ISpeechDisplay SpeechDisplay;

    /// <summary>Persistent popup 是否正在開啟。</summary>
    public static bool IsPopupOpen;

    // Core pipeline 的 hook slot：leaf project 可設定，未設定時為 null。
    public static ShowInteractions DoShowInteractions;

    /// <summary>Claim exclusive object-click UI; returns release delegate.</summary>
    public static Func<object, Action> ClaimExclusiveUI;

    /// <summary>Fired after exclusive UI claim.</summary>
    public static event Action ExclusiveUIClaimedEvent;
    /// <summary>
    /// Invokes the event only when subscribers exist.
    /// </summary>
    public static void TriggerExclusiveUIClaimed() => ExclusiveUIClaimedEvent?.Invoke();

    /// <summary>Fired when a claim is released.</summary>
    public static event Action ClaimsChangedEvent;
    public static void TriggerClaimsChanged() => ClaimsChangedEvent?.Invoke();

    /// <summary>Force-close any open CutscenePlayer overlay.</summary>
    public static Action CloseCutscenePlayer;

    /// <summary>When true, all speech bubbles are hidden/disabled.</summary>
    public static bool SpeechBubblesSuppressed { get; private set; }
    public static event Action<bool> SpeechBubblesSuppressedChanged;

    /// <summary>Set speech bubbles suppressed; fires change event when value changes.</summary>
    public static void SetSpeechBubblesSuppressed(bool suppressed)
    {
        // Setting the current value again is a no-op, so the event fires only on a real change.
        if (SpeechBubblesSuppressed == suppressed) return;
        SpeechBubblesSuppressed = suppressed;
        SpeechBubblesSuppressedChanged?.Invoke(suppressed);
    }
}
