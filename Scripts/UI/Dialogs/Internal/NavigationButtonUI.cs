/*
 * Exposes a uGUI Button field that can be assigned in the Inspector.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UI.Dialogs.Internal
{
    public class NavigationButtonUI : MonoBehaviour
    {
        public Button button;
    }
}
