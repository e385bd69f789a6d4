/*
 * Shows the current subscription price and the player's VIP expiry, and offers a way to manage or
 * cancel the subscription. Each Show picks the device layout and reads the first store
 * subscription. It then fills labels and wires buttons found by GameObject name inside the chosen
 * layout, so ApplyDeviceLayout must run before those lookups. The cancel button opens an external
 * subscription-management page in the browser.
 */
using PelnoRo.Models;
using System;
using System.Linq;
using TMPro;
using UI.NewUI.Profile.Internal;
using UnityEngine;
using UnityEngine.UI;

public class VIPUnsubscribeUI : PopupBase
{
    private const string PriceName = "Value";
    private const string DateName = "Date";
    private const string BackButtonName = "BTN_Back";
    private const string CancelButtonName = "CancelMembershipButton";

    private StoreProduct subscription;
    private Transform activeLayout;

    public override void Show()
    {
        base.Show();
        ApplyDeviceLayout();
        subscription = Singleton<StoreProductManager>.Obj.Subscriptions?.FirstOrDefault();
        UpdateUI();
    }

    private void ApplyDeviceLayout()
    {
        bool desktop = !InputUtils.IsMobileOrSimulator;
        Transform desktopRoot = transform.Find("DesktopLayout");
        Transform mobileRoot = transform.Find("MobileLayout");
        Transform ownedRoot = desktop ? desktopRoot : mobileRoot;
        // Prefers the layout for the current device but falls back to whichever root exists; with
        // neither, activeLayout becomes this popup's own transform so lookups still search its
        // children.
        ownedRoot ??= desktopRoot ?? mobileRoot;

        if (desktopRoot != null) desktopRoot.gameObject.SetActive(desktopRoot == ownedRoot);
        if (mobileRoot != null) mobileRoot.gameObject.SetActive(mobileRoot == ownedRoot);

        activeLayout = ownedRoot != null ? ownedRoot : transform;
        ProfileScreenUiStyle.ApplyProfileFamilyCanvasScaler(GetComponentInParent<CanvasScaler>(), desktop, !desktop);
    }

    private void UpdateUI()
    {
        UpdatePriceUI();
        UpdateExpirationUI();
        WireBackButton();
        WireCancelButton();
    }

    private void UpdatePriceUI()
    {
        if (subscription == null)
            return;

        string localizedPrice = Singleton<StoreProductManager>.Obj.GetLocalizedPrice(subscription.productId);
        if (localizedPrice == null)
            return;

        TMP_Text priceText = FindText(PriceName);
        if (priceText != null)
            priceText.text = localizedPrice;
    }

    private void UpdateExpirationUI()
    {
        TMP_Text dateText = FindText(DateName);
        if (dateText == null)
            return;

        // A missing player or a null expiry shows N/A; the stored UTC value is converted to local
        // time before formatting.
        DateTime? expiration = Singleton<PlayerManager>.Obj.CurrentPlayer?.vipExpirationUtc;
        dateText.text = expiration.HasValue
            ? expiration.Value.ToLocalTime().ToString("MMMM d, yyyy")
            : "N/A";
    }

    private void WireBackButton()
    {
        Button backButton = FindIn<Button>(activeLayout, BackButtonName);
        if (backButton == null)
            return;

        // Show can run many times on the same popup, so removing the listener first stops this
        // method from stacking one Hide handler per opening.
        backButton.onClick.RemoveListener(Hide);
        backButton.onClick.AddListener(Hide);
    }

    private void WireCancelButton()
    {
        Button cancelButton = FindIn<Button>(activeLayout, CancelButtonName);
        if (cancelButton == null)
            return;

        cancelButton.onClick.RemoveListener(OpenSubscriptionManagement);
        cancelButton.onClick.AddListener(OpenSubscriptionManagement);
    }

    /// <summary>
    /// Opens a fixed web page for account subscriptions through the system's default URL handler.
    /// </summary>
    private static void OpenSubscriptionManagement()
    {
        Application.OpenURL("https://store.steampowered.com/account/subscriptions");
    }

    private TMP_Text FindText(string name)
    {
        return FindIn<TMP_Text>(activeLayout, name);
    }

    /// <summary>
    /// Returns the first match by GameObject name among the root and its descendants, inactive ones
    /// included, or null for a null root or no match.
    /// </summary>
    private static T FindIn<T>(Transform root, string name) where T : Component
    {
        if (root == null)
            return null;

        foreach (T component in root.GetComponentsInChildren<T>(true))
        {
            if (component.gameObject.name == name)
                return component;
        }

        return null;
    }
}
