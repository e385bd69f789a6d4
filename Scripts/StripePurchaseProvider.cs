/*
 * Sells products through a browser checkout and polls the backend until the payment settles. A
 * purchase first asks the backend for a checkout session, opens its URL, then checks the purchase
 * status every 3 seconds for up to 600 seconds. On completion it reloads the player from the
 * backend and reports success; on failure, cancellation or expiry it reports failure. Displayed
 * prices come from the catalog's USD price.
 */
using System;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UnityEngine;

public sealed class StripePurchaseProvider : MonoBehaviour, IPurchaseProvider
{
    private const int PollIntervalMs = 3000;
    private const int MaxPollSeconds = 600;

    public bool IsInitialized => true;

    public void RestorePurchases() { }

    public void Purchase(string productId)
    {
        BeginPurchaseAsync(productId).Forget();
    }

    public string GetLocalizedPrice(string productId)
    {
        StoreProduct product = Singleton<StoreProductManager>.Obj?.GetStoreProduct(productId);
        // Shows "..." until the catalog has the product and its USD price; a priceUsd of 4.5
        // becomes "$4.50".
        if (product == null || product.priceUsd == null) return "...";
        return $"${product.priceUsd:F2}";
    }

    public decimal GetLocalizedPriceDecimal(string productId)
    {
        return Singleton<StoreProductManager>.Obj?.GetStoreProduct(productId)?.priceUsd ?? 0m;
    }

    private async UniTaskVoid BeginPurchaseAsync(string productId)
    {
        (bool ok, CreateCheckoutSessionResponse resp) = await BackendUtils.PostWithResultAsync<CreateCheckoutSessionResponse>(
            "payments/stripe/create-checkout-session",
            new CreateCheckoutSessionRequest { productId = productId });

        // A failed request or empty body reports failure before any browser page opens.
        if (!ok || resp == null)
        {
            PurchaseCallbacks.InvokeStripeFail();
            return;
        }

        Application.OpenURL(resp.checkoutUrl);
        await PollAsync(resp.purchaseId);
    }

    private async UniTask PollAsync(string purchaseId)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(MaxPollSeconds);
        // The time-based deadline allows about 200 checks (600 s / 3 s); on timeout the loop ends
        // with neither callback raised.
        while (DateTime.UtcNow < deadline)
        {
            await UniTask.Delay(PollIntervalMs);

            CheckPurchaseStatusResponse status = await BackendUtils.GetAsync<CheckPurchaseStatusResponse>(
                $"payments/stripe/purchase-status/{purchaseId}", false);

            // A null status keeps polling rather than counting as a failure.
            if (status == null) continue;

            if (status.status == PurchaseStatus.Completed)
            {
                // The player is refreshed before the success callback so listeners see the updated
                // data.
                await RefreshPlayerAsync();
                PurchaseCallbacks.InvokeStripeSuccess(status.vipActivated);
                return;
            }

            if (status.status == PurchaseStatus.Failed ||
                status.status == PurchaseStatus.Cancelled ||
                status.status == PurchaseStatus.Expired)
            {
                PurchaseCallbacks.InvokeStripeFail();
                return;
            }
        }
    }

    private async UniTask RefreshPlayerAsync()
    {
        Player fresh = await BackendUtils.GetAsync<Player>("players/me", false);
        if (fresh != null)
            Singleton<PlayerManager>.Obj.UpdatePlayer(fresh);
    }
}
