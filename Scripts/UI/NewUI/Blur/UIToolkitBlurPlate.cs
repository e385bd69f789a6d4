/*
 * Keeps one blur plate per attached UI Toolkit element in a static dictionary. Each PlateState
 * builds a screen-space overlay Canvas holding a TranslucentImage. Every 16 ms it creates the
 * canvas if absent and copies the element's world bounds, scaled from panel units to screen
 * pixels, onto the image's RectTransform. The plate is created only once the element has a panel,
 * and detaching destroys the canvas and drops the dictionary entry. Attach and AttachPopup differ
 * only in style preset, padding and fallback sorting order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LeTai.Asset.TranslucentImage;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;

namespace UI.NewUI.Blur
{
    /// <summary>
    /// Mirrors a UI Toolkit element's screen bounds onto a synthetic Unity UI Image so
    /// TranslucentImage's blur/tint renders behind it. Pass a custom padding to inflate
    /// the mirror past the element's bounds.
    /// </summary>
    public static class UIToolkitBlurPlate
    {
        private const int FallbackSortingOrder = -100;
        private const int PopupFallbackSortingOrder = 199;
        /// <summary>
        /// Added to the owning UIDocument's sorting order: default plates sit 100 below it, and
        /// popup plates sit directly beneath it.
        /// </summary>
        private const int DefaultSortingOffset = -100;
        private const int PopupSortingOffset = -1;
        /// <summary>
        /// The mask texture is 64×64 pixels with 22-pixel rounded corners, which also serve as the
        /// nine-slice borders.
        /// </summary>
        private const int MaskSize = 64;
        private const int MaskRadius = 22;

        private readonly struct PlateStyle
        {
            public readonly Color Color;
            public readonly float ForegroundOpacity;
            public readonly float Brightness;
            public readonly float Flatten;
            public readonly float Vibrancy;
            public readonly int SortingOffset;

            public PlateStyle(Color color, float foregroundOpacity, float brightness, float flatten, float vibrancy, int sortingOffset)
            {
                Color = color;
                ForegroundOpacity = foregroundOpacity;
                Brightness = brightness;
                Flatten = flatten;
                Vibrancy = vibrancy;
                SortingOffset = sortingOffset;
            }
        }

        private static readonly Dictionary<VisualElement, PlateState> states =
            new Dictionary<VisualElement, PlateState>();

        private static readonly PlateStyle DefaultStyle = new PlateStyle(
            new Color(0.020f, 0.050f, 0.220f, 0.78f),
            foregroundOpacity: 0.46f,
            brightness: -0.18f, flatten: 0.16f, vibrancy: 1.12f,
            sortingOffset: DefaultSortingOffset);
        /// <summary>
        /// Popup preset: a slightly less opaque tint, a weaker foreground, lower brightness and
        /// higher vibrancy than the default.
        /// </summary>
        private static readonly PlateStyle PopupStyle = new PlateStyle(
            new Color(0.020f, 0.050f, 0.220f, 0.70f),
            foregroundOpacity: 0.28f,
            brightness: -0.24f, flatten: 0.10f, vibrancy: 1.18f,
            sortingOffset: PopupSortingOffset);

        public static void Attach(VisualElement target, int fallbackSortingOrder = FallbackSortingOrder, float padding = 0f)
        {
            if (target == null) return;
            // A second Attach or AttachPopup on the same element is ignored, keeping the first
            // style and padding until the element detaches.
            if (states.ContainsKey(target)) return;

            // Negative padding is clamped to zero, so the plate can grow past the element but
            // never shrink inside it.
            states[target] = new PlateState(target, fallbackSortingOrder, Mathf.Max(0f, padding), DefaultStyle);
        }

        public static void AttachPopup(VisualElement target)
        {
            if (target == null) return;
            if (states.ContainsKey(target)) return;

            states[target] = new PlateState(target, PopupFallbackSortingOrder, 0f, PopupStyle);
        }

        // Alpha mask for the TranslucentImage so no source pixel bleeds outside the plate.
        private static Sprite CornerMask()
        {
            // Built once and cached in a static field, so every plate shares the same sprite.
            if (cornerMask != null) return cornerMask;

            const int size = MaskSize;
            const int radius = MaskRadius;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            // Only the top-right and bottom-left corners are rounded; the other two stay square.
            // Circle centres sit 21.5 from the edges so distances are measured from pixel centres,
            // and pixels farther than 21.5 from the corner centre become transparent.
            var center = new Vector2(radius - 0.5f, radius - 0.5f);
            var span = new Vector2(size - radius - 0.5f, size - radius - 0.5f);
            const float r = radius - 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    var p = new Vector2(x, y);
                    bool outside =
                        (x >= size - radius && y >= size - radius && Vector2.Distance(p, span) > r) // top-right
                     || (x < radius && y < radius && Vector2.Distance(p, center) > r); // bottom-left
                    tex.SetPixel(x, y, outside ? Color.clear : Color.white);
                }
            }
            // Uploads without mipmaps and releases the CPU-side copy, so the pixels cannot be read
            // or edited afterwards.
            tex.Apply(false, true);
            cornerMask = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size, 0, SpriteMeshType.FullRect,
                new Vector4(radius, radius, radius, radius));
            return cornerMask;
        }
        private static Sprite cornerMask;

        private class PlateState
        {
            private readonly VisualElement target;
            private readonly int fallbackSortingOrder;
            private readonly float padding;
            private readonly PlateStyle style;

            private GameObject canvasGo;
            private GameObject panelGo;
            private RectTransform blurRect;
            private IVisualElementScheduledItem updater;

            public PlateState(VisualElement target, int fallbackSortingOrder, float padding, PlateStyle style)
            {
                this.target = target;
                this.fallbackSortingOrder = fallbackSortingOrder;
                this.padding = padding;
                this.style = style;

                target.RegisterCallback<AttachToPanelEvent>(OnAttach);
                target.RegisterCallback<DetachFromPanelEvent>(OnDetach);
                // Polling both creates the plate once a panel appears and tracks later bounds
                // changes; it stops only in Dispose.
                updater = target.schedule.Execute(() =>
                {
                    EnsurePlate();
                    UpdatePlate();
                }).Every(16);

                EnsurePlate();
            }

            private void OnAttach(AttachToPanelEvent _)
            {
                EnsurePlate();
            }

            private void OnDetach(DetachFromPanelEvent _)
            {
                // Once the element is detached, its dictionary entry is gone, so reattaching the
                // element gives no plate unless Attach is called again.
                Dispose();
            }

            private void Dispose()
            {
                updater?.Pause();
                updater = null;

                target.UnregisterCallback<AttachToPanelEvent>(OnAttach);
                target.UnregisterCallback<DetachFromPanelEvent>(OnDetach);

                if (canvasGo != null)
                {
                    GameObject.Destroy(canvasGo);
                }

                canvasGo = null;
                panelGo = null;
                blurRect = null;
                states.Remove(target);
            }

            private void EnsurePlate()
            {
                // This runs on every tick, so the early exit keeps each state to one canvas and
                // waits until the element is in a panel.
                if (canvasGo != null || target.panel == null)
                {
                    return;
                }

                canvasGo = new GameObject("UIToolkitBlurPlate");
                var canvas = canvasGo.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.overrideSorting = true;
                canvas.sortingOrder = ResolveSortingOrder();

                panelGo = new GameObject("BlurPanel");
                panelGo.transform.SetParent(canvasGo.transform, false);
                blurRect = panelGo.AddComponent<RectTransform>();
                // A top-left anchor and pivot let UpdatePlate position the plate by the element's
                // top-left corner, with y negated because UI Toolkit coordinates grow downward.
                blurRect.anchorMin = new Vector2(0f, 1f);
                blurRect.anchorMax = new Vector2(0f, 1f);
                blurRect.pivot = new Vector2(0f, 1f);

                var blurImage = panelGo.AddComponent<TranslucentImage>();
                blurImage.sprite = UIToolkitBlurPlate.CornerMask();
                blurImage.type = UnityEngine.UI.Image.Type.Sliced;
                blurImage.color = style.Color;
                blurImage.foregroundOpacity = style.ForegroundOpacity;
                blurImage.brightness = style.Brightness;
                blurImage.flatten = style.Flatten;
                blurImage.vibrancy = style.Vibrancy;
                blurImage.source = TranslucentImageManager.GetCurrentSource();
                // Not a raycast target, so the plate never intercepts pointer input meant for the
                // element.
                blurImage.raycastTarget = false;
                blurImage.maskable = true;

                panelGo.AddComponent<TranslucentImageAutoSource>();
                UpdatePlate();
            }

            private int ResolveSortingOrder()
            {
                // Resolved once, when the plate is created, so a later change to the UIDocument's
                // order does not move an existing plate. For example, a UIDocument at order 300
                // gives default plates 200 and popup plates 299.
                var document = UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                    .FirstOrDefault(doc => doc != null && doc.rootVisualElement?.panel == target.panel);

                if (document != null)
                {
                    return Mathf.RoundToInt(document.sortingOrder) + style.SortingOffset;
                }

                return fallbackSortingOrder;
            }

            private void UpdatePlate()
            {
                if (target.panel == null || blurRect == null || panelGo == null)
                {
                    return;
                }

                var panelBounds = target.panel.visualTree.worldBound;
                var bounds = target.worldBound;
                bool visible = target.resolvedStyle.display != DisplayStyle.None &&
                               panelBounds.width > 0f && panelBounds.height > 0f &&
                               bounds.width > 0f && bounds.height > 0f;

                // Only the child is toggled; the canvas stays alive while the element is hidden or
                // has zero size.
                panelGo.SetActive(visible);
                if (!visible)
                {
                    return;
                }

                // Example: a panel of 1920×1080 on a 3840×2160 screen gives a scale of 2. An
                // element at (100, 50) sized 300×200 with padding 8 then becomes left 192, top 92,
                // width 616 and height 416.
                var scaleX = Screen.width / panelBounds.width;
                var scaleY = Screen.height / panelBounds.height;
                var left = (bounds.xMin - panelBounds.xMin) * scaleX - padding;
                var top = (bounds.yMin - panelBounds.yMin) * scaleY - padding;
                var w = bounds.width * scaleX + padding * 2f;
                var h = bounds.height * scaleY + padding * 2f;

                blurRect.anchoredPosition = new Vector2(left, -top);
                blurRect.sizeDelta = new Vector2(w, h);
            }
        }
    }
}
