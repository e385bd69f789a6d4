/*
 * Provides the VIP subscription card in two ways. ProfileVipCardView paints a card subtree that
 * already sits in a panel. ProfileVipCardHost adds a UIDocument to a uGUI RectTransform, hosts the
 * card there and moves it on each LateUpdate to cover that rect. The host shows nothing until
 * EnsureCreated runs, and until then LateUpdate returns early. Both paths paint from the current
 * player's isVip flag and send the button click to a handler supplied by the caller.
 */
using System;
using System.Linq;
using PelnoRo.Models;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.NewUI.Profile.Internal
{
    /// <summary>
    /// Hosts the VIP card UXML in its own UIDocument on a uGUI placeholder and keeps
    /// the card pinned to the placeholder's rect.
    /// Popups use <see cref="ProfileVipCardHost"/>; the Profile menu tab uses the clone-tree path.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ProfileVipCardHost : MonoBehaviour
    {
        private const string PanelSettingsPath = "Assets/Scripts/UI/NewUI/DefaultPanelSettings.asset";

        private UIDocument doc;
        private ProfileVipCardView view;
        private Action onVipClicked;
        private VisualElement cardRoot;

        public ProfileVipCardView View => view;

        /// <summary>
        /// A later call replaces the stored handler and returns before rebuilding. Because clicks
        /// go through OnVipClicked, which reads the field, the newest handler is the one called.
        /// </summary>
        public void EnsureCreated(Action onVipClicked)
        {
            this.onVipClicked = onVipClicked;
            if (view != null) return;

            doc = GetComponent<UIDocument>();
            if (doc == null) doc = gameObject.AddComponent<UIDocument>();
            // Borrows the panel settings of the first UIDocument found that has some; the host's
            // own new document has none, so it is skipped.
            doc.panelSettings = ResolvePanelSettings();
            doc.visualTreeAsset = Resources.Load<VisualTreeAsset>("UI/Profile/ProfileVipCard");
            // Only the card receives pointer events; the full-size document root is not picked.
            doc.rootVisualElement.pickingMode = PickingMode.Ignore;
            // Ancestor lookups for is-desktop/is-mobile resolve to mobile inside this document.
            doc.rootVisualElement.AddToClassList("is-mobile");
            // Falls back to the root when the template lacks the named card or failed to load.
            cardRoot = doc.rootVisualElement.Q<VisualElement>("pt-vip-card") ?? doc.rootVisualElement;
            cardRoot.pickingMode = PickingMode.Position;
            cardRoot.style.alignSelf = Align.Stretch;
            cardRoot.style.flexGrow = 1f;

            view = new ProfileVipCardView();
            view.Bind(cardRoot, OnVipClicked);
            view.Refresh();
        }

        private void LateUpdate()
        {
            SyncCardToHostRect();
        }

        /// <summary>
        /// Pins the .pt-vip-card to the placeholder's rect, converted to panel space.
        /// </summary>
        private void SyncCardToHostRect()
        {
            // Returns until EnsureCreated has run and the document is attached to a panel.
            if (doc?.rootVisualElement?.panel == null || cardRoot == null) return;

            var rect = (RectTransform)transform;
            var parentCanvas = GetComponentInParent<Canvas>();
            // Overlay canvases need a null camera for WorldToScreenPoint; other render modes use
            // the canvas's world camera.
            Camera cam = parentCanvas != null && parentCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? parentCanvas.worldCamera
                : null;

            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            var panel = doc.rootVisualElement.panel;
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so indices 1
            // and 3 are the top-left and bottom-right corners.
            Vector2 worldMin = RectTransformUtility.WorldToScreenPoint(cam, corners[1]);
            Vector2 worldMax = RectTransformUtility.WorldToScreenPoint(cam, corners[3]);

            // ScreenToPanel flips screen y, which grows upward, into panel y, which grows
            // downward, so the top-left corner becomes the minimum.
            Vector2 min = RuntimePanelUtils.ScreenToPanel(panel, worldMin);
            Vector2 max = RuntimePanelUtils.ScreenToPanel(panel, worldMax);

            // Written every frame, so the card follows any movement or resizing of the
            // placeholder.
            cardRoot.style.position = Position.Absolute;
            cardRoot.style.left = min.x;
            cardRoot.style.top = min.y;
            cardRoot.style.width = max.x - min.x;
            cardRoot.style.height = max.y - min.y;
        }

        private void OnVipClicked()
        {
            onVipClicked?.Invoke();
        }

        public void Refresh()
        {
            view?.Refresh();
        }

        private static PanelSettings ResolvePanelSettings()
        {
            // The search is unsorted, so when documents use different settings, which one is
            // returned is not fixed.
            foreach (var docRef in FindObjectsByType<UIDocument>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (docRef.panelSettings != null)
                    return docRef.panelSettings;
            }

            return null;
        }
    }

    /// <summary>
    /// VIP (Subscribers) card shared by the Profile menu tab clone tree and popup hosts.
    /// Reads <see cref="PlayerManager"/> and wires an external click handler.
    /// </summary>
    public sealed class ProfileVipCardView
    {
        private const string Uxml = "UI/Profile/ProfileVipCard";

        private VisualElement vipCard;
        private Label vipTitle, vipFeatures, vipPrice;
        private Button vipBtn;
        private Action onVipClicked;
        /// <summary>
        /// Set once a click handler is attached, so repeated Bind calls add no second one.
        /// </summary>
        private bool wired;

        /// <summary>
        /// Clones the template into the parent and binds to the named card, or to the parent itself
        /// when it is absent.
        /// </summary>
        public static ProfileVipCardView Mount(VisualElement parent, Action onVipClicked)
        {
            var asset = Resources.Load<VisualTreeAsset>(Uxml);
            if (asset != null) asset.CloneTree(parent);
            var view = new ProfileVipCardView();
            view.Bind(parent.Q<VisualElement>("pt-vip-card") ?? parent, onVipClicked);
            return view;
        }

        public void Bind(VisualElement cardRoot, Action onVipClicked)
        {
            vipCard = cardRoot;
            vipTitle = cardRoot.Q<Label>("pt-vip-title");
            vipFeatures = cardRoot.Q<Label>("pt-vip-features");
            vipPrice = cardRoot.Q<Label>("pt-vip-price");
            vipBtn = cardRoot.Q<Button>("pt-vip-btn");
            this.onVipClicked = onVipClicked;

            if (vipBtn != null && !wired)
            {
                vipBtn.clicked += () => onVipClicked?.Invoke();
                wired = true;
            }
        }

        public void Refresh()
        {
            var player = Singleton<PlayerManager>.Obj;
            // A missing manager or player paints the non-member state.
            Paint(player?.CurrentPlayer?.isVip == true);
        }

        public void SetVisible(bool visible)
        {
            if (vipCard == null) return;
            // Hides through the df-hidden class rather than changing display directly.
            vipCard.EnableInClassList("df-hidden", !visible);
        }

        private void Paint(bool isVip)
        {
            if (vipTitle != null) vipTitle.text = isVip ? "You're VIP!" : "Vip Subscription";
            if (vipBtn != null) vipBtn.text = isVip ? "Manage Subscription" : "Subscribe";
            if (vipFeatures != null)
                vipFeatures.text = isVip
                    ? "<color=#54C8F0>✓</color> You're enjoying VIP benefits"
                    : "EARLY ACCESS · HIGHER-QUALITY GAMES · CREDIT DISCOUNTS";

            // The modifier classes are switched both ways, so a repaint after a membership change
            // restores the other look.
            vipCard?.EnableInClassList("pt-vip-card--member", isVip);
            vipBtn?.EnableInClassList("pt-vip-btn--manage", isVip);
            vipBtn?.RemoveFromClassList("pt-vip-btn--dim");

            if (vipPrice != null)
            {
                // Non-members see the localized price of the first subscription product. Members,
                // or a store with no subscriptions, get null, which leaves the text empty and
                // hides the label.
                string price = isVip
                    ? null
                    : Singleton<StoreProductManager>.Obj?.Subscriptions?.FirstOrDefault() is { } subscription
                        ? Singleton<StoreProductManager>.Obj?.GetLocalizedPrice(subscription.productId)
                        : null;
                vipPrice.text = price ?? "";
                vipPrice.style.display = string.IsNullOrEmpty(vipPrice.text)
                    ? DisplayStyle.None
                    : DisplayStyle.Flex;
            }
        }
    }
}
