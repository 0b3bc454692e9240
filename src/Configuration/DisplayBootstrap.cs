using UnityEngine;

namespace Assets.Scripts.Configuration
{
    /// <summary>
    /// On first run: maximized window at current monitor resolution and store mode (same prefs as Options menu).
    /// Attach to an object in your bootstrap scene (with other managers).
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public class DisplayBootstrap : MonoBehaviour
    {
        private const string PrefFirstRun = "pref_first_run_done_v1";

        private void Awake()
        {
            EnsureInitialDisplayMode();
        }

        private static void EnsureInitialDisplayMode()
        {
            // The flag is only set after the first run, so later launches keep whatever mode the
            // Options menu stored.
            bool firstLaunch = PlayerPrefs.GetInt(PrefFirstRun, 0) == 0;
            if (firstLaunch)
            {
                var rez = Screen.currentResolution;
                Screen.SetResolution(rez.width, rez.height, FullScreenMode.MaximizedWindow);
                // Writes the same key the Options menu reads, so the menu shows the mode applied
                // here.
                PlayerPrefs.SetInt(Windowing.PreferenceDisplayMode, (int)FullScreenMode.MaximizedWindow);
                PlayerPrefs.SetInt(PrefFirstRun, 1);
                // Saves immediately so a crash before a normal quit does not repeat the first-run
                // setup.
                PlayerPrefs.Save();
            }
        }
    }
}
