using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Enables/disables this GameObject based on current game mode.
/// Add to any UI element that should only show in specific modes.
/// </summary>
public class GameModeAware : MonoBehaviour, ISubscriber
{
    [Header("Active In Modes")]
    [Tooltip("Enable this object in Companion mode (Forge conversation)")]
    public bool Companion;

    [Tooltip("Enable this object in Generation mode (game being generated)")]
    public bool Generation;

    [Tooltip("Enable this object in Game mode (active gameplay)")]
    public bool Game;

    #region ISubscriber
    System.Collections.Generic.List<System.Action> ISubscriber.UnsubscribeActions { get; set; }
    #endregion

    void Awake()
    {
        // Subscribing in Awake, not OnEnable, keeps the listener alive while the object is
        // inactive, so a hidden element can still show itself when the mode changes back.
        SubscriptionTracker.Subscribe<GameModeType>(this, GameFlow.ModeChangedEvent, UpdateState);

        // Apply current state immediately
        UpdateState(GameFlow.CurrentMode);
    }

    void OnDestroy()
    {
        // Releases every handler registered through the tracker so a destroyed object is never
        // called.
        SubscriptionTracker.UnsubscribeAll(this);
    }

    void UpdateState(GameModeType mode)
    {
        // Any mode outside the three listed shows the object, so an unlisted mode never hides it.
        bool shouldBeActive = mode switch
        {
            GameModeType.Companion => Companion,
            GameModeType.Generation => Generation,
            GameModeType.Game => Game,
            _ => true
        };

        if (gameObject.activeSelf != shouldBeActive)
        {
            gameObject.SetActive(shouldBeActive);
        }
    }
}
