/*
 * Fits a header box to its text: Show activates the object, sets the text and resizes it, while
 * Hide deactivates it. Width is the text's one-line width, capped at the parent's width minus
 * edgeOffset; height is the wrapped text height at that width.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerSpeech.Internal
{
    public class HeaderController : MonoBehaviour
    {
        [SerializeField]
        private TMP_Text headerText;

        [SerializeField]
        private RectTransform rectTransform;

        [SerializeField]
        private RectTransform parentRectTransform;

        [SerializeField]
        private float edgeOffset = 100f;

        private void UpdateSize()
        {
            var text = headerText.text;
            var textWidthLimit = parentRectTransform.rect.width - edgeOffset;

            // With a parent 800 wide and edgeOffset 100, text wanting 900 gets 700 and wraps.
            var headerWidth = Mathf.Min(headerText.GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity).x, textWidthLimit);
            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, headerWidth);
            headerText.ForceMeshUpdate();

            // Measured at the final width so that wrapped lines count toward the height.
            var headerHeight = headerText.GetPreferredValues(text, headerWidth, float.PositiveInfinity).y;
            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, headerHeight);
        }

        public void Show(string text)
        {
            gameObject.SetActive(true);
            headerText.text = text;
            UpdateSize();
            LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);
        }

        public void Hide() => gameObject.SetActive(false);
    }
}
