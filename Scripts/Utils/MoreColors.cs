using UnityEngine;

namespace Utils
{
    /// <summary>
    /// Static class containing extended color definitions for Unity.
    /// </summary>
    public static class MoreColors
    {
        /// <summary>Light red color – pale crimson.</summary>
        public static readonly Color LightRed = new(1f, 0.7f, 0.7f);
        /// <summary>Light green color – pale mint.</summary>
        public static readonly Color LightGreen = new(0.7f, 1f, 0.7f);
        /// <summary>Light blue color – pale sky.</summary>
        public static readonly Color LightBlue = new(0.7f, 0.7f, 1f);
        /// <summary>Light yellow color – pale canary.</summary>
        public static readonly Color LightYellow = new(1f, 1f, 0.7f);
        /// <summary>Light cyan color – pale aqua.</summary>
        public static readonly Color LightCyan = new(0.7f, 1f, 1f);
        /// <summary>Light magenta color – pale fuchsia.</summary>
        public static readonly Color LightMagenta = new(1f, 0.7f, 1f);
        /// <summary>Light orange color – pale tangerine.</summary>
        public static readonly Color LightOrange = new(1f, 0.85f, 0.7f);
        /// <summary>Light purple color – pale lavender.</summary>
        public static readonly Color LightPurple = new(0.85f, 0.7f, 1f);
        /// <summary>Light pink color – pale pink.</summary>
        public static readonly Color LightPink = new(1f, 0.8f, 0.9f);

        /// <summary>Dark red color – deep maroon.</summary>
        public static readonly Color DarkRed = new(0.5f, 0f, 0f);
        /// <summary>Dark green color – deep forest.</summary>
        public static readonly Color DarkGreen = new(0f, 0.5f, 0f);
        /// <summary>Dark blue color – deep navy.</summary>
        public static readonly Color DarkBlue = new(0f, 0f, 0.5f);
        /// <summary>Dark yellow color – deep mustard.</summary>
        public static readonly Color DarkYellow = new(0.5f, 0.5f, 0f);
        /// <summary>Dark cyan color – deep teal.</summary>
        public static readonly Color DarkCyan = new(0f, 0.5f, 0.5f);
        /// <summary>Dark magenta color – deep violet.</summary>
        public static readonly Color DarkMagenta = new(0.5f, 0f, 0.5f);
        /// <summary>Dark orange color – deep sienna.</summary>
        public static readonly Color DarkOrange = new(0.6f, 0.3f, 0f);
        /// <summary>Dark purple color – deep indigo.</summary>
        public static readonly Color DarkPurple = new(0.3f, 0f, 0.5f);

        /// <summary>Crimson red color – classic.</summary>
        public static readonly Color Crimson = new(0.86f, 0.08f, 0.24f);
        /// <summary>Lime green color – classic.</summary>
        public static readonly Color Lime = new(0.75f, 1f, 0f);
        /// <summary>Turquoise color – classic.</summary>
        public static readonly Color Turquoise = new(0.25f, 0.88f, 0.82f);
        /// <summary>Gold color – classic.</summary>
        public static readonly Color Gold = new(1f, 0.84f, 0f);
        /// <summary>Violet color – classic.</summary>
        public static readonly Color Violet = new(0.93f, 0.51f, 0.93f);
        /// <summary>Coral color – classic.</summary>
        public static readonly Color Coral = new(1f, 0.5f, 0.31f);
        /// <summary>Teal color – classic.</summary>
        public static readonly Color Teal = new(0f, 0.5f, 0.5f);
        /// <summary>Indigo color – classic.</summary>
        public static readonly Color Indigo = new(0.29f, 0f, 0.51f);
        /// <summary>Salmon color – classic.</summary>
        public static readonly Color Salmon = new(0.98f, 0.5f, 0.45f);
        /// <summary>Olive color – classic.</summary>
        public static readonly Color Olive = new(0.5f, 0.5f, 0f);
        /// <summary>Navy color – classic.</summary>
        public static readonly Color Navy = new(0f, 0f, 0.5f);
        /// <summary>Maroon color – classic.</summary>
        public static readonly Color Maroon = new(0.5f, 0f, 0f);

        /// <summary>Aquamarine color – pastel.</summary>
        public static readonly Color Aquamarine = new(0.5f, 1f, 0.83f);
        /// <summary>Lavender color – pastel.</summary>
        public static readonly Color Lavender = new(0.9f, 0.9f, 0.98f);
        /// <summary>Peach color – pastel.</summary>
        public static readonly Color Peach = new(1f, 0.85f, 0.73f);
        /// <summary>Mint color – pastel.</summary>
        public static readonly Color Mint = new(0.62f, 1f, 0.62f);
        /// <summary>Sky blue color – pastel.</summary>
        public static readonly Color SkyBlue = new(0.53f, 0.81f, 0.92f);
        /// <summary>Rose color – pastel.</summary>
        public static readonly Color Rose = new(1f, 0f, 0.5f);
        /// <summary>Chartreuse color – pastel.</summary>
        public static readonly Color Chartreuse = new(0.5f, 1f, 0f);
        /// <summary>Tan color – pastel.</summary>
        public static readonly Color Tan = new(0.82f, 0.71f, 0.55f);
        /// <summary>Beige color – pastel.</summary>
        public static readonly Color Beige = new(0.96f, 0.96f, 0.86f);
        /// <summary>Slate gray color – pastel.</summary>
        public static readonly Color SlateGray = new(0.44f, 0.5f, 0.56f);
    }
}
