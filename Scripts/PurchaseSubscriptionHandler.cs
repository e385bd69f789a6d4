/*
 * Runs the in-game store popups as a scene singleton. The static entry points look up the instance
 * and, when there is none, only log a warning. Each opener activates the handler's object, marks
 * UIInterface.IsPopupOpen and shows its panel. The credit shop builds one card per credit product
 * from the store manager when it opens, rebuilds them whenever products finish loading while it is
 * visible, and keeps its balance label in step with player updates. Hide closes every panel at
 * once and clears the popup flag.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The store popups: the credit shop (one card per credit pack, each asking for confirmation
/// before the store is called), the VIP subscription and the VIP management screen. Purchases go
/// through <see cref="StoreProductManager"/>; their outcome arrives through PurchaseCallbacks.
/// </summary>
public class PurchaseSubscriptionHandler : Singleton<PurchaseSubscriptionHandler>
{
    [SerializeField] private GameObject creditsPopup;
    [SerializeField] private Transform creditPacks;
    [SerializeField] private IAPProductUI productCardTemplate;
    [SerializeField] private PurchaseConfirmUI confirmPopup;
    [SerializeField] private TextMeshProUGUI balanceText;
    [SerializeField] private Button closeButton;
    [SerializeField] private Button vipButton;
    [SerializeField] private VIPSubscriptionUI vipSubscription;
    [SerializeField] private VIPUnsubscribeUI vipManagement;

    private readonly List<IAPProductUI> cards = new List<IAPProductUI>();

    /// <summary>Opens the credit shop.</summary>
    public static void Show()
    {
        if (!TryGet(out var handler)) return;
        handler.OpenCredits();
    }

    /// <summary>Opens the VIP subscription; <paramref name="onSuccess"/> runs once VIP is active.</summary>
    public static void ShowVip(Action onSuccess = null)
    {
        if (!TryGet(out var handler)) return;
        handler.OpenVip(onSuccess);
    }

    /// <summary>Opens the VIP membership screen (expiry, cancel at the store).</summary>
    public static void ShowVipManagement()
    {
        if (!TryGet(out var handler)) return;
        handler.OpenVipManagement();
    }

    private static bool TryGet(out PurchaseSubscriptionHandler handler)
    {
        handler = Obj;
        if (handler != null) return true;
        Debug.LogWarning("[PurchaseSubscriptionHandler] No store in the scene.");
        return false;
    }

    protected override void Initialize()
    {
        if (closeButton != null) closeButton.onClick.AddListener(Hide);
        if (vipButton != null) vipButton.onClick.AddListener(() => OpenVip(null));
        // This is a static event, so the handler is removed in OnDestroy to keep a destroyed
        // handler from being called.
        StoreProductManager.OnProductsLoaded += OnProductsLoaded;
    }

    private void OnEnable()
    {
        // Subscribes only if a PlayerManager exists when this object is enabled; one created later
        // is not heard until the next enable.
        if (Singleton<PlayerManager>.Obj != null) Singleton<PlayerManager>.Obj.OnPlayerUpdated += OnPlayerUpdated;
    }

    private void OnDisable()
    {
        if (Singleton<PlayerManager>.Obj != null) Singleton<PlayerManager>.Obj.OnPlayerUpdated -= OnPlayerUpdated;
    }

    private void OnDestroy()
    {
        StoreProductManager.OnProductsLoaded -= OnProductsLoaded;
    }

    /// <summary>Closes every store popup.</summary>
    public void Hide()
    {
        if (creditsPopup != null) creditsPopup.SetActive(false);
        if (confirmPopup != null) confirmPopup.Hide();
        if (vipSubscription != null) vipSubscription.Hide();
        if (vipManagement != null) vipManagement.Hide();
        UIInterface.IsPopupOpen = false;
    }

    private void OpenCredits()
    {
        gameObject.SetActive(true);
        if (creditsPopup != null) creditsPopup.SetActive(true);
        UIInterface.IsPopupOpen = true;
        RefreshBalance(Singleton<PlayerManager>.Obj?.CurrentPlayer);

        var store = Singleton<StoreProductManager>.Obj;
        // Loading runs in the background. Cards are built now from whatever is already loaded and
        // rebuilt by OnProductsLoaded once loading finishes.
        if (store != null && !store.IsLoaded) store.LoadStoreProducts().Forget();
        BuildCards();
    }

    private void OpenVip(Action onSuccess)
    {
        gameObject.SetActive(true);
        // The object is activated even when no VIP panel is assigned, but the popup flag is set
        // only when there is a panel to show.
        if (vipSubscription == null) return;
        UIInterface.IsPopupOpen = true;
        vipSubscription.Initialize(onSuccess);
    }

    private void OpenVipManagement()
    {
        gameObject.SetActive(true);
        if (vipManagement == null) return;
        UIInterface.IsPopupOpen = true;
        vipManagement.Show();
    }

    private void OnProductsLoaded()
    {
        // activeInHierarchy is also false when the handler or any parent is inactive, so no cards
        // are built for a hidden shop.
        if (creditsPopup != null && creditsPopup.activeInHierarchy) BuildCards();
    }

    private void OnPlayerUpdated(Player player) => RefreshBalance(player);

    private void RefreshBalance(Player player)
    {
        // A missing player shows 0. N0 adds group separators and no decimals, e.g. 12345 shows as
        // 12,345 in an English culture.
        if (balanceText != null) balanceText.text = $"{player?.availableCredits ?? 0:N0}";
    }

    /// <summary>One card per credit pack the store offers, in the store's order.</summary>
    private void BuildCards()
    {
        // Old cards are destroyed first so that repeated builds never duplicate packs; null
        // entries are skipped.
        foreach (var card in cards)
            if (card != null) Destroy(card.gameObject);
        cards.Clear();

        var packs = Singleton<StoreProductManager>.Obj?.CreditProducts;
        if (packs == null || productCardTemplate == null || creditPacks == null) return;
        foreach (var product in packs)
        {
            var card = Instantiate(productCardTemplate, creditPacks);
            card.name = product.productId;
            // The template may be inactive in the scene, so each copy is activated explicitly.
            card.gameObject.SetActive(true);
            card.Setup(product, confirmPopup);
            cards.Add(card);
        }
    }
}
