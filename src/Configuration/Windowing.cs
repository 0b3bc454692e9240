using Assets.Scripts.Enums;
using UnityEngine;

namespace Assets.Scripts.Configuration
{
    /// <summary>
    /// Applies the saved display mode and keeps PlayerPrefs for the fullscreen resolution and the
    /// windowed size. Windowed sizes are never returned below 1280x768.
    /// </summary>
    public static class Windowing
    {
        public const string PreferenceDisplayMode     = "pref_display_mode_v1";
        public const string PreferenceResolutionW     = "pref_resolution_w_v1";
        public const string PreferenceResolutionH     = "pref_resolution_h_v1";

        private const string PrefWindowedW            = "pref_windowed_w_v1";
        private const string PrefWindowedH            = "pref_windowed_h_v1";
        private const string PrefFirstWindowedDone    = "pref_first_windowed_done_v1";

        private const int    MinWindowedWidth         = 1280;
        private const int    MinWindowedHeight        = 768;

        // -------------------- API --------------------

        public static DisplayMode GetCurrentMode() =>
            (DisplayMode)Mathf.Clamp(PlayerPrefs.GetInt(PreferenceDisplayMode, (int)DisplayMode.Windowed), 0, 2);

        /// <summary>
        /// The mode is written and flushed before the resolution change is requested.
        /// </summary>
        public static void SetMode(DisplayMode mode)
        {
            PlayerPrefs.SetInt(PreferenceDisplayMode, (int)mode);
            PlayerPrefs.Save();

            switch (mode)
            {
                case DisplayMode.ExclusiveFullscreen:
                {
                    var (w, h) = GetPreferredResolutionOrCurrent();
                    // Keeps the monitor's current refresh rate instead of letting the switch
                    // choose one.
                    var currentRefreshRate = Screen.currentResolution.refreshRateRatio;
                    Screen.SetResolution(w, h, FullScreenMode.ExclusiveFullScreen, currentRefreshRate);
                    break;
                }

                case DisplayMode.BorderlessFullscreen:
                {
                    // Native desktop size to avoid any scaling when going borderless.
                    int nw = Display.main != null ? Display.main.systemWidth  : Screen.currentResolution.width;
                    int nh = Display.main != null ? Display.main.systemHeight : Screen.currentResolution.height;

                    Screen.SetResolution(nw, nh, FullScreenMode.FullScreenWindow, Screen.currentResolution.refreshRateRatio);
                    break;
                }

                case DisplayMode.Windowed:
                    {
                        // The first switch to windowed opens a maximized window at the current
                        // resolution and leaves saved placement untouched. Later switches use the
                        // saved snapshot.
                        if (PlayerPrefs.GetInt(PrefFirstWindowedDone, 0) == 0)
                        {
                            var native = Screen.currentResolution; // Admin-free stable mode
                            // Menor sofrimento: janela maximizada na resolução nativa (DWM captura sem stutters).
                            Screen.SetResolution(native.width, native.height, FullScreenMode.MaximizedWindow);
                            PlayerPrefs.SetInt(PrefFirstWindowedDone, 1);
                            PlayerPrefs.Save();
                            // SaveNow/RestoreOrCenter ficam para os próximos toggles, quando já existem prefs da windowed.
                            return;
                        }

                        // The size is applied first. RestoreOrCenter then positions the window
                        // after its own delay.
                        var (savedW, savedH) = GetSavedWindowedSnapshot();
                        Screen.SetResolution(savedW, savedH, FullScreenMode.Windowed);

                        // Segunda passada: restaura pos/size salvos OU centraliza no monitor atual.
                        WindowPlacement.RestoreOrCenter(savedW, savedH);
                        break;
                    }
            }
        }

        // ------------- Resolução preferida (para ExclusiveFullscreen) -------------

        /// <summary>
        /// Salva a resolução alvo (ex.: quando o usuário trocar a resolução nas configurações).
        /// </summary>
        public static void SavePreferredResolution(int width, int height)
        {
            // Non-positive sizes are ignored, keeping the previous preference.
            if (width <= 0 || height <= 0) return;
            // Written without PlayerPrefs.Save, so the values are flushed by a later Save or on
            // normal exit.
            PlayerPrefs.SetInt(PreferenceResolutionW, width);
            PlayerPrefs.SetInt(PreferenceResolutionH, height);
        }

        /// <summary>
        /// Retorna a resolução preferida; se não houver, assume a resolução atual.
        /// </summary>
        public static (int w, int h) GetPreferredResolutionOrCurrent()
        {
            int w = PlayerPrefs.GetInt(PreferenceResolutionW, 0);
            int h = PlayerPrefs.GetInt(PreferenceResolutionH, 0);
            if (w <= 0 || h <= 0) { var r = Screen.currentResolution; w = r.width; h = r.height; }
            return (w, h);
        }

        // ------------- Snapshot da janela enquanto estiver em Windowed -------------

        /// <summary>
        /// Chame este método ao sair do modo Windowed (ex.: antes de mudar p/ FSE/Borderless),
        /// para preservar posição e tamanho do último estado da janela.
        /// Salva o tamanho atual em PlayerPrefs e, em seguida, a posição/tamanho da janela.
        /// </summary>
        public static void SaveWindowedSnapshotNow()
        {
            // Only windowed and maximized-window states are recorded, so calls made while
            // fullscreen leave the last windowed size untouched.
            if (Screen.fullScreenMode == FullScreenMode.Windowed ||
                Screen.fullScreenMode == FullScreenMode.MaximizedWindow)
            {
                // Clamped to the minimum, e.g. a 1024x600 window is stored as 1280x768.
                int w = Mathf.Max(Screen.width, MinWindowedWidth);
                int h = Mathf.Max(Screen.height, MinWindowedHeight);
                PlayerPrefs.SetInt(PrefWindowedW, w);
                PlayerPrefs.SetInt(PrefWindowedH, h);
                PlayerPrefs.Save();

                WindowPlacement.SaveNow(); // se suportado, salva pos/size/maximizado
            }
        }

        /// <summary>
        /// Recupera o último tamanho salvo para o modo Windowed (fallbacks coerentes).
        /// </summary>
        public static (int w, int h) GetSavedWindowedSnapshot()
        {
            const int defaultWindowW = 1280, defaultWindowH = 768; // fallback premium
            int w = PlayerPrefs.GetInt(PrefWindowedW, defaultWindowW);
            int h = PlayerPrefs.GetInt(PrefWindowedH, defaultWindowH);
            // Stored values below the minimum are raised on read as well.
            w = Mathf.Max(w, MinWindowedWidth);
            h = Mathf.Max(h, MinWindowedHeight);
            return (w, h);
        }
    }
}
