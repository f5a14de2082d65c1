// Stand-in for Unity's Screen, Resolution, RefreshRate, QualitySettings and Cursor written for this build: a
// 1920x1080 window by default, a fixed list of display modes, and the settings the code sets and reads.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }

    public struct RefreshRate : IEquatable<RefreshRate>
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
        public bool Equals(RefreshRate other) => (ulong)numerator * other.denominator == (ulong)other.numerator * denominator;
        public override bool Equals(object obj) => obj is RefreshRate r && Equals(r);
        public override int GetHashCode() => value.GetHashCode();
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value:0.##}Hz";
    }

    public static class Screen
    {
        static readonly Resolution[] s_Modes = (
            from size in new[] { (1280, 720), (1366, 768), (1600, 900), (1920, 1080), (2560, 1440) }
            from rate in new[] { new RefreshRate { numerator = 60000, denominator = 1001 }, new RefreshRate { numerator = 60, denominator = 1 } }
            select new Resolution { width = size.Item1, height = size.Item2, refreshRateRatio = rate }).ToArray();

        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static bool fullScreen
        {
            get => fullScreenMode != FullScreenMode.Windowed;
            set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }
        public static Resolution currentResolution { get; private set; } = s_Modes[7];
        public static Resolution[] resolutions => (Resolution[])s_Modes.Clone();

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate)
        {
            SetSize(width, height);
            fullScreenMode = fullscreenMode;
            currentResolution = new Resolution { width = width, height = height, refreshRateRatio = preferredRefreshRate };
        }

        /// <summary>Not Unity API: the host resizes the window (the game view) with it.</summary>
        public static void SetSize(int width, int height) { Screen.width = width; Screen.height = height; }
    }

    public static class QualitySettings
    {
        static int s_Level = 3;
        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int GetQualityLevel() => s_Level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) { if (index >= 0 && index < names.Length) s_Level = index; }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }
}
