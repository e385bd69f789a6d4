using UnityEngine;
using UnityEngine.UI;

namespace Utils
{
    public static class MouseUtils
    {

        /// <summary>
        /// Ensures the GameObject has all necessary components for mouse interactions
        /// </summary>
        public static void EnsureMouseInteractionComponents(GameObject obj)
        {
            // Check if we have any graphic component that can receive raycasts
            // This could be Image, Text, RawImage, or any custom graphic
            if (obj.GetComponent<Graphic>() == null)
            {
                // Add an Image component - the most common choice for UI
                Image images = obj.AddComponent<Image>();

                // Make it fully transparent but still raycast-enabled
                images.color = new Color(0, 0, 0, 0);
                images.raycastTarget = true; // This makes it receive mouse events
            }

            // Ensure we have a CanvasRenderer (required for UI graphics)
            if (obj.GetComponent<CanvasRenderer>() == null)
            {
                obj.AddComponent<CanvasRenderer>();
            }

            // Ensure RectTransform exists (implicit requirement for most UI components)
            if (obj.GetComponent<RectTransform>() == null && obj.GetComponent<Transform>() != null)
            {
                // If it's not already a RectTransform, make it one
                if (obj.GetComponent<RectTransform>() == null)
                {
                    // AddComponent<RectTransform> swaps out an ordinary Transform; the default
                    // size is 100 by 100.
                    RectTransform rectTransform = obj.AddComponent<RectTransform>();
                    // Set reasonable defaults
                    rectTransform.anchoredPosition = Vector2.zero;
                    rectTransform.sizeDelta = Vector2.one * 100; // Default size
                }
            }
        }



        /// <summary>
        /// Objects with a RectTransform are tested as UI rectangles, all others by renderer bounds.
        /// A null camera falls back to Camera.main.
        /// </summary>
        public static bool IsMouseOverObject(Vector3 mousePosition, GameObject target, Camera camera = null)
        {
            if (target == null) return false;
            camera = camera ?? Camera.main;

            // Method 1: Using RectTransform (for UI elements)
            RectTransform rectTransform = target.GetComponent<RectTransform>();
            if (rectTransform != null)
            {
                Canvas canvas = rectTransform.GetComponentInParent<Canvas>();
                if (canvas != null)
                {
                    switch (canvas.renderMode)
                    {
                        case RenderMode.ScreenSpaceOverlay:
                            // Overlay canvases are tested with no camera, since their screen space
                            // has no projection.
                            return RectTransformUtility.RectangleContainsScreenPoint(rectTransform, mousePosition, null);
                        case RenderMode.ScreenSpaceCamera:
                            // A missing or destroyed worldCamera makes the canvas render as overlay,
                            // so it is then tested with no camera.
                            Camera camToUse = canvas.worldCamera != null ? canvas.worldCamera : null;
                            return RectTransformUtility.RectangleContainsScreenPoint(rectTransform, mousePosition, camToUse);
                        case RenderMode.WorldSpace:
                            return RectTransformUtility.RectangleContainsScreenPoint(rectTransform, mousePosition, camera);
                    }
                }
                return RectTransformUtility.RectangleContainsScreenPoint(rectTransform, mousePosition, camera);
            }
            return IsMouseOverRenderer(mousePosition, target, camera);
        }

        /// <summary>
        /// Uses only the first Renderer that is active, projecting two opposite corners of its
        /// world bounds. That box is only approximate under rotation, and points behind the camera
        /// give unreliable results.
        /// </summary>
        public static bool IsMouseOverRenderer(Vector3 mousePosition, GameObject target, Camera camera)
        {
            if (target == null || camera == null) return false;
            Renderer targetRenderer = target.GetComponentInChildren<Renderer>();
            if (targetRenderer == null) return false;

            Bounds bounds = targetRenderer.bounds;
            Vector3 screenMin = camera.WorldToScreenPoint(bounds.min);
            Vector3 screenMax = camera.WorldToScreenPoint(bounds.max);

            float left = Mathf.Min(screenMin.x, screenMax.x);
            float right = Mathf.Max(screenMin.x, screenMax.x);
            float bottom = Mathf.Min(screenMin.y, screenMax.y);
            float top = Mathf.Max(screenMin.y, screenMax.y);

            return mousePosition.x >= left && mousePosition.x <= right &&
                   mousePosition.y >= bottom && mousePosition.y <= top;
        }
    }
}
