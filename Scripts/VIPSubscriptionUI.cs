/*
 * Drives a subscription purchase popup: Initialize shows it, picks the device layout and the first
 * store subscription, and fills the price labels. Buttons are wired by GameObject name in Start as
 * well as through serialized fields. Confirming hides the info panel, shows the processing panel
 * and starts the store purchase. The outcome comes back through static purchase events that are
 * subscribed only while the component is enabled, and these swap the processing panel for the
 * success or failed panel. The success panel's callback runs the caller's action and then closes
 * this popup.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using PelnoRo.Models;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class VIPSubscriptionUI : PopupBase
{
    [Header("Panels")]
    [SerializeField] private PopupBase infoPanel;
    [SerializeField] private GameObject processingPanel;
    [SerializeField] private VIPSuccessPanel successPanel;
    [SerializeField] private PopupBase failedPanel;

    [Header("Price Display")]
    [SerializeField] private TextMeshProUGUI mrpPriceText;
    [SerializeField] private TextMeshProUGUI actualPriceText;
    [SerializeField] private TextMeshProUGUI actualPriceInfoPanel;
    [SerializeField] private TextMeshProUGUI renewalDateText;

    [Header("Buttons")]
    [SerializeField] private Button confirmButton;
    [SerializeField] private Button cancelButton;

    private StoreProduct subscription;

    /// <summary>
    /// Children are matched by GameObject name, inactive ones included, so renaming a button in the
    /// hierarchy quietly drops its handler.
    /// </summary>
    private void Start()
    {
        foreach (var button in GetComponentsInChildren<Button>(true))
        {
            string name = button.gameObject.name;

            if (name == "SubscribeButton")
            {
                button.onClick.AddListener(OnConfirmSubscription);
            }
            else if (name == "Close" || name.StartsWith("BTN_Back"))
            {
                button.onClick.AddListener(CloseFlow);
            }
            else if (name == "Restore")
            {
                button.onClick.AddListener(RestorePurchases);
            }
        }

        if (confirmButton != null)
            confirmButton.onClick.AddListener(OnConfirmSubscription);

        if (cancelButton != null)
            cancelButton.onClick.AddListener(OnCancel);

        if (infoPanel != null)
        {
            foreach (var button in infoPanel.GetComponentsInChildren<Button>(true))
            {
                if (button.gameObject.name == "BTN_Back")
                    button.onClick.AddListener(OnCancel);
            }
        }
    }

    private void OnEnable()
    {
        // The events are static, so each subscription is paired with a removal in OnDisable;
        // without it a disabled or destroyed popup would keep receiving purchase results.
        PurchaseCallbacks.OnVIPActivated += OnVIPSuccess;
        PurchaseCallbacks.OnVIPFailed += OnVIPFail;
        PurchaseCallbacks.OnCreditPurchaseFail += OnGenericPurchaseFail; // Catch other errors too
    }

    private void OnDisable()
    {
        PurchaseCallbacks.OnVIPActivated -= OnVIPSuccess;
        PurchaseCallbacks.OnVIPFailed -= OnVIPFail;
        PurchaseCallbacks.OnCreditPurchaseFail -= OnGenericPurchaseFail;
    }

    /// <summary>
    /// Credit-purchase failures are shared with other purchase flows, so one counts as a VIP
    /// failure only while the processing panel is showing, which is while a purchase started here
    /// is pending.
    /// </summary>
    private void OnGenericPurchaseFail()
    {
        // If we are processing and get a generic fail, handle it
        if (processingPanel != null && processingPanel.activeSelf)
        {
            OnVIPFail();
        }
    }

    private void OnVIPSuccess()
    {
        if (processingPanel != null) processingPanel.SetActive(false);
        if (infoPanel != null) infoPanel.Hide();
        if (successPanel != null) successPanel.Show();
    }

    private void OnVIPFail()
    {
        if (processingPanel != null) processingPanel.SetActive(false);
        if (infoPanel != null) infoPanel.Hide();
        if (failedPanel != null) failedPanel.Show();
    }

    /// <summary>
    /// Does nothing until Initialize has found a subscription; the price is refreshed first so the
    /// info panel shows current text.
    /// </summary>
    public void OpenInfoPanel()
    {
        if (subscription == null) return;
        UpdatePriceUI();
        infoPanel.Show();
    }

    public void Initialize(Action success)
    {
        Show();
        ApplyDeviceLayout();

        // Null when there is no list or the list is empty; the price update and confirm handler
        // then return early.
        subscription = Singleton<StoreProductManager>.Obj.Subscriptions?.FirstOrDefault();

        UpdatePriceUI();

        successPanel.Initialize(() =>
        {
            success?.Invoke();
            VipPurchasedSuccess();
        });
    }

    private void ApplyDeviceLayout()
    {
        bool desktop = !InputUtils.IsMobileOrSimulator;
        Transform desktopRoot = transform.Find("DesktopLayout");
        Transform mobileRoot = transform.Find("MobileLayout");

        if (desktopRoot != null) desktopRoot.gameObject.SetActive(desktop);
        if (mobileRoot != null) mobileRoot.gameObject.SetActive(!desktop);

        CanvasScaler scaler = GetComponentInParent<CanvasScaler>();
        if (scaler != null)
        {
            // Desktop uses a 1920x1080 reference matched halfway between width and height; mobile
            // uses a 1920x2160 reference matched fully to height.
            scaler.referenceResolution = desktop ? new Vector2(1920f, 1080f) : new Vector2(1920f, 2160f);
            scaler.matchWidthOrHeight = desktop ? 0.5f : 1f;
        }
    }

    private void VipPurchasedSuccess()
    {
        infoPanel.Hide();
        Hide();
    }

    private void UpdatePriceUI()
    {
        if (subscription == null) return;

        string localizedPrice = Singleton<StoreProductManager>.Obj.GetLocalizedPrice(subscription.productId);
        decimal localizedPriceDecimal = Singleton<StoreProductManager>.Obj.GetLocalizedPriceDecimal(subscription.productId);
        if (localizedPrice == null) return;

        actualPriceText.text = localizedPrice;
        foreach (var text in GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            if (text != null && text.gameObject.name == "Price")
                text.text = localizedPrice;
        }
        actualPriceInfoPanel.text = localizedPrice;

        // AddMonths clamps to the last day of the target month, so January 31 becomes February 28
        // or 29; the date comes from the local clock.
        renewalDateText.text = DateTime.Now.AddMonths(1).ToString("MMMM d, yyyy");

        // MRP Calculation
        if (subscription.fakeValuePercentage > 0 && localizedPriceDecimal > 0)
        {
            // Reverses a percentage discount: with a price of 4.99 and fakeValuePercentage 50,
            // 4.99 / (1 - 0.5) gives 9.98, and the label shows the localized string with 4.99
            // swapped for 9.98.
            decimal originalPriceDecimal =
                localizedPriceDecimal / (1 - ((decimal)subscription.fakeValuePercentage / 100));
            // Replace the actual price part in the localized string with the MRP part
            string mrpPrice = localizedPrice.Replace(localizedPriceDecimal.ToString("F2"), originalPriceDecimal.ToString("F2"));

            mrpPriceText.gameObject.SetActive(true);
            mrpPriceText.text = $"instead of {mrpPrice}";
        }
        else
        {
            mrpPriceText.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// The purchase is not awaited; the processing panel stays up until one of the purchase events
    /// hides it.
    /// </summary>
    private void OnConfirmSubscription()
    {
        if (subscription == null)
            return;

        infoPanel.Hide();
        processingPanel.SetActive(true);
        Singleton<StoreProductManager>.Obj.PurchaseSubscription(subscription.productId);
    }

    private void OnCancel()
    {
        if (infoPanel != null) infoPanel.Hide();
        if (processingPanel != null) processingPanel.SetActive(false);
        if (failedPanel != null) failedPanel.Show();
    }

    private void CloseFlow()
    {
        Hide();
        if (infoPanel != null) infoPanel.Hide();
        if (processingPanel != null) processingPanel.SetActive(false);

        // If not opened from store, hide the parent as well
        var store = FindStore();
        // The store counts as the opener only when a CreditsPopup sibling of this popup's parent
        // exists and is active; otherwise the nearest PurchaseSubscriptionHandler ancestor,
        // searched including inactive objects, is hidden too.
        if (store == null || !store.activeSelf)
        {
            var handler = GetComponentInParent<PurchaseSubscriptionHandler>(true);
            if (handler != null) handler.Hide();
        }
    }

    private GameObject FindStore()
    {
        // Looks two levels up for a child named CreditsPopup; a missing parent or grandparent
        // yields null.
        var parent = transform.parent != null ? transform.parent.parent : null;
        if (parent == null) return null;

        var result = parent.Find("CreditsPopup");
        return result != null ? result.gameObject : null;
    }

    public void RestorePurchases()
    {
        Singleton<StoreProductManager>.Obj.RestorePurchases();
    }
}
