using UnityEngine;
using UnityEngine.UI;

namespace DraveVex.Internal
{
    /// <summary>
    /// One inspiration category's progress in the forge: a filled image from 0 (empty) to 1 (full).
    /// </summary>
    public class InspirationSliderUI : MonoBehaviour
    {
        /// <summary>The filled image; its object also carries the category's tooltip.</summary>
        public Image InspirationSliderImage;

        public float Value { get; private set; }

        public void SetValue(float value)
        {
            Value = Mathf.Clamp01(value);
            if (InspirationSliderImage != null)
                InspirationSliderImage.fillAmount = Value;
        }
    }
}
