using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Toolkit
{
    /// <summary>
    /// Keeps a UI Toolkit element clear of the screen's unsafe edges (notches, rounded corners): the safe-area
    /// insets are added to the element's own margins, and re-applied when the safe area changes (rotation).
    /// </summary>
    public static class SafeAreaUIToolkit
    {
        /// <param name="checkIntervalSeconds">How often the safe area is checked for a change.</param>
        public static void Monitor(VisualElement element, float checkIntervalSeconds)
        {
            if (element == null) return;

            float baseLeft = element.style.marginLeft.value.value;
            float baseRight = element.style.marginRight.value.value;
            float baseTop = element.style.marginTop.value.value;
            float baseBottom = element.style.marginBottom.value.value;
            Rect lastSafeArea = default;
            Vector2Int lastScreen = default;

            void Apply()
            {
                Rect safe = Screen.safeArea;
                var screen = new Vector2Int(Screen.width, Screen.height);
                if (safe == lastSafeArea && screen == lastScreen) return;
                lastSafeArea = safe;
                lastScreen = screen;

                // Insets are in screen pixels; the panel may be scaled to its reference resolution.
                float panelWidth = element.panel?.visualTree.layout.width ?? float.NaN;
                float scale = screen.x > 0 && panelWidth > 0 ? panelWidth / screen.x : 1f;

                element.style.marginLeft = baseLeft + safe.x * scale;
                element.style.marginRight = baseRight + (screen.x - safe.xMax) * scale;
                element.style.marginBottom = baseBottom + safe.y * scale;
                element.style.marginTop = baseTop + (screen.y - safe.yMax) * scale;
            }

            Apply();
            element.schedule.Execute(Apply).Every((long)(Mathf.Max(0.05f, checkIntervalSeconds) * 1000f));
        }
    }
}
