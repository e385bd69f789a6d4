using UnityEngine;

namespace UI.ButtonFX
{
    /// <summary>
    /// Opt-out marker component for UGUI buttons.
    /// </summary>
    public class ButtonFXExclude : MonoBehaviour
    {
    }
}
