/*
 * Builds a modal in code over the whole UIDocument that tells the player how many credits an
 * action costs, how many they have and how many are missing. Show always closes an earlier modal
 * first, so only one exists. The dimmed layer has no click handler, so only the two buttons close
 * it, and Get Credits closes it before opening the purchase screen.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// "Not enough credits" modal: shows what an action costs against the player's balance and offers
/// the credit shop.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class InsufficientCreditsUI : Singleton<InsufficientCreditsUI>
{
    private VisualElement overlay;

    public bool IsOpen => overlay != null && overlay.parent != null;

    /// <summary>Opens the modal for an action that costs <paramref name="requiredCost"/> credits.</summary>
    public void Show(int requiredCost)
    {
        Close();
        // A missing player manager or player counts as zero credits.
        int available = Singleton<PlayerManager>.Obj?.CurrentPlayer?.availableCredits ?? 0;
        // Clamped at zero: a cost of 500 against 800 credits reports 0 missing rather than -300.
        int missing = Mathf.Max(0, requiredCost - available);

        overlay = new VisualElement { name = "insufficient-credits-overlay" };
        overlay.style.position = Position.Absolute;
        overlay.style.top = overlay.style.bottom = overlay.style.left = overlay.style.right = 0;
        overlay.style.backgroundColor = new Color(0f, 0f, 0f, 0.55f);
        overlay.style.alignItems = Align.Center;
        overlay.style.justifyContent = Justify.Center;

        var card = new VisualElement { name = "insufficient-credits-card" };
        card.Add(new Label("Not Enough Credits") { name = "insufficient-credits-title" });
        // N0 adds the culture's group separators and no decimals, so 1500 may read 1,500.
        card.Add(new Label($"This costs {requiredCost:N0} credits. You have {available:N0}, so you need {missing:N0} more.")
            { name = "insufficient-credits-message" });

        var buttons = new VisualElement { name = "insufficient-credits-buttons" };
        buttons.style.flexDirection = FlexDirection.Row;
        buttons.Add(new Button(Close) { name = "insufficient-credits-cancel", text = "Not Now" });
        buttons.Add(new Button(OpenShop) { name = "insufficient-credits-get", text = "Get Credits" });
        card.Add(buttons);
        overlay.Add(card);

        GetComponent<UIDocument>().rootVisualElement.Add(overlay);
    }

    public void Close()
    {
        overlay?.RemoveFromHierarchy();
        overlay = null;
    }

    private void OpenShop()
    {
        Close();
        PurchaseSubscriptionHandler.Show();
    }
}
