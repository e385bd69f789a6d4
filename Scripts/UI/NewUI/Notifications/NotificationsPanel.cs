/*
 * Builds a modal notifications overlay over a host element: a full-screen dimmed backdrop holding
 * a card, either cloned from a UXML resource or built in code when that resource does not load.
 * Show puts navigation into overlay mode, acquires the blur for the overlay, attaches the card,
 * then starts two un-awaited tasks: filling the list with notifications grouped by local day, and
 * marking notifications seen. The backdrop, close button and row callbacks all dismiss through
 * CloseOverlay, which undoes the overlay mode and blur before detaching. Clicks inside the card
 * stop propagation, so only clicks outside it reach the backdrop handler.
 */
using System;
using System.Collections.Generic;
using Backend;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UI.Dialogs.Internal;
using UI.NewUI.DreamScoreToast.Internal;
using UI.NewUI.Profile;
using UI.NewUI.Notifications.Internal;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.NewUI.Notifications
{
    /// <summary>Native UI Toolkit notifications overlay.</summary>
    public static class NotificationsPanel
    {
        /// <summary>
        /// Resources path given without extension; when Load returns null, BuildCard falls back to
        /// the card built in code.
        /// </summary>
        private const string UxmlResource = "UI/Notifications/NotificationsPanel";

        private static readonly Color Backdrop = new Color(0f, 0f, 0f, 0.55f);
        /// <summary>
        /// CardBg and Accent are read only by BuildFallbackCard.
        /// </summary>
        private static readonly Color CardBg = new Color(20f / 255f, 20f / 255f, 40f / 255f, 0.98f);
        private static readonly Color Accent = new Color(160f / 255f, 140f / 255f, 230f / 255f, 0.55f);

        public static void Show(VisualElement host)
        {
            // With no host nothing is built, and overlay mode and blur are left untouched.
            if (host == null) return;

            var overlay = new VisualElement { name = "notifications-overlay" };
            overlay.AddToClassList("notif-overlay");
            overlay.style.position = Position.Absolute;
            // Absolute positioning with all four offsets at zero stretches the overlay over the
            // whole host, so a click anywhere outside the card hits the backdrop.
            overlay.style.left = overlay.style.right = overlay.style.top = overlay.style.bottom = 0;
            overlay.style.backgroundColor = Backdrop;
            overlay.style.alignItems = Align.Center;
            overlay.style.justifyContent = Justify.Center;

            overlay.RegisterCallback<ClickEvent>(_ => CloseOverlay(overlay));

            Singleton<NavigationUI>.Obj?.SetOverlayMode(true);
            // The blur is acquired with the overlay element, and CloseOverlay releases it with the
            // same element, so the two calls stay paired.
            Singleton<BlurBackdropController>.Obj?.Acquire(overlay);

            var isMobile = InputUtils.IsMobileOrSimulator;
            overlay.EnableInClassList("is-mobile", isMobile);
            overlay.EnableInClassList("is-desktop", !isMobile);

            // Besides the card, BuildCard hands back the list, the clear label and the row scale:
            // 1.70 on mobile and 1.53 on desktop for the UXML card, 1 for the fallback.
            VisualElement card = BuildCard(overlay, out ScrollView list, out Label clear, out float rowScale);
            overlay.Add(card);
            // The overlay must be attached before Populate resumes, because Populate treats a
            // missing parent as "already closed".
            host.Add(overlay);

            // Neither task is awaited, so Show returns at once and the list stays empty until the
            // fetch completes, while MarkSeen runs alongside it.
            Populate(list, clear, overlay, rowScale).Forget();
            SingletonNoMono<NotificationManager>.Obj.MarkSeen().Forget();
        }

        private static VisualElement BuildCard(
            VisualElement overlay,
            out ScrollView list,
            out Label clear,
            out float rowScale)
        {
            var tree = Resources.Load<VisualTreeAsset>(UxmlResource);
            if (tree != null)
            {
                // The scale multiplies row padding. On mobile, for example, vertical padding is 12
                // × 1.70 = 20.4 and horizontal padding is 18 × 1.70 = 30.6.
                rowScale = InputUtils.IsMobileOrSimulator ? 1.70f : 1.53f;

                var panel = new VisualElement();
                tree.CloneTree(panel);
                // If no element is named notif-card, the panel's content container is used, so
                // later queries still search the cloned tree.
                VisualElement card = panel.Q<VisualElement>("notif-card") ?? panel.contentContainer;

                // Swallow clicks inside the card so the backdrop dismiss handler stays external.
                card.RegisterCallback<ClickEvent>(e => e.StopPropagation());

                ProfileScreenBackground.Apply(card);
                ToastCardChrome.AttachStylesheet(card);
                bool hdMobile = InputUtils.IsMobileOrSimulator;
                card.EnableInClassList("is-mobile", hdMobile);
                card.EnableInClassList("is-desktop", !hdMobile);

                // Header geometry is applied before WireClose, which then brings the close element
                // to the front over the absolutely positioned header band.
                NotificationsPanelHeader.Apply(card, isMobile: hdMobile);

                WireClose(card, overlay);

                // Either query can return null; Populate and WireClear each return early in that
                // case.
                list = card.Q<ScrollView>("notif-list");
                clear = card.Q<Label>("notif-clear");
                WireClear(clear, list, overlay);
                return card;
            }

            rowScale = 1f;
            return BuildFallbackCard(overlay, out list, out clear);
        }

        /// <summary>Row padding scaled to the device.</summary>
        private static void ApplyPanelRowPadding(VisualElement row, float s)
        {
            row.style.paddingTop = row.style.paddingBottom = 12f * s;
            row.style.paddingLeft = row.style.paddingRight = 18f * s;
        }

        private static void WireClear(Label clear, ScrollView list, VisualElement overlay)
        {
            if (clear == null) return;

            // The list is emptied and the empty label shown at once, without waiting for the
            // ClearAll request to finish; the button then hides itself.
            clear.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                SingletonNoMono<NotificationManager>.Obj.ClearAll().Forget();
                list?.Clear();
                if (list != null)
                    list.Add(BuildEmpty());
                clear.AddToClassList("df-hidden");
            });
        }

        private static void WireClose(VisualElement card, VisualElement overlay)
        {
            var close = card.Q<VisualElement>("notif-close");
            if (close == null) return;
            // BringToFront makes the element the last child, so it draws above its siblings and
            // receives clicks before them.
            close.BringToFront();
            close.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                CloseOverlay(overlay);
            });
        }

        private static async UniTaskVoid Populate(ScrollView list, Label clear, VisualElement overlay, float rowScale)
        {
            if (list == null) return;

            var items = await SingletonNoMono<NotificationManager>.Obj.GetNotifications(30);
            // The fetch can finish after the user has closed the panel; CloseOverlay detaches the
            // overlay, so a null parent means the results are dropped.
            if (overlay.parent == null) return;

            // Clearing first leaves the list with only the empty label or the fetched rows.
            list.Clear();
            if (items.Count == 0)
            {
                list.Add(BuildEmpty());
                return;
            }

            // The clear button stays hidden until there is at least one notification.
            clear?.RemoveFromClassList("df-hidden");
            RenderGrouped(list, items, overlay, rowScale);
        }

        private static void RenderGrouped(
            ScrollView list,
            IReadOnlyList<NotificationDocument> items,
            VisualElement overlay,
            float rowScale)
        {
            // A header is emitted each time the day key changes, so same-day items must be
            // adjacent. Days A, A, B, A would give three headers: A, B, A.
            string lastGroup = null;
            bool first = true;
            foreach (var doc in items)
            {
                string group = DayKey(doc.createdUtc);
                if (group != lastGroup)
                {
                    lastGroup = group;
                    // Only the first header gets the --first modifier class.
                    list.Add(BuildGroupHeader(GroupLabel(doc.createdUtc), first));
                    first = false;
                }

                // Each row receives a callback that closes this overlay.
                VisualElement row = NotificationRow.Build(doc, () => CloseOverlay(overlay), rowScale);
                row.AddToClassList("notif-row");
                ApplyPanelRowPadding(row, rowScale);
                ToastCardChrome.ApplyAccent(row);
                list.Add(row);
            }
        }

        private static VisualElement BuildGroupHeader(string text, bool first)
        {
            var wrap = new VisualElement();
            wrap.AddToClassList("notif-group-header");
            if (first) wrap.AddToClassList("notif-group-header--first");
            var lbl = new Label(text);
            lbl.AddToClassList("notif-group-label");
            wrap.Add(lbl);
            return wrap;
        }

        private static Label BuildEmpty()
        {
            var empty = new Label("No notifications yet.");
            empty.AddToClassList("notif-empty");
            return empty;
        }

        private static string DayKey(DateTime utc)
        {
            // The grouping uses the device's local date, so an item stamped late in the UTC day
            // can fall on the next local day east of UTC.
            DateTime local = utc.ToLocalTime().Date;
            return local.ToString("yyyy-MM-dd");
        }

        private static string GroupLabel(DateTime utc)
        {
            DateTime day = utc.ToLocalTime().Date;
            DateTime today = DateTime.Now.Date;
            // The difference is counted in whole local days. 0 or a negative value (a future date)
            // gives "Today" and 1 gives "Yesterday". Older dates in the same year use the full
            // month name, for example "MMMM d"; dates in other years use the abbreviated month
            // plus the year.
            int diff = (today - day).Days;
            if (diff <= 0) return "Today";
            if (diff == 1) return "Yesterday";
            if (day.Year != today.Year) return day.ToString("MMM d, yyyy");
            return day.ToString("MMMM d");
        }

        private static VisualElement BuildFallbackCard(VisualElement overlay, out ScrollView list, out Label clear)
        {
            var card = new VisualElement { name = "notifications-card" };
            ToastCardChrome.AttachStylesheet(card);
            // The width is fixed at 440 but capped at 92% of the overlay, and the height is capped
            // at 80%, so the card shrinks on narrow screens.
            card.style.width = 440f;
            card.style.maxWidth = Length.Percent(92);
            card.style.maxHeight = Length.Percent(80);
            card.style.backgroundColor = CardBg;
            SetBorder(card, Accent, 1f, 14f);
            card.style.paddingTop = card.style.paddingBottom = 14f;
            card.style.paddingLeft = card.style.paddingRight = 16f;
            card.RegisterCallback<ClickEvent>(e => e.StopPropagation());

            var header = new VisualElement();
            header.style.flexDirection = FlexDirection.Row;
            header.style.justifyContent = Justify.SpaceBetween;
            header.style.alignItems = Align.Center;
            header.style.marginBottom = 10f;

            var title = new Label("Notifications");
            title.style.fontSize = 18f;
            title.style.unityFontStyleAndWeight = FontStyle.Bold;
            title.style.color = new Color(230f / 255f, 230f / 255f, 250f / 255f);

            var close = new VisualElement();
            close.AddToClassList("notif-close-x");
            close.style.width = 36f;
            close.style.height = 36f;
            close.style.opacity = 0.75f;
            // Unlike WireClose, this handler does not stop propagation. The click still bubbles
            // only as far as the card, whose handler stops it before the backdrop.
            close.RegisterCallback<ClickEvent>(_ => CloseOverlay(overlay));

            header.Add(title);
            header.Add(close);
            card.Add(header);

            list = new ScrollView(ScrollViewMode.Vertical) { name = "notif-list" };
            list.style.flexGrow = 1;
            card.Add(list);

            clear = new Label("Clear all") { name = "notif-clear" };
            clear.AddToClassList("df-fx");
            // The label starts hidden, as in the UXML card; Populate reveals it when items exist.
            clear.AddToClassList("df-hidden");
            clear.style.marginTop = 10f;
            clear.style.paddingTop = clear.style.paddingBottom = 8f;
            clear.style.unityTextAlign = TextAnchor.MiddleCenter;
            clear.style.fontSize = 13f;
            clear.style.color = new Color(190f / 255f, 190f / 255f, 220f / 255f);
            clear.style.backgroundColor = new Color(1f, 1f, 1f, 0.04f);
            SetBorderRadius(clear, 8f);
            WireClear(clear, list, overlay);
            card.Add(clear);
            return card;
        }

        private static void CloseOverlay(VisualElement overlay)
        {
            Singleton<NavigationUI>.Obj?.SetOverlayMode(false);
            Singleton<BlurBackdropController>.Obj?.Release(overlay);
            // Detaching clears the overlay's parent, which is the signal Populate checks after its
            // await.
            overlay.RemoveFromHierarchy();
        }

        private static void SetBorder(VisualElement el, Color color, float width, float radius)
        {
            // Chained assignment gives all four sides the same colour, and the next statement
            // gives them the same width.
            el.style.borderTopColor = el.style.borderBottomColor =
                el.style.borderLeftColor = el.style.borderRightColor = color;
            el.style.borderTopWidth = el.style.borderBottomWidth =
                el.style.borderLeftWidth = el.style.borderRightWidth = width;
            SetBorderRadius(el, radius);
        }

        private static void SetBorderRadius(VisualElement el, float r)
        {
            el.style.borderTopLeftRadius = el.style.borderTopRightRadius =
                el.style.borderBottomLeftRadius = el.style.borderBottomRightRadius = r;
        }
    }
}
