/*
 * Paints a horizontal gradient onto a UI element's background, stretched to fill the element in
 * both directions. The 128x1 texture is built on the first call and cached in a static field, so
 * every element shares one texture.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UIElement = UnityEngine.UIElements.VisualElement;

namespace UI.NewUI.Profile {
    /// <summary>The horizontal blue/cyan accent gradient (cyan at the centre, blue at the edges) that underlines section headers and the panel titlebar.</summary>
    public static class ProfileAccentUnderline {
        private static Texture2D gradient;

        public static void Apply(UIElement el) {
            if (el == null)
                return;
            el.style.backgroundImage = new StyleBackground(Gradient());
            el.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(
                UnityEngine.UIElements.Length.Percent(100), UnityEngine.UIElements.Length.Percent(100)));
        }

        private static Texture2D Gradient() {
            if (gradient != null)
                return gradient;
            var blue = new Color32(61, 137, 231, 255);
            var cyan = new Color32(72, 241, 255, 255);
            gradient = new Texture2D(128, 1, TextureFormat.RGBA32, false) {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave,
                name = "ProfileAccentUnderlineGradient"
            };
            for (var x = 0; x < gradient.width; x++) {
                // t is the distance from the centre, scaled to 0..1: x=0 gives 1 (blue), x=63
                // gives about 0.008 (nearly cyan), x=127 gives 1 again.
                var t = Mathf.Abs(x / (float)(gradient.width - 1) - 0.5f) * 2f;
                gradient.SetPixel(x, 0, Color.Lerp(cyan, blue, t));
            }
            // The texture becomes unreadable after this, so SetPixel can't run on it again; the
            // cache check above keeps the build to one time.
            gradient.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return gradient;
        }
    }
}
