// Stand-in for UnityEngine.Rendering's material-state enums and UnityEngine.ColorUtility (HTML colour strings).
using System;
using System.Globalization;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum BlendOp { Add = 0, Subtract = 1, ReverseSubtract = 2, Min = 3, Max = 4 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum StencilOp { Keep = 0, Zero = 1, Replace = 2, IncrementSaturate = 3, DecrementSaturate = 4, Invert = 5, IncrementWrap = 6, DecrementWrap = 7 }
    public enum ColorWriteMask { Alpha = 1, Blue = 2, Green = 4, Red = 8, All = 15 }
}

namespace UnityEngine
{
    public static partial class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}";
        }

        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}";
        }

        /// <summary>Parses #RGB, #RGBA, #RRGGBB, #RRGGBBAA (the # optional) and the colour names Unity knows.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0, 0, 0, 1);
            if (string.IsNullOrWhiteSpace(htmlString)) return false;
            var s = htmlString.Trim();
            switch (s.ToLowerInvariant())
            {
                case "red": color = Color.red; return true;
                case "cyan": color = Color.cyan; return true;
                case "blue": color = Color.blue; return true;
                case "darkblue": color = new Color(0, 0, 160 / 255f); return true;
                case "lightblue": color = new Color(173 / 255f, 216 / 255f, 230 / 255f); return true;
                case "purple": color = new Color(128 / 255f, 0, 128 / 255f); return true;
                case "yellow": color = new Color(1, 1, 0); return true;
                case "lime": color = new Color(0, 1, 0); return true;
                case "fuchsia": case "magenta": color = Color.magenta; return true;
                case "white": color = Color.white; return true;
                case "silver": color = new Color(192 / 255f, 192 / 255f, 192 / 255f); return true;
                case "grey": case "gray": color = new Color(128 / 255f, 128 / 255f, 128 / 255f); return true;
                case "black": color = Color.black; return true;
                case "orange": color = new Color(1, 165 / 255f, 0); return true;
                case "brown": color = new Color(165 / 255f, 42 / 255f, 42 / 255f); return true;
                case "maroon": color = new Color(128 / 255f, 0, 0); return true;
                case "green": color = new Color(0, 128 / 255f, 0); return true;
                case "olive": color = new Color(128 / 255f, 128 / 255f, 0); return true;
                case "navy": color = new Color(0, 0, 128 / 255f); return true;
                case "teal": color = new Color(0, 128 / 255f, 128 / 255f); return true;
                case "aqua": color = new Color(0, 1, 1); return true;
            }
            // In this stub, six or eight hex digits with no leading # also parse, so "FF8800"
            // succeeds. Unity reads a string without # only as one of the colour names above.
            if (s.StartsWith("#")) s = s.Substring(1);
            else if (s.Length != 6 && s.Length != 8) return false;
            if (s.Length == 3 || s.Length == 4) s = string.Concat(s, "").Aggregate2();
            if (s.Length != 6 && s.Length != 8) return false;
            if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return false;
            if (s.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }

        private static string Aggregate2(this string shortHex)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var ch in shortHex) sb.Append(ch).Append(ch);
            return sb.ToString();
        }
    }
}
