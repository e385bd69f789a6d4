// Stand-in for UnityEngine.Input (legacy input): keys come from the host console's `key` command; no mouse or touch.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }
    public enum TouchType { Direct = 0, Indirect = 1, Stylus = 2 }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 rawPosition { get; set; }
        public Vector2 deltaPosition { get; set; }
        public float deltaTime { get; set; }
        public int tapCount { get; set; }
        public TouchPhase phase { get; set; }
        public TouchType type { get; set; }
        public float pressure { get; set; }
        public float radius { get; set; }
    }

    public static class Input
    {
        private static readonly ConcurrentQueue<KeyCode> s_Pending = new ConcurrentQueue<KeyCode>();
        private static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        private static string s_InputString = "";

        /// <summary>Presses and releases a key: down and held during the next frame, up the frame after.</summary>
        public static void PressKey(KeyCode key) => s_Pending.Enqueue(key);

        internal static void BeginFrame()
        {
            s_Up.Clear();
            s_Up.UnionWith(s_Held);
            s_Held.Clear();
            s_Down.Clear();
            var text = "";
            while (s_Pending.TryDequeue(out var k))
            {
                s_Down.Add(k);
                s_Held.Add(k);
                s_Up.Remove(k);
                if (k >= KeyCode.Space && k <= KeyCode.Tilde) text += (char)k;
                else if (k == KeyCode.Return || k == KeyCode.KeypadEnter) text += "\n";
                else if (k == KeyCode.Backspace) text += "\b";
            }
            s_InputString = text;
        }

        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_Up.Contains(key);
        public static bool GetKey(string name) => TryParse(name, out var k) && GetKey(k);
        public static bool GetKeyDown(string name) => TryParse(name, out var k) && GetKeyDown(k);
        public static bool GetKeyUp(string name) => TryParse(name, out var k) && GetKeyUp(k);
        public static bool anyKey => s_Held.Count > 0;
        public static bool anyKeyDown => s_Down.Count > 0;
        public static string inputString => s_InputString;

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition { get; set; } = Vector3.zero;
        public static Vector2 mouseScrollDelta => Vector2.zero;
        public static bool mousePresent => false;
        public static bool touchSupported => false;
        public static int touchCount => 0;
        public static Touch[] touches => Array.Empty<Touch>();
        public static Touch GetTouch(int index) => throw new ArgumentException("Index out of bounds.");
        public static bool multiTouchEnabled { get; set; }
        public static string compositionString => "";
        public static IMECompositionMode imeCompositionMode { get; set; }
        public static Vector2 compositionCursorPos { get; set; }
        public static Vector3 acceleration => Vector3.zero;
        public static float GetAxis(string axisName) => 0f;
        public static float GetAxisRaw(string axisName) => 0f;
        public static bool GetButton(string buttonName) => false;
        public static bool GetButtonDown(string buttonName) => false;
        public static bool GetButtonUp(string buttonName) => false;
        public static void ResetInputAxes() { s_Down.Clear(); s_Held.Clear(); s_Up.Clear(); }

        internal static bool TryParse(string name, out KeyCode key)
        {
            key = KeyCode.None;
            if (string.IsNullOrWhiteSpace(name)) return false;
            name = name.Trim();
            if (Enum.TryParse(name, true, out key)) return true;
            if (name.Length == 1 && char.IsDigit(name[0])) { key = KeyCode.Alpha0 + (name[0] - '0'); return true; }
            switch (name.ToLowerInvariant())
            {
                case "enter": key = KeyCode.Return; return true;
                case "esc": key = KeyCode.Escape; return true;
                case "up": key = KeyCode.UpArrow; return true;
                case "down": key = KeyCode.DownArrow; return true;
                case "left": key = KeyCode.LeftArrow; return true;
                case "right": key = KeyCode.RightArrow; return true;
                case "ctrl": key = KeyCode.LeftControl; return true;
                case "shift": key = KeyCode.LeftShift; return true;
                case "alt": key = KeyCode.LeftAlt; return true;
            }
            return false;
        }
    }

    public enum IMECompositionMode { Auto = 0, On = 1, Off = 2 }
}
