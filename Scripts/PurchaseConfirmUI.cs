using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Asks the player to confirm a credit-pack purchase (name, price, credits) before the store is
/// called. Confirm hides the popup and runs the purchase; Cancel only hides it.
/// </summary>
public class PurchaseConfirmUI : PopupBase
{
    [SerializeField] private TextMeshProUGUI titleText;
    [SerializeField] private TextMeshProUGUI priceText;
    [SerializeField] private TextMeshProUGUI descriptionText;
    [SerializeField] private TextMeshProUGUI creditsText;
    [SerializeField] private Button confirmButton;
    [SerializeField] private Button cancelButton;

    private Action pendingConfirm;

    private void Awake()
    {
        if (confirmButton != null) confirmButton.onClick.AddListener(OnConfirm);
        if (cancelButton != null) cancelButton.onClick.AddListener(Hide);
    }

    public void ShowConfirmation(string title, string price, string description, int creditAmount, Action onConfirm)
    {
        pendingConfirm = onConfirm;
        if (titleText != null) titleText.text = title;
        if (priceText != null) priceText.text = price;
        if (descriptionText != null) descriptionText.text = description;
        if (creditsText != null) creditsText.text = $"{creditAmount:N0} Credits";
        Show();
    }

    private void OnConfirm()
    {
        // Taken before hiding, so a second click cannot buy twice.
        var confirm = pendingConfirm;
        pendingConfirm = null;
        Hide();
        confirm?.Invoke();
    }
}
