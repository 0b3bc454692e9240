/*
 * Checks the display settings end to end: the startup display mode, switches between exclusive
 * fullscreen, fullscreen window and windowed, windowed size and placement, the resolution list,
 * and the FPS and vSync options. Each test drives SettingsService, Windowing, DisplayBootstrap or
 * WindowPlacement, then reads the results back from Screen, Application, QualitySettings,
 * PlayerPrefs and the single window behind StandInSetWindow and StandInGetWindow. The constructor
 * puts all of these into one known state before each test, so no test depends on another.
 */
using System.Runtime.InteropServices;
using Assets.Scripts.Configuration;
using Assets.Scripts.Enums;
using Assets.Scripts.UserInterface.Common;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class DisplayTests
    {
        /// <summary>
        /// Sequential layout keeps the fields in their declared order when StandInGetWindow fills
        /// the struct; the tests get width and height as Right minus Left and Bottom minus Top.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Rect
        {
            public int Left, Top, Right, Bottom;
        }

        // The user32 stand-in's own exports (stubs/user32/user32.c) that set and read its one window.
        [DllImport("user32.dll")] private static extern void StandInSetWindow(int left, int top, int right, int bottom, int maximized);
        [DllImport("user32.dll")] private static extern void StandInGetWindow(out Rect rect, out int maximized);

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every Fact: a 1920x1080
        /// FullScreenWindow screen, vSync on, no frame cap, and a 1296x807 window at the origin
        /// that is not maximized.
        /// </summary>
        public DisplayTests()
        {
            TestEngine.Reset();
            Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
            QualitySettings.vSyncCount = 1;
            Application.targetFrameRate = -1;
            StandInSetWindow(0, 0, 1296, 807, 0);
        }

        /// <summary>
        /// Any nonzero maximized value counts as maximized.
        /// </summary>
        private static Rect Window(out bool maximized)
        {
            StandInGetWindow(out var rect, out int max);
            maximized = max != 0;
            return rect;
        }

        /// <summary>
        /// Comparing one tuple makes a failure report the mode, width and height together.
        /// </summary>
        private static void AssertScreen(FullScreenMode mode, int width, int height)
        {
            Assert.Equal((mode, width, height), (Screen.fullScreenMode, Screen.width, Screen.height));
        }

        /// <summary>
        /// With nothing stored, the first bootstrap opens a maximized window at the 1920x1080
        /// screen size. After 1600x900 and exclusive fullscreen are saved, a second bootstrap
        /// restores that mode and size.
        /// </summary>
        [Fact]
        public void FirstRunOpensMaximizedWindowAndStoresItLaterRunsKeepTheStoredMode()
        {
            new GameObject("Bootstrap").AddComponent<DisplayBootstrap>();
            AssertScreen(FullScreenMode.MaximizedWindow, 1920, 1080);
            Assert.Equal(DisplayMode.Windowed, Windowing.GetCurrentMode());

            Windowing.SavePreferredResolution(1600, 900);
            SettingsService.ApplyDisplayModeByIndex((int)DisplayMode.ExclusiveFullscreen);
            new GameObject("Bootstrap").AddComponent<DisplayBootstrap>();
            AssertScreen(FullScreenMode.ExclusiveFullScreen, 1600, 900);
            Assert.Equal(DisplayMode.ExclusiveFullscreen, Windowing.GetCurrentMode());
        }

        [Fact]
        public void DisplayModeSwitchAppliesScreenModeAndSizeFirstWindowedOneMaximized()
        {
            Windowing.SavePreferredResolution(1600, 900);
            SettingsService.ApplyDisplayModeByIndex(0);
            AssertScreen(FullScreenMode.ExclusiveFullScreen, 1600, 900);
            SettingsService.ApplyDisplayModeByIndex(1);
            AssertScreen(FullScreenMode.FullScreenWindow, 1920, 1080);
            // This is the first switch to windowed, so it opens maximized at the 1920x1080 screen
            // size rather than at the saved size.
            SettingsService.ApplyDisplayModeByIndex(2);
            AssertScreen(FullScreenMode.MaximizedWindow, 1920, 1080);
            Assert.Equal(2, SettingsService.CurrentDisplayModeIndex());
        }

        [Fact]
        public void LaterWindowedSwitchesUseSavedSizeAndSavedPositionOrCentreOnWorkArea()
        {
            // Switching 0, 2, 0 uses up the first windowed switch, which opens maximized. The
            // switch to 2 below is therefore a later one that uses the saved size.
            SettingsService.ApplyDisplayModeByIndex(0);
            SettingsService.ApplyDisplayModeByIndex(2);
            SettingsService.ApplyDisplayModeByIndex(0);
            PlayerPrefs.SetInt("pref_windowed_w_v1", 1600);
            PlayerPrefs.SetInt("pref_windowed_h_v1", 900);

            // No saved position: centred on the 1920x1040 work area by the outer size (1600x900 plus the frame).
            SettingsService.ApplyDisplayModeByIndex(2);
            AssertScreen(FullScreenMode.Windowed, 1600, 900);
            TestEngine.Frames(30);
            var rect = Window(out bool maximized);
            // The outer size is 1616x939, the 1600x900 client plus the frame. Its left edge is
            // (1920 - 1616) / 2 = 152 and its top edge is (1040 - 939) / 2 = 50.5, truncated to
            // 50.
            Assert.Equal((152, 50, 1616, 939, false), (rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top, maximized));

            // A saved position moves the window there, keeping its size.
            PlayerPrefs.SetInt("win_Max", 0);
            PlayerPrefs.SetInt("win_L", 40);
            PlayerPrefs.SetInt("win_T", 30);
            // The saved width and height are the outer size, so the window keeps 1616x939 at 40,30
            // and the client area stays 1600x900.
            PlayerPrefs.SetInt("win_W", 1616);
            PlayerPrefs.SetInt("win_H", 939);
            SettingsService.ApplyDisplayModeByIndex(0);
            SettingsService.ApplyDisplayModeByIndex(2);
            AssertScreen(FullScreenMode.Windowed, 1600, 900);
            TestEngine.Frames(30);
            rect = Window(out maximized);
            Assert.Equal((40, 30, 1616, 939, false), (rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top, maximized));
        }

        [Fact]
        public void ResolutionsBelow1280x768AreNotOfferedAndTheNearestIsChosen()
        {
            // The labels use the multiplication sign. 1920x1080 is current because the constructor
            // set that screen size.
            var labels = SettingsService.ResolutionLabels();
            Assert.Equal(new[] { "1920×1080", "1680×1050", "1600×900", "1366×768", "1280×800" }, labels);
            Assert.Equal("1920×1080", labels[SettingsService.CurrentResolutionIndex()]);

            // 1024x700 is not offered; 1280x800 is the nearest (256 + 100 against 342 + 68 for 1366x768).
            Windowing.SavePreferredResolution(1024, 700);
            Assert.Equal("1280×800", SettingsService.ResolutionLabels()[SettingsService.CurrentResolutionIndex()]);
        }

        [Fact]
        public void FpsChoiceAppliesTheLabelledCapShowsAgainAndVSyncRemovesTheCap()
        {
            // Index 0, "Unlimited", maps to a targetFrameRate of -1; every other index applies the
            // number in its label.
            var labels = SettingsService.FpsLabels();
            Assert.Equal(new[] { "Unlimited", "30", "60", "120", "144", "165", "240" }, labels);

            // vSync is turned off first because, as the end of this test shows, turning it on
            // clears the frame cap.
            SettingsService.ApplyVSync(false);
            for (int i = 0; i < labels.Count; i++)
            {
                SettingsService.ApplyFpsByIndex(i);
                Assert.Equal(i == 0 ? -1 : int.Parse(labels[i]), Application.targetFrameRate);
                Assert.Equal(0, QualitySettings.vSyncCount);
                Assert.Equal(i, SettingsService.CurrentFpsIndex());
            }

            // Index 2 is the 60 cap. Turning vSync on gives -1 and a vSyncCount of 1, and turning
            // it off brings back the chosen 60.
            SettingsService.ApplyFpsByIndex(2);
            SettingsService.ApplyVSync(true);
            Assert.Equal((-1, 1), (Application.targetFrameRate, QualitySettings.vSyncCount));
            SettingsService.ApplyVSync(false);
            Assert.Equal((60, 0), (Application.targetFrameRate, QualitySettings.vSyncCount));
        }

        [Fact]
        public void SaveNowWritesTheWindowsPlacementAndOnlyTheFlagWhenMaximized()
        {
            // The edges 100,50 to 1396,857 are stored as left 100, top 50, width 1296 and height
            // 807, with the maximized flag 0.
            StandInSetWindow(100, 50, 1396, 857, 0);
            WindowPlacement.SaveNow();
            Assert.Equal((0, 100, 50, 1296, 807), Placement());

            // With the window maximized, only win_Max changes to 1; the earlier position and size
            // stay stored.
            StandInSetWindow(300, 200, 1900, 1100, 1);
            WindowPlacement.SaveNow();
            Assert.Equal((1, 100, 50, 1296, 807), Placement());
        }

        /// <summary>
        /// The -1 defaults make a key that was never written show up in the assertion.
        /// </summary>
        private static (int, int, int, int, int) Placement()
        {
            return (PlayerPrefs.GetInt("win_Max", -1), PlayerPrefs.GetInt("win_L", -1), PlayerPrefs.GetInt("win_T", -1),
                PlayerPrefs.GetInt("win_W", -1), PlayerPrefs.GetInt("win_H", -1));
        }
    }
}
