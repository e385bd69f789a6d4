// Stand-in for IMGUI layout rectangles and text clipping: a reserved rect has the requested size (nothing is drawn).
namespace UnityEngine
{
    public enum TextClipping { Overflow = 0, Clip = 1 }

    public partial class GUIStyle
    {
        public TextClipping clipping { get; set; }
    }

    public static partial class GUILayout
    {
        public static void FlexibleSpace() { }
    }

    public static partial class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height) => new Rect(0f, 0f, width, height);
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
    }
}
