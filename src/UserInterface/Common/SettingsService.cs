/*
 * Reads, stores and applies display mode, resolution, VSync, frame cap and music volume, with
 * PlayerPrefs for persistence and Windowing, Screen, QualitySettings and AudioManager for effect.
 * Choices are handled as indexes: ResolutionLabels and CurrentResolutionIndex share one sorted,
 * de-duplicated resolution list, and FpsCaps backs the FPS labels, the stored FPS pref and
 * ApplyFpsByIndex alike. With VSync on the FPS cap is stored but not applied, and ApplyVSync
 * restores the stored cap when VSync is turned off.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.Audio;
using Assets.Scripts.Configuration;
using Assets.Scripts.Enums;
using UnityEngine;

namespace Assets.Scripts.UserInterface.Common
{
    /// <summary>
    /// Persists and applies gameplay/display settings via PlayerPrefs.
    /// </summary>
    public static class SettingsService
    {
        public const string PrefFpsCap = "Pref_FpsCap";
        public const string PrefLanguage = "Pref_Language";
        public const string PrefVSync = "Pref_VSyncEnabled";

        // === Display Mode ===

        public static int CurrentDisplayModeIndex() => Mathf.Clamp((int)Windowing.GetCurrentMode(), 0, 2);

        public static void ApplyDisplayModeByIndex(int index)
        {
            // Out-of-range indices are clamped to 0..2, e.g. 5 becomes 2, and the pref is written
            // even when the mode is already active; only the mode switch is skipped.
            index = Mathf.Clamp(index, 0, 2);
            var newMode = (DisplayMode)index;
            var currentMode = Windowing.GetCurrentMode();
            PlayerPrefs.SetInt(Windowing.PreferenceDisplayMode, index);
            if (currentMode == newMode)
            {
                return;
            }
            Windowing.SetMode(newMode);
        }

        // === Resolution ===

        const int MinResolutionW = 1280;
        /// <summary>
        /// Resolutions under 1280 wide or 768 high are filtered out of every list built here.
        /// </summary>
        const int MinResolutionH = 768;

        /// <summary>
        /// Sorted list of available resolution labels (descending by width, then height).
        /// </summary>
        public static IReadOnlyList<string> ResolutionLabels()
        {
            var resolutions = GetAvailableResolutions();
            var labels = new List<string>(resolutions.Count);
            for (var i = 0; i < resolutions.Count; i++)
            {
                // Label format is width×height, e.g. "1920×1080"; position i matches index i of
                // the resolution list.
                labels.Add($"{resolutions[i].x}×{resolutions[i].y}");
            }
            return labels;
        }

        public static int CurrentResolutionIndex()
        {
            var savedW = PlayerPrefs.GetInt(Windowing.PreferenceResolutionW, 0);
            var savedH = PlayerPrefs.GetInt(Windowing.PreferenceResolutionH, 0);

            // A missing or non-positive saved size falls back to the monitor's current resolution.
            if (savedW <= 0 || savedH <= 0)
            {
                var current = Screen.currentResolution;
                savedW = current.width;
                savedH = current.height;
            }

            var resolutions = GetAvailableResolutions();
            if (resolutions.Count == 0)
            {
                return 0;
            }

            for (var i = 0; i < resolutions.Count; i++)
            {
                if (resolutions[i].x == savedW && resolutions[i].y == savedH)
                {
                    return i;
                }
            }

            // With no exact match, the nearest entry by summed width and height difference wins:
            // saved 1366×768 against 1920×1080, 1600×900 and 1280×800 gives 866, 366 and 118, so
            // 1280×800 is chosen; ties keep the earlier, larger entry.
            var bestIndex = 0;
            var bestDistance = long.MaxValue;
            for (var i = 0; i < resolutions.Count; i++)
            {
                var distance = Mathf.Abs(resolutions[i].x - savedW) + Mathf.Abs(resolutions[i].y - savedH);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = i;
                }
            }
            return bestIndex;
        }

        public static void ApplyResolutionByIndex(int index)
        {
            var resolutions = GetAvailableResolutions();
            if (resolutions.Count == 0)
            {
                return;
            }

            // Clamped so a stale index still picks an entry, e.g. 9 in a four-item list selects
            // the last one.
            index = Mathf.Clamp(index, 0, resolutions.Count - 1);
            var selected = resolutions[index];

            // The preference is saved before the mode check, so borderless mode records the choice
            // without resizing.
            Windowing.SavePreferredResolution(selected.x, selected.y);

            var mode = Windowing.GetCurrentMode();
            if (mode == DisplayMode.BorderlessFullscreen)
            {
                return;
            }

            if (mode == DisplayMode.Windowed)
            {
                Screen.SetResolution(selected.x, selected.y, FullScreenMode.Windowed);
                Windowing.SaveWindowedSnapshotNow();
                return;
            }

            // Any other mode resizes in exclusive fullscreen, keeping the monitor's current
            // refresh rate.
            var refreshRate = Screen.currentResolution.refreshRateRatio;
            Screen.SetResolution(selected.x, selected.y, FullScreenMode.ExclusiveFullScreen, refreshRate);
        }

        /// <summary>
        /// Gets available resolutions sorted by width, then height (descending).
        /// De-duplicated by packing width/height into a single long key.
        /// </summary>
        static List<Vector2Int> GetAvailableResolutions()
        {
            var resolutions = new List<Vector2Int>(32);
            var seen = new HashSet<long>();

            void AddIfMissing(int width, int height)
            {
                if (width < MinResolutionW || height < MinResolutionH)
                {
                    return;
                }
                // Width fills the upper 32 bits and height the lower; the uint cast keeps sign
                // extension out of the width bits. 1920×1080 gives 1920·2^32 + 1080.
                var key = ((long)width << 32) | (uint)height;
                if (seen.Add(key))
                {
                    resolutions.Add(new Vector2Int(width, height));
                }
            }

            foreach (var r in Screen.resolutions)
            {
                AddIfMissing(r.width, r.height);
            }

            var current = Screen.currentResolution;
            AddIfMissing(current.width, current.height);

            // Current and preferred sizes are added even when Screen.resolutions omits them, so a
            // saved size can still be matched exactly.
            var (preferredW, preferredH) = Windowing.GetPreferredResolutionOrCurrent();
            AddIfMissing(preferredW, preferredH);

            // Descending by width, then height: 1920×1200 sorts before 1920×1080, which sorts
            // before 1680×1050.
            resolutions.Sort((a, b) =>
            {
                var cmp = b.x.CompareTo(a.x);
                return cmp != 0 ? cmp : b.y.CompareTo(a.y);
            });

            return resolutions;
        }

        // === VSync ===

        public static bool IsVSyncEnabled() => PlayerPrefs.GetInt(PrefVSync, 1) == 1;

        public static void ApplyVSync(bool enabled)
        {
            PlayerPrefs.SetInt(PrefVSync, enabled ? 1 : 0);

            if (enabled)
            {
                // With VSync on, vSyncCount is 1 and targetFrameRate -1, so frame pacing follows
                // the display.
                QualitySettings.vSyncCount = 1;
                Application.targetFrameRate = -1;
                return;
            }

            QualitySettings.vSyncCount = 0;
            // VSync off restores the stored cap; a missing pref gives index 2, which is 60, and an
            // out-of-range index also yields 60.
            var fpsIndex = PlayerPrefs.GetInt(PrefFpsCap, 2);
            Application.targetFrameRate = fpsIndex >= 0 && fpsIndex < FpsCaps.Length ? FpsCaps[fpsIndex] : 60;
        }

        // === FPS Cap ===

        // Indexed like the dropdown and the stored pref; -1 is "Unlimited" (no cap).
        static readonly int[] FpsCaps = { -1, 30, 60, 120, 144, 165, 240 };

        /// <summary>
        /// Default index 2 selects 60; stored values outside 0..6 are clamped.
        /// </summary>
        public static int CurrentFpsIndex() => Mathf.Clamp(PlayerPrefs.GetInt(PrefFpsCap, 2), 0, FpsCaps.Length - 1);

        public static IReadOnlyList<string> FpsLabels()
        {
            var labels = new List<string>();
            foreach (var fps in FpsCaps)
            {
                // Negative caps are labelled "Unlimited" and the rest by number, e.g. 144 becomes
                // "144".
                labels.Add(fps < 0 ? "Unlimited" : fps.ToString());
            }
            return labels;
        }

        public static void ApplyFpsByIndex(int index)
        {
            if (index < 0 || index >= FpsCaps.Length)
            {
                // Index 2 maps to 60 in FpsCaps.
                index = 2; // default: 60 fps
            }

            // The index is stored even while VSync is on, so a later ApplyVSync(false) applies it.
            PlayerPrefs.SetInt(PrefFpsCap, index);

            if (IsVSyncEnabled())
            {
                Application.targetFrameRate = -1;
                QualitySettings.vSyncCount = 1;
                return;
            }

            var fps = FpsCaps[index];
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = fps;
        }

        // === Volume ===

        const string MusicVolumeKey = "settings.music";

        public static float CurrentVolume() => Mathf.Clamp01(PlayerPrefs.GetFloat(MusicVolumeKey, AudioManager.DefaultVolume));

        public static void ApplyVolume(float value01, bool saveNow = true)
        {
            value01 = Mathf.Clamp01(value01);

            // Uses the singleton if set, otherwise the first active AudioManager found among
            // loaded objects.
            var audioManager = AudioManager.Instance != null
                ? AudioManager.Instance
                : UnityEngine.Object.FindFirstObjectByType<AudioManager>();

            if (audioManager != null)
            {
                // When a manager exists the value goes to SetMusicVolume and nothing is written
                // here.
                audioManager.SetMusicVolume(value01);
                return;
            }

            // Without a manager the value is stored under "settings.music" directly, so
            // CurrentVolume reads it back later.
            PlayerPrefs.SetFloat(MusicVolumeKey, value01);
            if (saveNow)
            {
                PlayerPrefs.Save();
            }
        }
    }
}
