/*
 * Chooses a purchase provider, loads the product catalog from the backend after login, and routes
 * every price and purchase request to that provider. In Awake the Steam provider is used when it
 * is assigned and Steam is initialized; otherwise a Stripe provider is added to this GameObject. A
 * successful catalog load raises OnProductsLoaded. For Steam, a failed price request triggers a
 * fetch of server-side prices for the current Steam user, which are cached by productId and raise
 * OnProductsLoaded again so listeners refresh their price display.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UnityEngine;
using Steamworks;
using System.Linq;
using UnityEngine.Networking;
public class StoreProductManager : Singleton<StoreProductManager>
{
    public List<StoreProduct> StoreProducts { get; private set; }
    public bool IsLoaded { get; private set; }
    public static event Action OnProductsLoaded;

    [SerializeField] private MobilePurchaseProvider mobilePurchaseProvider;
    [SerializeField] private SteamPurchaseProvider steamPurchaseProvider;

    private IPurchaseProvider _provider;

    public List<StoreProduct> CreditProducts => StoreProducts?.FindAll(p => !p.isSubscription);
    public List<StoreProduct> Subscriptions => StoreProducts?.FindAll(p => p.isSubscription);
    public bool IsIAPInitialized => _provider?.IsInitialized ?? false;

    protected override void Awake()
    {
        base.Awake();
        _provider = ResolveProvider();
        Debug.Log($"[StoreProductManager] Provider: {_provider?.GetType().Name ?? "NONE"}");
        BasicBackendAuthConnection.LoginSuccessful += OnLoginSuccessful;
    }

    private IPurchaseProvider ResolveProvider()
    {
        // Both conditions must hold; a Steam provider that is assigned but uninitialized falls
        // through to Stripe. _usingSteam records the subscription so OnDestroy unsubscribes only
        // when it subscribed.
        if (steamPurchaseProvider != null && steamPurchaseProvider.IsInitialized)
        {
            _usingSteam = true;
            SteamPurchaseProvider.OnSteamPricesFailed += OnSteamPricesFailed;
            return steamPurchaseProvider;
        }
        // The Stripe provider is created at runtime, so it needs no serialized reference.
        return gameObject.AddComponent<StripePurchaseProvider>();
    }

    private void OnDestroy()
    {
        BasicBackendAuthConnection.LoginSuccessful -= OnLoginSuccessful;
        if (_usingSteam)
            SteamPurchaseProvider.OnSteamPricesFailed -= OnSteamPricesFailed;
    }

    private void OnLoginSuccessful() => LoadStoreProducts().Forget();

    async public UniTask LoadStoreProducts()
    {
        // A null response leaves StoreProducts and IsLoaded as they were and raises no event, so
        // callers keep any earlier catalog.
        List<StoreProduct> products = await BackendUtils.GetAsync<List<StoreProduct>>($"payments/store-products", false);

        if (products != null)
        {
            StoreProducts = products;
            IsLoaded = true;
            OnProductsLoaded?.Invoke();
        }
    }

    public StoreProduct GetStoreProduct(string productId)
    {
        // Returns null before the catalog loads or when no productId matches; with repeated ids
        // the first match wins.
        return StoreProducts?.Find(p => p.productId == productId);
    }

    public string GetLocalizedPrice(string productId)
    {
        return _provider?.GetLocalizedPrice(productId);
    }

    public decimal GetLocalizedPriceDecimal(string productId)
    {
        // Yields 0 when there is no provider, matching the providers' own "no price" value.
        return _provider?.GetLocalizedPriceDecimal(productId) ?? 0m;
    }

    public bool HasServerPrices => _serverPriceCache != null && _serverPriceCache.Count > 0;
    private bool _usingSteam;
    private Dictionary<string, LocalizedPrice> _serverPriceCache;
    public async UniTask FetchServerSidePrices()
    {
        // Server-side prices apply only to Steam; the user's 64-bit SteamID goes as a decimal
        // string in the query.
        if (!_usingSteam) return;
        CSteamID steamId = SteamUser.GetSteamID();
        string steamIdStr = steamId.m_SteamID.ToString();
        List<LocalizedPrice> prices = await BackendUtils.GetAsync<List<LocalizedPrice>>(
            $"payments/steam-prices?steamId={steamIdStr}", false);
        if (prices != null)
        {
            // ToDictionary throws on a repeated key, so each productId must appear once in the
            // response.
            _serverPriceCache = prices.ToDictionary(p => p.productId);
            OnProductsLoaded?.Invoke();
        }
    }

    private void OnSteamPricesFailed()
    {
        FetchServerSidePrices().Forget();
    }

    /// <summary>
    /// Gives null, or 0 below, when no server prices are cached or the product is absent.
    /// </summary>
    public string GetServerPrice(string productId) =>
        _serverPriceCache?.GetValueOrDefault(productId)?.formatted;

    public decimal GetServerPriceDecimal(string productId) =>
        _serverPriceCache?.GetValueOrDefault(productId)?.price ?? 0;

    public void PurchaseConsumable(string productId)
    {
        // Consumables and subscriptions use the same provider call; the provider decides how each
        // is handled.
        _provider?.Purchase(productId);
    }

    public void PurchaseSubscription(string productId)
    {
        _provider?.Purchase(productId);
    }

    public void RestorePurchases()
    {
        _provider?.RestorePurchases();
    }
}
