// Stand-in for TMP_InputField's on-screen keyboard: this host has none, so the field opens no keyboard.
using UnityEngine;

namespace TMPro
{
    public partial class TMP_InputField
    {
        public TouchScreenKeyboard touchScreenKeyboard => null;
    }
}
