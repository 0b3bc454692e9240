// Stand-in for the engine's screen and display settings: one 1920x1080 display at 60 Hz with a fixed list of modes.
// SetResolution sizes the active window through user32 (the stand-in of stubs/user32) as the engine does on Windows,
// and keeps the size and mode in PlayerPrefs for the next start; vSyncCount is plain state.
using System;
using System.Runtime.InteropServices;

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

        private const string PrefWidth = "standin_screen_width";
        private const string PrefHeight = "standin_screen_height";
        private const string PrefMode = "standin_screen_mode";

        private const int GWL_STYLE = -16;
        private const int GWL_EXSTYLE = -20;
        private const int SW_MAXIMIZE = 3;
        private const int SW_RESTORE = 9;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOZORDER = 0x0004;

        [StructLayout(LayoutKind.Sequential)]
        private struct WindowRect
        {
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll")] private static extern IntPtr GetActiveWindow();
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] private static extern uint GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")] private static extern bool AdjustWindowRectEx(ref WindowRect lpRect, uint dwStyle, bool bMenu, uint dwExStyle);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// Records the size and mode, keeps them for the next start when they change, and sizes the window: windowed
        /// restores it with a client area of width x height where it stands, a maximized window is maximized, and the
        /// full-screen modes leave it alone.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            bool changed = (width, height, fullscreenMode) != (Screen.width, Screen.height, fullScreenMode);
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
            if (changed)
            {
                PlayerPrefs.SetInt(PrefWidth, width);
                PlayerPrefs.SetInt(PrefHeight, height);
                PlayerPrefs.SetInt(PrefMode, (int)fullscreenMode);
                PlayerPrefs.Save();
            }

            var window = GetActiveWindow();
            if (fullscreenMode == FullScreenMode.MaximizedWindow)
            {
                ShowWindow(window, SW_MAXIMIZE);
            }
            else if (fullscreenMode == FullScreenMode.Windowed)
            {
                var rect = new WindowRect { Right = width, Bottom = height };
                AdjustWindowRectEx(ref rect, GetWindowLong(window, GWL_STYLE), false, GetWindowLong(window, GWL_EXSTYLE));
                ShowWindow(window, SW_RESTORE);
                SetWindowPos(window, IntPtr.Zero, 0, 0, rect.Right - rect.Left, rect.Bottom - rect.Top, SWP_NOMOVE | SWP_NOZORDER);
            }
        }

        /// <summary>The stand-in display runs only at 60 Hz, so the requested rate leaves it as it is.</summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate)
        {
            SetResolution(width, height, fullscreenMode);
        }

        /// <summary>At the player's start: the size and mode the last run kept, if any (window included).</summary>
        internal static void Restore()
        {
            if (PlayerPrefs.HasKey(PrefMode))
            {
                SetResolution(PlayerPrefs.GetInt(PrefWidth), PlayerPrefs.GetInt(PrefHeight), (FullScreenMode)PlayerPrefs.GetInt(PrefMode));
            }
        }

        /// <summary>Back to the start-up state: a full-screen window over the whole display, one vertical sync.</summary>
        internal static void Reset()
        {
            width = DisplayWidth;
            height = DisplayHeight;
            fullScreenMode = FullScreenMode.FullScreenWindow;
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
