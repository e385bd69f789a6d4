using UI.Dialogs.Internal;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UI;

namespace UI.NewUI.Notifications
{
    /// <summary>
    /// Notification bell + panel. Shown in the main menu while signed in and
    /// while nothing else holds the screen. Each frame it is anchored to the
    /// Main Menu button's UGUI rect.
    /// </summary>
    [UnityEngine.RequireComponent(typeof(UnityEngine.UIElements.UIDocument))]
    public sealed class NotificationBellHost : UnityEngine.MonoBehaviour
    {
        private UnityEngine.UIElements.VisualElement       root;
        private UnityEngine.UIElements.VisualElement       bellContainer;
        private UnityEngine.Canvas                         menuCanvas;
        private UnityEngine.RectTransform                  menuLabel;
        private UnityEngine.RectTransform                  menuLabelOwner;

        /// <summary>
        /// Screen position (bottom-left origin) of the bell container's bottom
        /// centre, GapBelowMenuPx plus the bell's height below the menu button.
        /// Null while the bell is hidden or not laid out yet.
        /// </summary>
        public static Vector2? StackBottomScreen { get; private set; }

        private const float GapBelowMenuPx = 16f;

        private void OnEnable()
        {
            // Cleared first so a host that never gets laid out never leaves a stale position from
            // an earlier enable.
            StackBottomScreen = null;
            root = GetComponent<UnityEngine.UIElements.UIDocument>().rootVisualElement;
            if (root == null) return;
            // The root itself takes no clicks; only the bell's own elements do.
            root.pickingMode = PickingMode.Ignore;
            // Exactly one of the two platform classes is ever set, so stylesheets can key off
            // either without checking for both.
            bool mobile = InputUtils.IsMobileOrSimulator;
            root.EnableInClassList("is-mobile",  mobile);
            root.EnableInClassList("is-desktop", !mobile);

            // May be null if the document lacks this element; UpdateVisibility and
            // AnchorUnderMenuButton then return early every frame.
            bellContainer = root.Q("notif-bell-container");

            NotificationBellView.Bind(root);

            UpdateVisibility();
        }

        private void Update()
        {
            // Visibility runs before anchoring so a bell hidden this frame skips the layout pass
            // and clears StackBottomScreen.
            UpdateVisibility();
            AnchorUnderMenuButton();
        }

        /// <summary>
        /// Main menu only, with a signed-in player, once the intro cover is gone,
        /// while no game view or title flow is open, and while no exclusive UI
        /// claim or notifications overlay covers the menu.
        /// </summary>
        private void UpdateVisibility()
        {
            if (bellContainer == null) return;

            // An open notifications overlay counts as covering the menu, so the bell hides while
            // its own panel is shown.
            bool covered =
                Singleton<UIManager>.Obj?.UIClaims?.HasExclusiveClaim == true
                || root.Q("notifications-overlay") != null;
            bool signedIn = Singleton<PlayerManager>.Obj?.CurrentPlayer != null;
            bool introShowing =
                Singleton<IntroCoverController>.Obj != null
                && Singleton<IntroCoverController>.Obj.gameObject.activeInHierarchy;

            var mainMenuOnly =
                GameFlow.CurrentMode == GameModeType.MainMenu
                && signedIn
                && !introShowing
                && !(Singleton<GameViewUI>.Obj?.IsOpen ?? false)
                && !(Singleton<TitleUI>.Obj?.IsTitleFlowActive ?? false)
                && !covered;
            var display = mainMenuOnly ? DisplayStyle.Flex : DisplayStyle.None;
            // Writing only on change avoids dirtying the style and triggering a layout pass every
            // frame.
            if (bellContainer.style.display != display)
                bellContainer.style.display = display;
        }

        private void OnDisable()
        {
            // Other code reading StackBottomScreen must not see a position for a bell that is no
            // longer enabled.
            StackBottomScreen = null;
        }

        /// <summary>
        /// Reads the Main Menu button's UGUI rect each frame, converts its
        /// corners to screen pixels, then to this document's panel space, and
        /// places the bell container centred under it.
        /// </summary>
        private void AnchorUnderMenuButton()
        {
            // Reset each frame, so any early return below reports no position rather than last
            // frame's.
            StackBottomScreen = null;
            if (bellContainer == null
                || bellContainer.resolvedStyle.display == DisplayStyle.None)
                return;

            var menuRect = Singleton<NavigationUI>.Obj != null ? Singleton<NavigationUI>.Obj.MenuButtonRect : null;
            if (menuRect == null
                || !menuRect.gameObject.activeInHierarchy
                || bellContainer.panel == null)
                return;

            // Cached once; a canvas change under the same button is not picked up until menuCanvas
            // is destroyed.
            if (menuCanvas == null)
                menuCanvas = menuRect.GetComponentInParent<Canvas>()?.rootCanvas;

            // Screen Space Overlay canvases need a null camera for WorldToScreenPoint; other modes
            // use the canvas camera.
            Camera cam = menuCanvas != null && menuCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? menuCanvas.worldCamera
                : null;

            // Compose the parent's localToWorld with an explicit TRS of the
            // button at unit scale.
            Matrix4x4 mirror = menuRect.parent != null
                ? menuRect.parent.localToWorldMatrix
                    * Matrix4x4.TRS(menuRect.localPosition, menuRect.localRotation, Vector3.one)
                : Matrix4x4.TRS(menuRect.position, menuRect.rotation, Vector3.one);

            var r = menuRect.rect;
            // Include the rendered label's lowest point so the bell sits
            // below the label too.
            float bottomLocalY = r.yMin;
            var label = ResolveMenuLabel(menuRect);
            if (label != null && label.gameObject.activeInHierarchy)
            {
                // Label's bottom in the button's local space: its pivot-relative yMin scaled by
                // its own y scale, offset by its position. This assumes the label is a direct
                // child of the button.
                float labelBottomY = label.localPosition.y
                    + label.rect.yMin * label.localScale.y;
                // Min because local y grows upward, so the lower of the two bottoms is the smaller
                // value.
                bottomLocalY = Mathf.Min(bottomLocalY, labelBottomY);
            }
            // Only the bottom-left and top-right corners are projected; the horizontal midpoint is
            // their average.
            var bottomLeftScreen  = RectTransformUtility.WorldToScreenPoint(
                cam, mirror.MultiplyPoint3x4(new Vector3(r.xMin, bottomLocalY, 0f)));
            var topRightScreen    = RectTransformUtility.WorldToScreenPoint(
                cam, mirror.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f)));

            // Screen y measured from the TOP.
            var topMidScreen = new Vector2(
                (bottomLeftScreen.x + topRightScreen.x) * 0.5f,
                Screen.height - bottomLeftScreen.y);

            // The UI Toolkit panel uses a top-left origin, hence the flip to y-from-top above.
            var panelPoint = RuntimePanelUtils.ScreenToPanel(bellContainer.panel, topMidScreen);

            float bellWidth = bellContainer.resolvedStyle.width;
            // NaN or zero width means the container has not been laid out yet; positioning waits
            // for a later frame.
            if (float.IsNaN(bellWidth) || bellWidth <= 0f) return;

            // Left is half the width off the button's centre, so the bell is centred under it.
            // Right is set to auto so it does not fight the left offset.
            bellContainer.style.left  = panelPoint.x - (bellWidth * 0.5f);
            bellContainer.style.top   = panelPoint.y + GapBelowMenuPx;
            bellContainer.style.right = StyleKeyword.Auto;

            // Bottom of the bell: panel pixels → Screen pixels through the
            // document's UI scale.
            float bellHeight = bellContainer.resolvedStyle.height;
            // Ratio of screen pixels to panel pixels. For example, a 1080px screen with a
            // 540px-high root gives 2, so a bell bottom at panel y 300 becomes screen y 1080 - 600
            // = 480.
            float panelToScreen = root.worldBound.height > 0f
                ? Screen.height / root.worldBound.height
                : 0f;
            // With a zero ratio or an unresolved height, StackBottomScreen stays null rather than
            // holding a wrong value.
            if (panelToScreen > 0f && !float.IsNaN(bellHeight))
            {
                float bellBottomPanelY = panelPoint.y + GapBelowMenuPx + bellHeight;
                // Screen y measured from the bottom.
                StackBottomScreen = new Vector2(
                    topMidScreen.x,
                    Screen.height - (bellBottomPanelY * panelToScreen));
            }
        }

        private RectTransform ResolveMenuLabel(RectTransform menuRect)
        {
            // The label lookup is repeated only when the button instance changes. Inactive
            // children are included so a currently hidden label is still found.
            if (menuLabelOwner != menuRect)
            {
                menuLabelOwner = menuRect;
                menuLabel = menuRect.GetComponentInChildren<TMPro.TextMeshProUGUI>(true)
                    ?.rectTransform;
            }
            return menuLabel;
        }
    }
}
