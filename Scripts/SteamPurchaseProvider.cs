using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using Steamworks;
using UnityEngine;

/// <summary>
/// IPurchaseProvider implementation for Steam platform.
///
/// Uses the Steam Inventory Service API directly for purchase initiation and price discovery.
/// Prices are sourced from the Steamworks API at runtime (SteamInventory.RequestPrices()),
/// so pricing is fully managed via the Steam publisher dashboard with no build configs needed.
///
/// Purchase flow:
/// 1. Call SteamInventory.StartPurchase(steamItemDefId) → opens Steam overlay
/// 2. Listen for SteamInventoryResultReady_t (payment confirmed via inventory update)
///    and MicroTxnAuthorizationResponse_t (user cancelled)
/// 3. Use the orderId as the transaction identifier for backend validation
/// </summary>
public class SteamPurchaseProvider : MonoBehaviour, IPurchaseProvider
{
    /// <summary>
    /// Must be assigned in the inspector; the purchase failure and confirmation paths call it
    /// without a null check.
    /// </summary>
    [SerializeField] private PurchaseCallbacks purchaseCallbacks;

    // Steam-specific fields
    private string _pendingProductId;
    /// <summary>
    /// Zero means no order is pending. It is set only after StartPurchase succeeds, so inventory
    /// updates arriving before then are ignored.
    /// </summary>
    private ulong _pendingOrderId;
    private CallResult<SteamInventoryRequestPricesResult_t> _pricesCallback;
    private CallResult<SteamInventoryStartPurchaseResult_t> _purchaseCallback;
    /// <summary>
    /// Unlike the CallResults, this Callback fires for every inventory result, not just ones this
    /// class requested.
    /// </summary>
    private Steamworks.Callback<SteamInventoryResultReady_t> _inventoryResultCallback;
    private Steamworks.Callback<MicroTxnAuthorizationResponse_t> _microTxnCallback;

    // Price retry logic
    private int _priceRetryCount;
    private const int MaxPriceRetries = 3;
    /// <summary>
    /// Indexed by _priceRetryCount, so it needs at least MaxPriceRetries entries. The first, second
    /// and third failures wait 3s, 6s and 10s; the fourth failure gives up.
    /// </summary>
    private static readonly float[] RetryDelays = { 3f, 6f, 10f };

    private static readonly Dictionary<string, string> CurrencySymbols = new Dictionary<string, string>
    {
        ["USD"] = "$",
        ["EUR"] = "€",
        ["GBP"] = "£",
        ["INR"] = "₹",
        ["JPY"] = "¥",
        ["CNY"] = "¥",
        ["KRW"] = "₩",
        ["RUB"] = "₽",
        ["BRL"] = "R$",
        ["PLN"] = "zł",
        ["TRY"] = "₺",
        ["THB"] = "฿",
        ["PHP"] = "₱",
        ["VND"] = "₫",
        ["UAH"] = "₴",
        ["ILS"] = "₪",
        ["IDR"] = "Rp",
        ["MYR"] = "RM",
        ["CAD"] = "$",
        ["AUD"] = "$",
        ["NZD"] = "$",
        ["SGD"] = "$",
        ["HKD"] = "$",
        ["MXN"] = "$",
        ["ZAR"] = "R",
        ["ARS"] = "$",
        ["CLP"] = "$",
        ["COP"] = "$",
        ["CHF"] = "CHF "
    };

    /// <summary>
    /// Prices in these currencies are shown with "N0", so the fraction left by the /100 conversion
    /// is rounded away.
    /// </summary>
    private static readonly HashSet<string> NoDecimalCurrencies = new HashSet<string>
    {
        "INR", "JPY", "KRW", "VND", "IDR", "CLP", "COP", "TWD", "KZT"
    };

    /// <summary>
    /// Fires when Steam prices are successfully cached and GetLocalizedPrice() will return values.
    /// Subscribers should refresh their price display when this fires.
    /// </summary>
    public static event Action OnSteamPricesLoaded;

    /// <summary>
    /// Fires when Steam prices fail to load after all retries are exhausted.
    /// Subscribers should fall back to server-side pricing.
    /// </summary>
    public static event Action OnSteamPricesFailed;

    /// <summary>True once Steam prices have been loaded and cached locally.</summary>
    public bool ArePricesLoaded { get; private set; }

    public bool IsInitialized => SteamManager.Initialized;

    /// <summary>
    /// Without Steam, no callbacks are created and no prices are requested. Every public entry
    /// point checks IsInitialized before touching them.
    /// </summary>
    private void Start()
    {
        if (!SteamManager.Initialized)
        {
            return;
        }

        _pricesCallback = CallResult<SteamInventoryRequestPricesResult_t>.Create(OnPricesResult);
        _purchaseCallback = CallResult<SteamInventoryStartPurchaseResult_t>.Create(OnPurchaseResult);
        _inventoryResultCallback = Steamworks.Callback<SteamInventoryResultReady_t>.Create(OnInventoryResultReady);
        _microTxnCallback = Steamworks.Callback<MicroTxnAuthorizationResponse_t>.Create(OnMicroTxnAuthorization);

        // Request prices from Steam - returns localized prices based on user's Steam wallet
        SteamAPICall_t priceCall = SteamInventory.RequestPrices();
        _pricesCallback.Set(priceCall);

        // Removed again in OnDestroy. This event also fires after server-side prices load, so the
        // subscription check can run more than once.
        StoreProductManager.OnProductsLoaded += CheckVIPExpiration;
    }

    private void OnDestroy()
    {
        // Stops a pending price retry, so it cannot call Set on a CallResult that has already been
        // disposed.
        StopAllCoroutines();
        _pricesCallback?.Dispose();
        _purchaseCallback?.Dispose();
        _inventoryResultCallback?.Dispose();
        _microTxnCallback?.Dispose();

        StoreProductManager.OnProductsLoaded -= CheckVIPExpiration;
    }

    private void OnPricesResult(SteamInventoryRequestPricesResult_t result, bool ioFailure)
    {
        if (ioFailure || result.m_result != EResult.k_EResultOK)
        {
            // After three retries fail, OnSteamPricesFailed fires exactly once and nothing else is
            // attempted.
            if (_priceRetryCount < MaxPriceRetries)
            {
                float delay = RetryDelays[_priceRetryCount];
                Debug.LogWarning($"[SteamPurchase] RequestPrices failed: {result.m_result}. Retry {_priceRetryCount + 1}/{MaxPriceRetries} in {delay}s");
                StartCoroutine(RetryRequestPricesAfterDelay(delay));
            }
            else
            {
                Debug.LogError($"[SteamPurchase] RequestPrices failed after {MaxPriceRetries} retries: {result.m_result}. Falling back to server-side pricing.");
                OnSteamPricesFailed?.Invoke();
            }
            return;
        }

        // Set only on success, and never reset. Until it is set, both price getters return null or
        // 0.
        ArePricesLoaded = true;
        // This is the currency of the player's Steam wallet. FormatPrice depends on it, so it must
        // be stored before subscribers are notified.
        _currency = result.m_rgchCurrency;
        Debug.Log($"[SteamPurchase] Currency: {_currency}, Items with prices: {SteamInventory.GetNumItemsWithPrices()}");
        OnSteamPricesLoaded?.Invoke();
    }

    private IEnumerator RetryRequestPricesAfterDelay(float delay)
    {
        yield return new WaitForSecondsRealtime(delay);
        // Incremented before the new request goes out. The next failure therefore reads the
        // following delay, and the count limits the total number of attempts.
        _priceRetryCount++;
        SteamAPICall_t priceCall = SteamInventory.RequestPrices();
        _pricesCallback.Set(priceCall);
    }

    /// <summary>
    /// Initiates a purchase via the Steam Overlay.
    /// </summary>
    public void Purchase(string productId)
    {
        if (!IsInitialized)
        {
            return;
        }

        int? itemDefId = GetSteamItemDefId(productId);
        if (itemDefId == null)
        {
            Debug.LogError($"[SteamPurchase] No steamItemDefId for {productId}");
            return;
        }

        // A later Purchase call overwrites this value. Only one purchase is tracked at a time.
        _pendingProductId = productId;

        // Start purchase - opens Steam overlay for user to confirm
        SteamItemDef_t itemDef = new SteamItemDef_t(itemDefId.Value);
        // One item definition, with a quantity of 1.
        SteamAPICall_t purchaseCall = SteamInventory.StartPurchase(new SteamItemDef_t[] { itemDef }, new uint[] { 1 }, 1);
        _purchaseCallback.Set(purchaseCall);

        Debug.Log($"[SteamPurchase] StartPurchase called for itemDefId: {itemDefId.Value}");
    }

    public string GetLocalizedPrice(string productId)
    {
        if (!IsInitialized || !ArePricesLoaded)
        {
            return null;
        }

        int? itemDefId = GetSteamItemDefId(productId);
        if (itemDefId == null)
        {
            return null;
        }

        bool hasPrice = SteamInventory.GetItemPrice(new SteamItemDef_t(itemDefId.Value), out ulong basePrice, out ulong _);
        if (hasPrice)
        {
            // Steam returns prices in hundredths of the currency unit. For example, 1999 becomes
            // 19.99, which is shown as "$19.99" for USD.
            decimal price = (decimal)basePrice / 100m;
            return FormatPrice(price);
        }

        return null;
    }

    public decimal GetLocalizedPriceDecimal(string productId)
    {
        if (!IsInitialized || !ArePricesLoaded)
        {
            return 0m;
        }

        int? itemDefId = GetSteamItemDefId(productId);
        if (itemDefId == null)
        {
            return 0m;
        }

        bool hasPrice = SteamInventory.GetItemPrice(new SteamItemDef_t(itemDefId.Value), out ulong basePrice, out ulong _);
        if (hasPrice)
        {
            // This uses the same hundredths conversion as GetLocalizedPrice. A return of 0 means
            // no price is available, not that the item is free.
            return (decimal)basePrice / 100m;
        }

        return 0m;
    }

    private string _currency = "USD";

    /// <summary>
    /// Formats price with currency symbol
    /// </summary>
    private string FormatPrice(decimal price)
    {
        // For a currency missing from the table, the code is used as a prefix, giving "SEK 12.34".
        string symbol = CurrencySymbols.GetValueOrDefault(_currency, _currency + " ");
        string format = NoDecimalCurrencies.Contains(_currency) ? "N0" : "N2";
        // The "N" formats use the current culture's group and decimal separators.
        return symbol + price.ToString(format);
    }

    /// <summary>
    /// Restore purchases (Steam handles ownership automatically).
    /// Not generally required for Steam as there's no receipt-based restoration.
    /// </summary>
    public void RestorePurchases()
    {
        // Steam handles purchase state automatically via SteamInventory
        // No explicit restore action needed for Steam platform
    }

    #region Private Methods

    private int? GetSteamItemDefId(string productId)
    {
        StoreProduct storeProduct = Singleton<StoreProductManager>.Obj?.GetStoreProduct(productId);
        return storeProduct?.steamItemDefId;
    }

    private void OnPurchaseResult(SteamInventoryStartPurchaseResult_t result, bool ioFailure)
    {
        if (ioFailure || result.m_result != EResult.k_EResultOK)
        {
            Debug.LogError($"[SteamPurchase] Purchase initiation failed: {result.m_result}");
            _pendingProductId = null;
            _pendingOrderId = 0;
            purchaseCallbacks.InvokeSteamPurchaseFail();
            return;
        }

        // Store the orderId from the callback - Steam fills this in m_ulOrderID
        // On the Steamworks dashboard, this appears as "transactionid"
        _pendingOrderId = result.m_ulOrderID;
        Debug.Log($"[SteamPurchase] Purchase overlay opened. OrderID: {result.m_ulOrderID}. Waiting for inventory update...");
    }

    /// <summary>
    /// Handles successful purchase - fires when inventory is updated after purchase.
    /// This is the preferred callback as it confirms actual payment completion.
    /// </summary>
    private void OnInventoryResultReady(SteamInventoryResultReady_t result)
    {
        // Any inventory update that is not the awaited purchase is discarded. The result handle is
        // destroyed on both paths.
        if (_pendingProductId == null || _pendingOrderId == 0 || result.m_result != EResult.k_EResultOK)
        {
            SteamInventory.DestroyResult(result.m_handle);
            return;
        }

        Debug.Log($"[SteamPurchase] Purchase confirmed! OrderID: {_pendingOrderId}");

        // This is false when the product or the manager cannot be found.
        bool isSubscription = Singleton<StoreProductManager>.Obj?.GetStoreProduct(_pendingProductId)?.isSubscription == true;

        // Pass orderId as the transaction identifier - this maps to Steamworks dashboard "transactionid"
        purchaseCallbacks.HandleSteamPurchase(
            _pendingProductId,
            _pendingOrderId.ToString(),
            isSubscription
        );

        // The pending state is cleared after the handler runs, so a second inventory update cannot
        // report the same order twice.
        _pendingProductId = null;
        _pendingOrderId = 0;
        SteamInventory.DestroyResult(result.m_handle);
    }

    /// <summary>
    /// Handles user cancellation of purchase.
    /// </summary>
    private void OnMicroTxnAuthorization(MicroTxnAuthorizationResponse_t result)
    {
        if (_pendingProductId == null)
        {
            return;
        }

        // An authorized response does nothing here. Success is reported only from
        // OnInventoryResultReady.
        if (result.m_bAuthorized == 0)
        {
            // User cancelled or payment authorization failed
            Debug.Log($"[SteamPurchase] User cancelled purchase. OrderID: {result.m_ulOrderID}");
            _pendingProductId = null;
            _pendingOrderId = 0;
            purchaseCallbacks.InvokeSteamPurchaseFail();
        }
    }
    #endregion

    /// <summary>
    /// This runs as async void on the Unity thread. Subscriptions are validated one at a time, and
    /// each non-null reply replaces the current player.
    /// </summary>
    public async void CheckVIPExpiration()
    {
        if (!IsInitialized) return;

        Player p = Singleton<PlayerManager>.Obj.CurrentPlayer;
        if (p == null || !p.isVip) return;

        List<StoreProduct> subscriptions = Singleton<StoreProductManager>.Obj?.Subscriptions;
        if (subscriptions == null || subscriptions.Count == 0) return;

        foreach (StoreProduct iap in subscriptions) {
            ValidatePurchaseRequest request = new ValidatePurchaseRequest {
                operationType = PlayerUpdateOperation.AddSubscriptionReceipt,
                productId = iap.productId,
                store = "Steam"
            };
            Player refreshed = await BackendUtils.PostAsync<Player>("payments/validate-purchase", request);
            if (refreshed != null) Singleton<PlayerManager>.Obj.UpdatePlayer(refreshed);
        }
    }
}
