// Stand-in for UnityEngine.TouchScreenKeyboard: there is no on-screen keyboard on this host.
namespace UnityEngine
{
    public enum TouchScreenKeyboardType { Default = 0, ASCIICapable = 1, NumbersAndPunctuation = 2, URL = 3, NumberPad = 4, PhonePad = 5, NamePhonePad = 6, EmailAddress = 7, Social = 9, Search = 10, DecimalPad = 11 }

    public partial class TouchScreenKeyboard
    {
        public enum Status { Visible = 0, Done = 1, Canceled = 2, LostFocus = 3 }
        public static bool isSupported => false;
        public static bool visible => false;
        public static bool hideInput { get; set; }
        public static Rect area => new Rect(0, 0, 0, 0);
        public string text { get; set; } = "";
        public bool active { get; set; }
        /// <summary>
        /// Fixed at Done, so a caller that waits for input finishes at once; in Unity it follows
        /// the keyboard.
        /// </summary>
        public Status status => Status.Done;
        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType = TouchScreenKeyboardType.Default, bool autocorrection = true, bool multiline = false, bool secure = false, bool alert = false, string textPlaceholder = "", int characterLimit = 0)
            => new TouchScreenKeyboard { text = text };
    }
}
