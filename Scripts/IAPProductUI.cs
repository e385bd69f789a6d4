/*
 * Shows one credit pack card: the credit count, a price, and, when the product has a positive
 * fakeValuePercentage, a struck-through higher compare price with a percent-off label. Setup
 * stores the product and popup and fills the price at once, and Start wires the button and fetches
 * again, so the card fills in whichever runs later. The price comes from the localized store price
 * first, then the server price, else "Loading..." is shown. A click runs the mock callback if one
 * was given, otherwise it opens the confirmation popup, whose confirm starts a consumable
 * purchase.
 */
using System;
using System.Globalization;
using PelnoRo.Models;
using TMPro;
using UI.NewUI.Profile.Internal;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// UI component for a single IAP store product display.
/// </summary>
public class IAPProductUI : MonoBehaviour
{
    [Header("Product Info")]
    [SerializeField] private TextMeshProUGUI creditsText;

    [Header("Price Display")]
    [SerializeField] private TextMeshProUGUI mrpPriceText;

    [SerializeField] private TextMeshProUGUI actualPriceText;

    [Header("Discount Labels")]
    [SerializeField] private GameObject discountLabel;

    [SerializeField] private TextMeshProUGUI discountText;

    [Header("Button")]
    [SerializeField] private Button purchaseButton;

    private StoreProduct product;
    private PurchaseConfirmUI confirmPopup;
    private string actualPriceString;
    private Action mockPurchaseAction;

    /// <summary>
    /// Comma-grouped display (e.g. 2000 -> "2,000") for larger credit packs.
    /// </summary>
    private static string FormatCredits(int value) =>
        value.ToString("N0", CultureInfo.InvariantCulture);

    private void Start()
    {
        // When Start runs on a card that has not been set up, or was set up with SetupMock,
        // product is null and FetchPrice returns at once.
        purchaseButton.onClick.AddListener(OnPurchaseClicked);
        FetchPrice();
    }

    public void Setup(StoreProduct storeProduct, PurchaseConfirmUI popup)
    {
        product = storeProduct;
        confirmPopup = popup;

        // A null creditAmount is shown as "0 Credits".
        creditsText.text = FormatCredits(product.creditAmount ?? 0) + " Credits";
        FetchPrice();
    }

    /// <summary>
    /// Leaves product unset, so FetchPrice does nothing and a click runs onPurchase instead of
    /// opening the confirmation.
    /// </summary>
    public void SetupMock(int creditAmount, string priceText, PurchaseConfirmUI popup, Action onPurchase)
    {
        confirmPopup = popup;
        mockPurchaseAction = onPurchase;
        actualPriceString = priceText;
        creditsText.text = FormatCredits(creditAmount) + " Credits";
        actualPriceText.text = priceText;
        mrpPriceText.gameObject.SetActive(false);
        discountLabel.SetActive(false);
    }

    private void FetchPrice()
    {
        if (product == null)
            return;

        var localizedPrice = StoreProductManager.Obj.GetLocalizedPrice(product.productId);
        // The decimal is read before the string is checked. It is only used when the localized
        // string is not null.
        decimal localizedPriceDecimal = StoreProductManager.Obj.GetLocalizedPriceDecimal(product.productId);
        if (localizedPrice != null)
        {
            UpdateUI(localizedPrice, localizedPriceDecimal);
            return;
        }

        string serverPrice = StoreProductManager.Obj.GetServerPrice(product.productId);
        decimal serverPriceDecimal = StoreProductManager.Obj.GetServerPriceDecimal(product.productId);
        if (serverPrice != null)
        {
            UpdateUI(serverPrice, serverPriceDecimal);
            return;
        }

        actualPriceText.text = "Loading...";
        mrpPriceText.gameObject.SetActive(false);
        discountLabel.SetActive(false);
    }

    private void UpdateUI(string priceString, decimal actualPrice)
    {
        actualPriceString = priceString;
        actualPriceText.text = actualPriceString;

        // Without a positive fakeValuePercentage the compare price equals the actual price and no
        // discount is shown. Fallback example: 4.99 at 50 gives 4.99 / (1 - 0.5) = 9.98.
        decimal showMrp = actualPrice;
        if (product.fakeValuePercentage > 0)
        {
            if (!TryGetUnitScaledComparePrice(out decimal linearRetail))
                linearRetail = actualPrice / (1m - (decimal)product.fakeValuePercentage / 100m);
            showMrp = linearRetail;
        }

        // A compare price equal to the actual price gives no discount. This happens when this card
        // is itself the smallest pack at the same price.
        bool showDiscount = product.fakeValuePercentage > 0 && showMrp > actualPrice;

        mrpPriceText.gameObject.SetActive(showDiscount);
        // The struck-through text is built from the localized string, so the currency symbol and
        // layout stay the same.
        mrpPriceText.text = showDiscount
            ? $"<s>{FormatPrice(actualPriceString, actualPrice, showMrp)}</s>"
            : "";

        // Example: actual 3.99 against a compare price of 4.95 gives (1 - 0.806) * 100 = 19.39,
        // rounded to 19.
        var discountPct = showDiscount
            ? (int)System.Math.Round((1m - actualPrice / showMrp) * 100m)
            : 0;

        discountLabel.SetActive(discountPct > 0);
        // The text is written even when the label is hidden because the percentage is 0.
        discountText.text = $"{discountPct}% OFF";
    }

    /// <summary>
    /// Compare vs the smallest pack in the catalog: retail = unitPrice(smallest) × (thisCredits / smallestCredits).
    /// Returns false if catalog or prices are unavailable; caller falls back to fakeValuePercentage list-price math.
    /// </summary>
    private bool TryGetUnitScaledComparePrice(out decimal comparePrice)
    {
        comparePrice = default;
        if (product?.creditAmount is not { } thisCredits || thisCredits <= 0)
            return false;

        var packs = StoreProductManager.Obj.CreditProducts;
        if (packs == null || packs.Count == 0)
            return false;

        StoreProduct smallest = null;
        int smallestCredits = int.MaxValue;
        decimal smallestPrice = 0m;
        foreach (var p in packs)
        {
            // Packs without a positive credit amount or localized price are skipped. This includes
            // packs whose store price is not loaded yet. On ties, the first pack with the lowest
            // credit count wins.
            if (p?.creditAmount is not { } c || c <= 0)
                continue;
            decimal packPrice = StoreProductManager.Obj.GetLocalizedPriceDecimal(p.productId);
            if (packPrice <= 0) continue;
            if (c < smallestCredits)
            {
                smallestCredits = c;
                smallestPrice = packPrice;
                smallest = p;
            }
        }

        if (smallest == null || smallestCredits <= 0 || smallestPrice <= 0m)
            return false;

        // Example: the smallest pack has 100 credits at 0.99 and this pack has 500 credits, so
        // 0.99 * 500 / 100 = 4.95, rounded to two decimals with midpoints going away from zero.
        comparePrice = Math.Round(
            smallestPrice * thisCredits / (smallestCredits),
            2,
            MidpointRounding.AwayFromZero);
        return comparePrice > 0m;
    }

    private string FormatPrice(string localizedPriceString, decimal actualPrice, decimal targetPrice)
    {
        // Swaps the two-decimal digits of the actual price inside the localized text, so "$4.99"
        // becomes "$9.98". If the localized text does not contain that exact digit form, it comes
        // back unchanged.
        return localizedPriceString.Replace(actualPrice.ToString("F2"), targetPrice.ToString("F2"));
    }

    private void OnPurchaseClicked()
    {
        if (mockPurchaseAction != null)
        {
            mockPurchaseAction();
            return;
        }

        // The title falls back to the product id when there is no description. The purchase starts
        // only from the popup's confirm callback.
        confirmPopup.ShowConfirmation(
            product.description ?? product.productId,
            actualPriceString,
            product.description ?? "",
            product.creditAmount ?? 0,
            onConfirm: () => StoreProductManager.Obj.PurchaseConsumable(product.productId)
        );
    }

    /// <summary>
    /// Normalize the per-card text sizes so these provisional Buy labels match the Profile
    /// header CTA when embedded there.
    /// </summary>
    public void ApplyProfileStyle(bool desktop)
    {
        if (creditsText != null)
        {
            creditsText.fontSize = desktop ? 20f : 22f;
            creditsText.fontStyle = FontStyles.Bold;
        }
        if (actualPriceText != null)
        {
            // Auto-sizing is turned off because it would override the fixed size set next.
            actualPriceText.enableAutoSizing = false;
            actualPriceText.fontSize = ProfileScreenUiStyle.CreditsPackCtaFontSize(desktop);
            actualPriceText.fontStyle = FontStyles.Bold;
        }
        if (mrpPriceText != null) mrpPriceText.fontSize = 14f;
        if (discountText != null) discountText.fontSize = 14f;
    }
}
