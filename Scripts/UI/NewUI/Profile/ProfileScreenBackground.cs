using UnityEngine;
using UnityEngine.UI;
using UIElement = UnityEngine.UIElements.VisualElement;
using StyleBackground = UnityEngine.UIElements.StyleBackground;
using StyleBackgroundSize = UnityEngine.UIElements.StyleBackgroundSize;
using BackgroundSize = UnityEngine.UIElements.BackgroundSize;

namespace UI.NewUI.Profile {
    /// <summary>
    /// Fullscreen backdrop for the profile menu — the shared navy-to-indigo gradient. Image variant for
    /// when the profile ships as a stacked sub-panel of a wider menu (the existing uGUI panel renderer), in which case a
    /// full-bleed UIElements root couldn't draw outside its own card.
    /// </summary>
    public static class ProfileScreenBackground {
        private static Texture2D gradient;

        public static void Apply(UIElement el) {
            if (el == null)
                return;
            // Stretch: the builder's default scaleToFit letterboxes the 1x128 strip into a small centered column.
            el.style.backgroundImage = new StyleBackground(Gradient());
            el.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(
                UnityEngine.UIElements.Length.Percent(100), UnityEngine.UIElements.Length.Percent(100)));
        }

        private static Texture2D Gradient() {
            if (gradient != null)
                return gradient;
            var ncBlue = new Color32(10, 9, 54, 255);
            var surfaceBlue = new Color32(28, 33, 98, 255);
            gradient = new Texture2D(1, 128, TextureFormat.RGBA32, false) {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave,
                name = "ProfileScreenGradient"
            };
            for (var y = 0; y < gradient.height; y++)
                gradient.SetPixel(0, y, Color.Lerp(surfaceBlue, ncBlue, y / (float)(gradient.height - 1)));
            // makeNoLongerReadable frees the CPU copy. The cached texture can no longer be edited
            // with SetPixel afterwards.
            gradient.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return gradient;
        }

        public static void Apply(Image img) {
            if (img == null)
                return;
            var tex = Gradient();
            // Only rebuild the sprite when the Image doesn't already show the cached gradient.
            if (img.sprite == null || img.sprite.texture != tex)
                img.sprite = Sprite.Create(tex, new Rect(0, 0, 1, tex.height), new Vector2(0.5f, 0.5f), 100f);
            img.type = Image.Type.Simple;
            img.preserveAspect = false;
            img.color = Color.white;
        }
    }
}
