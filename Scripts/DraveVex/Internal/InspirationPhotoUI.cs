using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DraveVex.Internal
{
    /// <summary>
    /// A floating inspiration picture in the forge: the photo and its caption.
    /// </summary>
    public class InspirationPhotoUI : MonoBehaviour
    {
        public Image InspirationPhoto;
        public TMP_Text InspirationText;
    }
}
