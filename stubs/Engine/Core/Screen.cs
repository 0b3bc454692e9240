// Stand-in for the engine's screen and display settings: one 1920x1080 display at 60 Hz with a fixed list of modes;
// SetResolution only records the requested size and mode, and vSyncCount is plain state.
namespace UnityEngine
{
    /// <summary>The engine's values, which the game stores in its display mode pref.</summary>
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
    }

    public static class Screen
    {
        internal const int DisplayWidth = 1920;
        internal const int DisplayHeight = 1080;

        private static readonly RefreshRate DisplayRate = new RefreshRate { numerator = 60, denominator = 1 };

        // The display's modes in ascending order, as the engine lists them; the first three are below 1280x768.
        private static readonly (int w, int h)[] Modes =
        {
            (800, 600), (1024, 768), (1280, 720), (1280, 800), (1366, 768), (1600, 900), (1680, 1050), (1920, 1080)
        };

        public static int width { get; private set; } = DisplayWidth;
        public static int height { get; private set; } = DisplayHeight;
        public static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.FullScreenWindow;

        /// <summary>The display's own mode (the desktop's), whatever size the game asked for.</summary>
        public static Resolution currentResolution => Make(DisplayWidth, DisplayHeight);

        public static Resolution[] resolutions
        {
            get
            {
                var list = new Resolution[Modes.Length];
                for (int i = 0; i < Modes.Length; i++) list[i] = Make(Modes[i].w, Modes[i].h);
                return list;
            }
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }

        /// <summary>The stand-in display runs only at 60 Hz, so the requested rate leaves it as it is.</summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate)
        {
            SetResolution(width, height, fullscreenMode);
        }

        /// <summary>Back to the start-up state: a full-screen window over the whole display, one vertical sync.</summary>
        internal static void Reset()
        {
            SetResolution(DisplayWidth, DisplayHeight, FullScreenMode.FullScreenWindow);
            QualitySettings.vSyncCount = 1;
        }

        private static Resolution Make(int w, int h) => new Resolution { width = w, height = h, refreshRateRatio = DisplayRate };
    }

    public class Display
    {
        public static Display main { get; } = new Display();

        private Display()
        {
        }

        public int systemWidth => Screen.DisplayWidth;
        public int systemHeight => Screen.DisplayHeight;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }
}
