// Stand-in for UnityEngine.Screen: a fixed-size virtual display (GAME_SCREEN=WIDTHxHEIGHT, default 1920x1080), full screen at start.
using System;

namespace UnityEngine
{
    public enum ScreenOrientation { Unknown = 0, Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5, Landscape = 3 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public int refreshRate => (int)refreshRateRatio.value;
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
        public override string ToString() => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Screen
    {
        private static int s_Width = 1920, s_Height = 1080;

        static Screen()
        {
            var env = Environment.GetEnvironmentVariable("GAME_SCREEN");
            if (!string.IsNullOrEmpty(env))
            {
                var p = env.ToLowerInvariant().Split('x');
                if (p.Length == 2 && int.TryParse(p[0], out var w) && int.TryParse(p[1], out var h) && w > 0 && h > 0) { s_Width = w; s_Height = h; }
            }
        }

        public static int width => s_Width;
        public static int height => s_Height;
        public static float dpi { get; set; } = 96f;
        public static Rect safeArea => new Rect(0, 0, s_Width, s_Height);
        public static Rect[] cutouts => Array.Empty<Rect>();
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static bool autorotateToPortrait { get; set; }
        public static bool autorotateToPortraitUpsideDown { get; set; }
        public static bool autorotateToLandscapeLeft { get; set; } = true;
        public static bool autorotateToLandscapeRight { get; set; } = true;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        public static float brightness { get; set; } = 1f;
        /// <summary>
        /// Always reports the virtual display size at 60 Hz, and resolutions lists only this one
        /// entry. Unity reports the desktop resolution in windowed mode and lists every supported
        /// full-screen mode.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = s_Width, height = s_Height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        public static Resolution[] resolutions => new[] { currentResolution };
        /// <summary>
        /// The new size takes effect at once here. Unity applies a resolution change only after the
        /// current frame finishes.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen) { s_Width = width; s_Height = height; fullScreen = fullscreen; }
        public static void SetResolution(int width, int height, FullScreenMode mode) { s_Width = width; s_Height = height; fullScreenMode = mode; fullScreen = mode != FullScreenMode.Windowed; }
    }
}
