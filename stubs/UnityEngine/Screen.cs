// A plain stand-in for the Unity engine, written from how this project's code uses it.
namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public struct DisplayInfo
    {
        public int width;
        public int height;
    }

    /// <summary>A 1920x1080 monitor; SetResolution only changes the values read back.</summary>
    public static class Screen
    {
        /// <summary>
        /// Fixed here; Unity reports the display holding the main window.
        /// </summary>
        public static DisplayInfo mainWindowDisplayInfo => new DisplayInfo { width = 1920, height = 1080 };

        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720 },
            new Resolution { width = 1600, height = 900 },
            new Resolution { width = 1920, height = 1080 },
        };

        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.FullScreenWindow;

        /// <summary>
        /// Applies at once here; Unity switches after the current frame.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }
}
