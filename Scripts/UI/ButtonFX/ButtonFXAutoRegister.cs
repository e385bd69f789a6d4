/*
 * Passes the UIDocument's root visual element and the optional config override to
 * ButtonFXUtil.RegisterAll each time the component is enabled. If the root is not available yet,
 * it waits one frame and tries once more.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.ButtonFX
{
    [RequireComponent(typeof(UIDocument))]
    public class ButtonFXAutoRegister : MonoBehaviour
    {
        [Tooltip("Override the global default config. Leave null to use ButtonFXConfig.Default.")]
        [SerializeField] private ButtonFXConfig configOverride;

        private UIDocument doc;

        private void OnEnable()
        {
            doc = GetComponent<UIDocument>();
            if (doc.rootVisualElement != null)
            {
                ButtonFXUtil.RegisterAll(doc.rootVisualElement, configOverride);
                return;
            }
            StartCoroutine(WaitAndRegister());
        }

        private System.Collections.IEnumerator WaitAndRegister()
        {
            // Waits exactly one frame. If the root is still null afterwards, nothing is registered
            // and there is no further retry.
            yield return null;
            if (doc != null && doc.rootVisualElement != null)
                ButtonFXUtil.RegisterAll(doc.rootVisualElement, configOverride);
        }
    }
}
