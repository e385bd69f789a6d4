using System;
using UnityEngine;

/// <summary>Whether movie mode is on. Starts and stops the driver, and switches itself off when
/// the game exits or the game leaves play mode.</summary>
public static class MovieMode {
    public static bool IsEnabled { get; private set; }

    public static event Action<bool> EnabledChangedEvent;

    public static void SetEnabled(bool enabled) {
        // Setting the current value again is a no-op, so the driver is never started twice and the
        // event never fires twice.
        if (IsEnabled == enabled) return;
        IsEnabled = enabled;
        // Listeners are told before the driver starts or stops, so they see the new IsEnabled
        // value first.
        EnabledChangedEvent?.Invoke(enabled);
        if (enabled) {
            MovieModeDriver.Start();
            return;
        }
        MovieModeDriver.Stop();
    }

    [RuntimeInitializeOnLoadMethod]
    private static void Init() {
        // The subscriptions are permanent, so a game exit or a mode change always turns movie mode
        // off, even after a scene reload.
        GameManager.GameExitEvent.SubscribePermanent(new Action(OnGameExit));
        GameFlow.ModeChangedEvent.SubscribePermanent(new Action<GameModeType>(OnModeChanged));
    }

    private static void OnGameExit() {
        SetEnabled(false);
    }

    private static void OnModeChanged(GameModeType mode) {
        // Any mode other than Play turns movie mode off; entering Play never turns it on.
        if (mode != GameModeType.Gameplay) {
            SetEnabled(false);
        }
    }
}
