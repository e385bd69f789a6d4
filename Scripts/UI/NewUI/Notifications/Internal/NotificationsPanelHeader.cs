using UnityEngine;
using UnityEngine.UIElements;

namespace UI.NewUI.Notifications.Internal
{
    /// <summary>
    /// Inline geometry for the notifications header band, title block and close button,
    /// with separate desktop and mobile layouts.
    /// </summary>
    internal static class NotificationsPanelHeader
    {
        /// <summary>
        /// This constant is unused; the mobile band's lift is the literal -100 top offset in
        /// ApplyBand.
        /// </summary>
        private const float MobileBandUpNudge = 180f;

        /// <summary>Horizontal bleed of the mobile band beyond the card on each side.</summary>
        private const float MobileBandHorizontalBleed = 220f;

        public static void Apply(VisualElement card, bool isMobile)
        {
            bool desktop = !isMobile;

            ApplyBand(card.Q<VisualElement>("notif-header-notch"), desktop);
            ApplyTitle(card.Q<VisualElement>("notif-title-block"), desktop);
            ApplyClose(card.Q<VisualElement>("notif-close"), desktop);

            // The header is made transparent to clicks so taps fall through to the elements under
            // it; the close button must be brought to the front to stay clickable.
            var header = card.Q<VisualElement>("notif-header");
            if (header != null)
            {
                header.pickingMode = PickingMode.Ignore;
                // The minimum heights match the band heights, 188 on desktop, and keep content
                // below the title area.
                header.style.minHeight = desktop ? 188f : 200f;
            }
        }

        private static void ApplyBand(VisualElement notch, bool desktop)
        {
            if (notch == null) return;
            notch.style.position = Position.Absolute;
            if (desktop)
            {
                // Centred horizontally on the card, wider than the card itself.
                notch.style.top = 0f;
                notch.style.left = Length.Percent(50);
                notch.style.right = StyleKeyword.Auto;
                // Setting left to 50% and translating by -50% centres the 1950-wide band whatever
                // the card's width.
                notch.style.translate = new Translate(Length.Percent(-50), 0f);
                notch.style.width = 1950f;
                notch.style.height = 188f;
                return;
            }

            // Mobile band is lifted above the card and bleeds past both edges.
            notch.style.top = -100f;
            notch.style.left = -MobileBandHorizontalBleed;
            notch.style.right = -MobileBandHorizontalBleed;
            // Width is set to Auto so the negative left and right offsets set the size: the card
            // width plus 2 × 220.
            notch.style.width = StyleKeyword.Auto;
            notch.style.height = 300f;
            // Clears any translate left over from the desktop layout when the same element is
            // restyled.
            notch.style.translate = new Translate(0f, 0f);
        }

        /// <summary>
        /// The title block spans the header and is vertically centred on its top offset.
        /// </summary>
        private static void ApplyTitle(VisualElement titleBlock, bool desktop)
        {
            if (titleBlock == null) return;
            titleBlock.style.position = Position.Absolute;
            titleBlock.style.left = 0f;
            titleBlock.style.right = 0f;
            // The -50% translate centres the block vertically on the top value, 38 on desktop and
            // 108 on mobile.
            titleBlock.style.translate = new Translate(0f, Length.Percent(-50));
            titleBlock.style.top = desktop ? 38f : 108f;

            // Looks first for a label with the "notif-title" class and otherwise takes the first
            // label in the block.
            var title = titleBlock.Q<Label>(null, "notif-title") ?? titleBlock.Q<Label>();
            if (title == null) return;
            title.style.fontSize = desktop ? 22f : 28f;
            title.style.unityFontStyleAndWeight = FontStyle.Bold;
        }

        /// <summary>
        /// Desktop pins a 36 pt button in the top-right corner; mobile uses a 48 pt square
        /// centred on the title line, 32 pt from the right edge.
        /// </summary>
        private static void ApplyClose(VisualElement close, bool desktop)
        {
            if (close == null) return;
            close.style.position = Position.Absolute;
            if (desktop)
            {
                close.style.top = 12f;
                close.style.right = 12f;
                close.style.width = 36f;
                close.style.height = 36f;
                return;
            }

            float size = 48f;
            // 108 − 24 = 84, which centres the 48 button on the mobile title line at 108; both
            // values must change together.
            close.style.top = 108f - size * 0.5f;
            close.style.right = 32f;
            close.style.width = size;
            close.style.height = size;
        }
    }
}
