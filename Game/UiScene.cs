// The screens the main scene holds (016): UI Toolkit documents (their views come from Resources/UI/Documents/<name>.uxml)
// and the uGUI store popups, built the way the scene lays them out so that their serialized references resolve.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;
using UIDocument = UnityEngine.UIElements.UIDocument;

public static partial class UiScene
{
    /// <summary>A screen shown by a UI Toolkit document named after it, scaled per platform by UIToolkitScaleClamper.</summary>
    public static SceneRoot Document(string name, params Type[] components)
    {
        // UIDocument and UIToolkitScaleClamper always come first, then the caller's types in
        // order. For example, Document("VoiceRecordUI", typeof(VoiceRecordUI)) gives [UIDocument,
        // UIToolkitScaleClamper, VoiceRecordUI]. No RectTransform is added, unlike the uGUI roots.
        var types = new Type[components.Length + 2];
        types[0] = typeof(UIDocument);
        types[1] = typeof(UIToolkitScaleClamper);
        components.CopyTo(types, 2);
        return SceneLoader.Root(name, types);
    }

    /// <summary>The store popups: the credit shop with a card per pack, the purchase confirmation, VIP and VIP management.</summary>
    public static SceneRoot Store() =>
        SceneLoader.Root("PurchaseSubscriptionHandler", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster), typeof(PurchaseSubscriptionHandler))
            .With(root =>
            {
                // At 50 the store sits above the title (30) and speech bubbles (25), and only the
                // intro cover (60) is higher.
                root.GetComponent<Canvas>().sortingOrder = 50;

                // Every popup under this root starts hidden: each one is filled first and
                // deactivated last.
                var credits = Child(root, "CreditsPopup");
                Text(credits, "Title", "Credit Shop");
                Text(credits, "balanceText", "0");
                ButtonWithLabel(credits, "closeButton", "Close");
                ButtonWithLabel(credits, "vipButton", "Join VIP");
                Child(credits, "creditPacks");
                // The card template is deactivated before its parent, so it stays hidden even when
                // the credit popup is shown.
                var card = Child(credits, "productCardTemplate", typeof(IAPProductUI));
                Text(card, "creditsText", "");
                Text(card, "mrpPriceText", "");
                Text(card, "actualPriceText", "");
                // discountText sits inside a "discountLabel" child of the card, not directly on
                // the card.
                Text(Child(card, "discountLabel"), "discountText", "");
                ButtonWithLabel(card, "purchaseButton", "Buy");
                card.SetActive(false);
                credits.SetActive(false);

                var confirm = Child(root, "confirmPopup", typeof(PurchaseConfirmUI));
                Text(confirm, "titleText", "");
                Text(confirm, "priceText", "");
                Text(confirm, "descriptionText", "");
                Text(confirm, "creditsText", "");
                ButtonWithLabel(confirm, "confirmButton", "Confirm Purchase");
                ButtonWithLabel(confirm, "cancelButton", "Cancel");
                confirm.SetActive(false);

                // "VIP" is a plain holder. vipSubscription under it carries VIPSubscriptionUI and
                // all the VIP panels, and it is vipSubscription, not VIP, that gets deactivated.
                var vip = Child(Child(root, "VIP"), "vipSubscription", typeof(VIPSubscriptionUI));
                var info = Child(vip, "infoPanel", typeof(PopupBase));
                Text(info, "Title", "VIP Membership");
                Text(info, "actualPriceInfoPanel", "");
                Text(info, "renewalDateText", "");
                Text(info, "mrpPriceText", "");
                Text(info, "actualPriceText", "");
                ButtonWithLabel(info, "confirmButton", "Subscribe");
                ButtonWithLabel(info, "cancelButton", "Not Now");
                ButtonWithLabel(vip, "Restore", "Restore Purchases");
                // Text returns the label, so .transform.parent reaches "processingPanel" to hide
                // it. The info panel and the Restore button stay active inside vipSubscription.
                Text(Child(vip, "processingPanel"), "Message", "Processing…").transform.parent.gameObject.SetActive(false);
                var success = Child(vip, "successPanel", typeof(VIPSuccessPanel));
                Text(success, "Message", "Welcome to VIP!");
                ButtonWithLabel(success, "continueButton", "Continue");
                success.SetActive(false);
                var failed = Child(vip, "failedPanel", typeof(PopupBase));
                Text(failed, "Message", "Your purchase was not completed.");
                ButtonWithLabel(failed, "Close", "Close");
                failed.SetActive(false);
                vip.SetActive(false);

                var manage = Child(root, "vipManagement", typeof(VIPUnsubscribeUI));
                Text(manage, "Value", "");
                Text(manage, "Date", "");
                ButtonWithLabel(manage, "BTN_Back", "Back");
                ButtonWithLabel(manage, "CancelMembershipButton", "Cancel Membership");
                manage.SetActive(false);
            });

    /// <summary>
    /// A RectTransform always comes first, so every child is a UI object even when no other
    /// components are given; the GameObject constructor adds the listed types in order.
    /// </summary>
    internal static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        var types = new Type[components.Length + 1];
        types[0] = typeof(RectTransform);
        components.CopyTo(types, 1);
        var go = new GameObject(name, types);
        // worldPositionStays false keeps the object's local position, rotation and scale as
        // created, instead of adjusting them to keep its world pose under the parent.
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    internal static TextMeshProUGUI Text(GameObject parent, string name, string text)
    {
        // Returns the component, so callers can reach the object through .gameObject or
        // .transform.
        var t = Child(parent, name, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    internal static Button ButtonWithLabel(GameObject parent, string name, string label)
    {
        // The Image and Button share one object, with a "Label" text child. The Button is
        // returned, so callers that need the object use .gameObject.
        var go = Child(parent, name, typeof(Image), typeof(Button));
        Text(go, "Label", label);
        return go.GetComponent<Button>();
    }
}
