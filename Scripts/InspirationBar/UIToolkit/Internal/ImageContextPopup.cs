/*
 * Shows a single small popup with Replace and Remove actions beneath an anchor element. The popup
 * is built from the UXML template when one is set, or from a plain styled row otherwise. Show
 * first dismisses any open popup, then adds the new one to the root returned by the resolver. Each
 * button is wired so a click closes the popup before its handler runs, and the popup is positioned
 * once layout has run. A click anywhere on the root also dismisses it, and Dismiss unregisters
 * that root handler so it does not pile up across repeated shows.
 */
using System;
using UI.NewUI.Blur;
using UnityEngine;
using UnityEngine.UIElements;

namespace InspirationBar.UIToolkit.Internal
{
    internal class ImageContextPopup
    {
        private readonly VisualTreeAsset template;
        private readonly Func<VisualElement> rootResolver;
        /// <summary>
        /// The popup currently on screen, or null; at most one exists because Show always calls
        /// Dismiss first.
        /// </summary>
        private VisualElement active;

        public ImageContextPopup(VisualTreeAsset template, Func<VisualElement> rootResolver)
        {
            this.template = template;
            this.rootResolver = rootResolver;
        }

        public void Show(VisualElement anchor, Action onRemove, Action onReplace)
        {
            Dismiss();

            var root = rootResolver();
            if (root == null) return;

            var popup = BuildPopup();
            popup.style.position = Position.Absolute;

            // Blur-behind plate for the popup.
            UIToolkitBlurPlate.Attach(popup, -100, 0f);

            var replaceBtn = popup.Q<VisualElement>("replace-btn");
            var removeBtn = popup.Q<VisualElement>("remove-btn");

            WireButton(replaceBtn, onReplace);
            WireButton(removeBtn, onRemove);

            root.Add(popup);
            active = popup;

            // Deferred to a scheduled callback because the anchor's worldBound and the popup's
            // resolved width are only valid after layout. The popup is centred on the anchor and
            // placed 8 pixels below its bottom edge; for example, an anchor centred at x 500 with
            // a popup 120 wide gives left 440 in root coordinates.
            popup.schedule.Execute(() =>
            {
                var worldAnchor = anchor.worldBound;
                var local = root.WorldToLocal(new Vector2(worldAnchor.center.x, worldAnchor.yMax + 8f));
                popup.style.left = local.x - popup.resolvedStyle.width / 2f;
                popup.style.top = local.y;
            });

            // Button clicks stop propagation, so this root handler sees only clicks outside the
            // buttons.
            root.RegisterCallback<ClickEvent>(OnOutsideClick);
        }

        public void Dismiss()
        {
            active?.RemoveFromHierarchy();
            active = null;
            var root = rootResolver();
            root?.UnregisterCallback<ClickEvent>(OnOutsideClick);
        }

        private VisualElement BuildPopup()
        {
            if (template != null)
            {
                var instance = template.Instantiate();
                UI.ButtonFX.ButtonFXUtil.RegisterAll(instance, null);
                var inner = instance.Q<VisualElement>("popup-root");
                // Falls back to the whole instantiated tree when the template has no element named
                // popup-root.
                return inner ?? (VisualElement)instance;
            }

            var fallback = new VisualElement();
            fallback.style.flexDirection = FlexDirection.Row;
            fallback.style.backgroundColor = new Color(0.086f, 0.09f, 0.263f);
            fallback.style.borderTopLeftRadius = fallback.style.borderTopRightRadius =
                fallback.style.borderBottomLeftRadius = fallback.style.borderBottomRightRadius = 22;
            fallback.style.paddingTop = fallback.style.paddingBottom =
                fallback.style.paddingLeft = fallback.style.paddingRight = 8;
            fallback.style.alignItems = Align.Center;
            return fallback;
        }

        private void WireButton(VisualElement button, Action handler)
        {
            if (button == null)
                return;

            // A missing handler hides its button instead of leaving it clickable with no action.
            if (handler == null)
            {
                button.style.display = DisplayStyle.None;
                return;
            }

            button.style.display = DisplayStyle.Flex;
            button.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                Dismiss();
                handler();
            });

            button.RegisterCallback<PointerEnterEvent>(_ => button.style.opacity = 0.85f);
            button.RegisterCallback<PointerLeaveEvent>(_ => button.style.opacity = 1f);
        }

        private void OnOutsideClick(ClickEvent _)
        {
            Dismiss();
        }
    }
}
