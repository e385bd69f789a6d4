using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shown when the VIP subscription has been activated. Its continue button runs the callbacks
/// registered with <see cref="Initialize"/> and closes the panel.
/// </summary>
public class VIPSuccessPanel : PopupBase
{
    [SerializeField] private Button continueButton;

    private Action onContinue;

    private void Awake()
    {
        if (continueButton != null) continueButton.onClick.AddListener(Continue);
    }

    /// <summary>Adds a callback run when the player continues (each call adds one more).</summary>
    public void Initialize(Action onContinue)
    {
        this.onContinue += onContinue;
    }

    private void Continue()
    {
        Hide();
        onContinue?.Invoke();
    }
}
