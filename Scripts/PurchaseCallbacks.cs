using System;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UnityEngine;

/// <summary>
/// Where every store provider reports a purchase's outcome. Store receipts (Steam) are validated with the backend
/// here; results are raised as static events for the store screens and told to the player.
/// </summary>
public class PurchaseCallbacks : MonoBehaviour
{
    public static event Action OnVIPActivated;
    public static event Action OnVIPFailed;
    /// <summary>Raised for any purchase that did not go through (also VIP ones whose product is unknown to the caller).</summary>
    public static event Action OnCreditPurchaseFail;

    private const string FailTitle = "Purchase Not Completed";
    private const string FailMessage = "Your purchase was not completed and you have not been charged.";

    /// <summary>
    /// A Steam order the overlay confirmed: the backend checks the transaction with the store before it grants
    /// the credits or VIP.
    /// </summary>
    public void HandleSteamPurchase(string productId, string orderId, bool isSubscription)
    {
        ValidateAsync(productId, orderId, isSubscription, "steam").Forget();
    }

    public void InvokeSteamPurchaseFail() => ReportFailure(null);

    public static void InvokeStripeFail() => ReportFailure(null);

    public static void InvokeStripeSuccess(bool vipActivated) => ReportSuccess(vipActivated);

    private static async UniTaskVoid ValidateAsync(string productId, string transactionId, bool isSubscription, string store)
    {
        var request = new ValidatePurchaseRequest
        {
            operationType = isSubscription ? PlayerUpdateOperation.AddSubscriptionReceipt : PlayerUpdateOperation.AddPurchaseReceipt,
            productId = productId,
            transactionId = transactionId,
            store = store,
        };
        (bool ok, Player player) = await BackendUtils.PostWithResultAsync<Player>("payments/validate-purchase", request);
        if (!ok || player == null)
        {
            Debug.LogWarning($"[PurchaseCallbacks] {store} purchase of {productId} was not verified");
            ReportFailure(isSubscription);
            return;
        }

        Singleton<PlayerManager>.Obj.UpdatePlayer(player);
        ReportSuccess(isSubscription && player.isVip);
    }

    private static void ReportSuccess(bool vipActivated)
    {
        Debug.Log($"[PurchaseCallbacks] Purchase completed (VIP activated: {vipActivated})");
        if (vipActivated)
        {
            OnVIPActivated?.Invoke();
            return;
        }
        Tell("Your credits have been added.", "Purchase Complete");
    }

    /// <param name="isSubscription">Null when the provider cannot tell which kind of product failed.</param>
    private static void ReportFailure(bool? isSubscription)
    {
        Debug.Log($"[PurchaseCallbacks] {FailTitle}: {FailMessage}");
        if (isSubscription == true) OnVIPFailed?.Invoke();
        OnCreditPurchaseFail?.Invoke();
        Tell(FailMessage, FailTitle);
    }

    private static void Tell(string message, string title)
    {
        if (UIInterface.PopupOk != null) UIInterface.PopupOk(message, title).Forget();
    }
}
