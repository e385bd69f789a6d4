/*
 * Styles toast cards: loads the shared toast stylesheet, tags a card with background and width
 * classes, adds a thin accent bar and attaches a default blur plate behind it.
 */
using UI.NewUI.Blur;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.NewUI.DreamScoreToast.Internal
{
    public static class ToastCardChrome
    {
        public const string UssResource = "UI/ToastChrome";

        public enum Width { Standard = 340, Wide = 380, Compact = 320 }

        private static StyleSheet sheet;

        public static void AttachStylesheet(VisualElement root)
        {
            if (root == null) return;
            // Cached after the first successful load; a failed load leaves the field null and is
            // retried on the next call.
            if (sheet == null) sheet = Resources.Load<StyleSheet>(UssResource);
            // The Contains check stops repeat calls from adding the sheet twice to one root.
            if (sheet != null && !root.styleSheets.Contains(sheet)) root.styleSheets.Add(sheet);
        }

        public static void ApplyBackground(VisualElement card, Width width)
        {
            card.AddToClassList("toast-card-bg");
            // Any width other than Compact or Wide gets the standard class.
            card.AddToClassList(width == Width.Compact ? "toast-card-bg--compact"
                : width == Width.Wide ? "toast-card-bg--wide" : "toast-card-bg--standard");
            ApplyAccent(card);
            UIToolkitBlurPlate.Attach(card);
        }

        public static void ApplyCloseIcon(VisualElement closeButton)
        {
            if (closeButton == null) return;
            closeButton.AddToClassList("toast-close-icon");
        }

        public static void ApplyAccent(VisualElement card)
        {
            // The named child marks a card as already done, so repeat calls add no second bar.
            if (card == null || card.Q(name: "toast-card-accent") != null) return;
            var bar = new VisualElement { name = "toast-card-accent" };
            bar.AddToClassList("toast-card-accent");
            bar.pickingMode = PickingMode.Ignore;
            bar.style.position = Position.Absolute;
            bar.style.left = 0;
            bar.style.top = 0;
            // An absolute 5-pixel strip along the left edge, running from the top to 30% above the
            // bottom; ignoring picking lets clicks reach the card.
            bar.style.bottom = Length.Percent(30);
            bar.style.width = 5;
            bar.style.opacity = 1f;
            card.Add(bar);
        }
    }
}
