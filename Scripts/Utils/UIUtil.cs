/*
 * Helpers for Unity UI that test the pointer against the screen and UI raycasters, fit images to
 * their textures' aspect ratios, and convert between screen points and canvas or rect positions.
 * The conversions look up the root canvas and pass a null camera for Screen Space Overlay, or the
 * canvas's world camera otherwise, as RectTransformUtility expects.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Utils
{
    public static class UIUtil
    {
        public static bool IsMouseOutsideScreen()
        {
            // A pointer position that can't be read counts as outside the screen.
            if (!InputUtils.TryGetPointerPosition(out var mousePos))
            {
                return true;
            }
            // Bounds are inclusive, so x equal to Screen.width still counts as inside.
            return mousePos.x < 0 || mousePos.x > Screen.width || mousePos.y < 0 || mousePos.y > Screen.height;
        }

        public static bool IsOverUI()
        {
            if (EventSystem.current == null)
                return false;

            // Only a pressed pointer counts, so hovering over UI without a press returns false.
            if (!InputUtils.GetPointerInput(out var mousePosition, out var isPressed) || !isPressed)
                return false;

            var pointerData = new PointerEventData(EventSystem.current) { position = mousePosition };

            var results = new System.Collections.Generic.List<RaycastResult>();
            EventSystem.current.RaycastAll(pointerData, results);

            // Only hits from uGUI GraphicRaycaster or UI Toolkit PanelRaycaster count, and physics
            // raycaster hits on world objects are ignored.
            return results.Any(r => r.module is GraphicRaycaster || r.module is UnityEngine.UIElements.PanelRaycaster);
        }

        public static AspectRatioFitter SetupAspectRatioFitter(Image image, Texture2D texture)
        {
            var fitter = image.GetComponent<AspectRatioFitter>();
            if (fitter == null)
            {
                fitter = image.gameObject.AddComponent<AspectRatioFitter>();
            }

            fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            // Width over height, so 1920x1080 gives about 1.778. The float cast avoids integer
            // division.
            fitter.aspectRatio = texture.width / (float)texture.height;
            return fitter;
        }

        public static void SetupImageWithTexture(Image image, Texture2D texture)
        {
            // The sprite covers the whole texture with a centred pivot, and the fitter then keeps
            // the image at the texture's proportions.
            image.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            SetupAspectRatioFitter(image, texture);
        }

        public static AspectRatioFitter FitToNaturalAspect(
            this RawImage rawImage,
            AspectRatioFitter.AspectMode mode = AspectRatioFitter.AspectMode.FitInParent)
        {
            // With no texture, no fitter is added and null is returned, so callers must check the
            // result.
            if (rawImage.texture == null)
                return null;

            var fitter = rawImage.gameObject.GetOrAddComponent<AspectRatioFitter>();
            fitter.aspectMode = mode;
            fitter.aspectRatio = (float)rawImage.texture.width / rawImage.texture.height;
            return fitter;
        }


        public static void SetPositionFromScreen(this RectTransform rectTransform, Vector2 screenPos)
        {
            var canvas = rectTransform.GetComponentInParent<Canvas>().rootCanvas;
            // The point is computed in the root canvas's local space and assigned to this rect's
            // localPosition.
            rectTransform.localPosition = canvas.ScreenToCanvasPosition(screenPos);
        }

        public static Vector2 GetTopCenterScreen(this RectTransform rectTransform)
        {
            return rectTransform.GetScreenPositionAt(0.5f, 1f);
        }

        public static Vector2 GetScreenPositionAt(this RectTransform rectTransform, float normalizedX, float normalizedY)
        {
            var canvas = rectTransform.GetComponentInParent<Canvas>()?.rootCanvas;
            // If no canvas is found, camera stays null, the same value used for overlay canvases.
            var camera = canvas?.renderMode is RenderMode.ScreenSpaceOverlay ? null : canvas?.worldCamera;

            // Let Unity compute world corners (handles scale + rotation correctly)
            var corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);
            // corners: 0=bottom-left, 1=top-left, 2=top-right, 3=bottom-right

            // Interpolate between bottom-left and top-right
            var worldPoint = new Vector3(
                Mathf.Lerp(corners[0].x, corners[3].x, normalizedX),
                Mathf.Lerp(corners[0].y, corners[1].y, normalizedY),
                0);

            return RectTransformUtility.WorldToScreenPoint(camera, worldPoint);
        }

        public static Vector2 ScreenToCanvasPosition(this Canvas canvas, Vector2 screenPos)
        {
            var root = canvas.rootCanvas;
            var camera = root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera;
            // Maps the screen point into the root RectTransform's local space, whose origin is its
            // pivot.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                root.GetComponent<RectTransform>(),
                screenPos,
                camera,
                out var localPoint
            );
            return localPoint;
        }

        public static float GetViewportTopY(this RectTransform rect, float margin = 0, float fallback = .33f)
        {
            // A null rect returns fallback without applying margin.
            if (rect == null) return fallback;
            // Top-centre screen height as a fraction of Screen.height, plus margin, clamped to
            // 0..1. For example, a top at 720 on a 1080 screen with margin 0.05 gives about 0.717.
            return Mathf.Clamp01((rect.GetTopCenterScreen().y / Screen.height) + margin);
        }
    }
}
