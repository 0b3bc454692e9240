/*
 * Connects the settings panel's controls to SettingsService and keeps their captions translated.
 * Bind finds the controls under a root, caches them in static fields, fills empty choice lists,
 * loads current values and registers change callbacks. Resolution, VSync, FPS and volume take
 * effect as they change, while display mode is written only by Save, which re-reads the controls
 * under a root, applies every value and flushes PlayerPrefs. One locale handler, added on the
 * first Bind, re-translates captions and display-mode choices on the controls cached by the most
 * recent Bind.
 */
using System.Collections.Generic;
using Assets.Scripts.Audio;
using Assets.Scripts.Configuration;
using Assets.Scripts.Enums;
using Assets.Scripts.Localization;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UIElements;

namespace Assets.Scripts.UserInterface.Common
{
    /// <summary>
    /// Wires settings UI controls to <see cref="SettingsService"/>.
    /// Designer names elements: "DisplayModeDropdown", "ResolutionDropdown", "VSyncToggle", "FpsDropdown", "VolumeSlider".
    /// </summary>
    public static class SettingsBinder
    {
        /// <summary>
        /// Controls from the latest Bind; the locale handler and the interactable updates act on
        /// these, not on a root passed to Save.
        /// </summary>
        static DropdownField cachedDisplayModeDropdown;
        static DropdownField cachedResolutionDropdown;
        static DropdownField cachedFpsDropdown;
        static Slider cachedVolumeSlider;
        static Label cachedVolumeLabel;
        static Toggle cachedVSyncToggle;
        /// <summary>
        /// Set once the locale handler is added, so repeated Bind calls share a single handler.
        /// </summary>
        static bool isSubscribed;

        /// <summary>
        /// Keys for display-mode choices in dropdown order; the chosen index is passed on as a
        /// DisplayMode value, so entry i stands for DisplayMode value i.
        /// </summary>
        static readonly string[] DisplayModeKeys =
        {
            "settings.mode.exclusive",
            "settings.mode.borderless",
            "settings.mode.windowed",
        };

        public static void Bind(VisualElement root)
        {
            if (root == null)
            {
                return;
            }

            cachedDisplayModeDropdown = root.Q<DropdownField>("DisplayModeDropdown");
            cachedResolutionDropdown = root.Q<DropdownField>("ResolutionDropdown");
            cachedFpsDropdown = root.Q<DropdownField>("FpsDropdown");
            cachedVolumeSlider = root.Q<Slider>("VolumeSlider");
            // The volume caption is the first Label with class "slider-label" under root, not a
            // named element.
            cachedVolumeLabel = root.Query<Label>(className: "slider-label").First();
            cachedVSyncToggle = root.Q<Toggle>("VSyncToggle");

            if (cachedDisplayModeDropdown != null)
            {
                // Choices already set in the layout are kept; only a null or empty list is filled
                // with translated names.
                if (cachedDisplayModeDropdown.choices == null || cachedDisplayModeDropdown.choices.Count == 0)
                {
                    cachedDisplayModeDropdown.choices = new List<string>
                    {
                        L10n.UI("settings.mode.exclusive"),
                        L10n.UI("settings.mode.borderless"),
                        L10n.UI("settings.mode.windowed"),
                    };
                }

                cachedDisplayModeDropdown.label = L10n.UI("settings.display_mode");
                cachedDisplayModeDropdown.index = SettingsService.CurrentDisplayModeIndex();
                // Changing display mode only toggles whether resolution can be edited; the mode
                // itself is applied in Save.
                cachedDisplayModeDropdown.RegisterValueChangedCallback(_ =>
                {
                    UpdateResolutionInteractable();
                });
            }

            if (cachedResolutionDropdown != null)
            {
                if (cachedResolutionDropdown.choices == null || cachedResolutionDropdown.choices.Count == 0)
                {
                    cachedResolutionDropdown.choices = new List<string>(SettingsService.ResolutionLabels());
                }

                cachedResolutionDropdown.label = L10n.UI("settings.resolution");
                // This index and the choices both come from the same sorted resolution list in
                // SettingsService, so the index selects the matching label.
                cachedResolutionDropdown.index = SettingsService.CurrentResolutionIndex();
                cachedResolutionDropdown.RegisterValueChangedCallback(_ =>
                {
                    SettingsService.ApplyResolutionByIndex(cachedResolutionDropdown.index);
                });
            }

            if (cachedVSyncToggle != null)
            {
                cachedVSyncToggle.text = L10n.UI("settings.vsync");
                // Loads the stored flag silently; VSync itself is not re-applied at bind time,
                // unlike the FPS cap below.
                cachedVSyncToggle.SetValueWithoutNotify(SettingsService.IsVSyncEnabled());
                cachedVSyncToggle.RegisterValueChangedCallback(e =>
                {
                    SettingsService.ApplyVSync(e.newValue);
                    // Turning VSync on greys out the FPS dropdown, since ApplyVSync then ignores
                    // the stored cap.
                    UpdateFpsInteractable();
                });
            }

            if (cachedFpsDropdown != null)
            {
                if (cachedFpsDropdown.choices == null || cachedFpsDropdown.choices.Count == 0)
                {
                    cachedFpsDropdown.choices = new List<string>(SettingsService.FpsLabels());
                }

                cachedFpsDropdown.label = L10n.UI("settings.fps");
                cachedFpsDropdown.index = SettingsService.CurrentFpsIndex();
                // Re-applies the stored cap when the panel is bound; with VSync on this only
                // stores the index and keeps VSync pacing.
                SettingsService.ApplyFpsByIndex(cachedFpsDropdown.index);
                // Dropdown indices are FpsCaps indices: index 0 is "Unlimited", so each label
                // applies its own cap.
                cachedFpsDropdown.RegisterValueChangedCallback(_ =>
                {
                    SettingsService.ApplyFpsByIndex(cachedFpsDropdown.index);
                });
            }

            if (cachedVolumeSlider != null)
            {
                var volume = SettingsService.CurrentVolume();
                cachedVolumeSlider.SetValueWithoutNotify(volume);
                // Pushes the stored volume to the audio manager without flushing prefs; slider
                // drags also skip the flush until Save.
                SettingsService.ApplyVolume(volume, saveNow: false);
                cachedVolumeSlider.RegisterValueChangedCallback(e =>
                {
                    SettingsService.ApplyVolume(e.newValue, saveNow: false);
                });
            }

            if (cachedVolumeLabel != null)
            {
                cachedVolumeLabel.text = L10n.UI("settings.volume");
            }

            // Runs after every control is loaded, so enabled states reflect the loaded VSync flag
            // and display mode.
            UpdateFpsInteractable();
            UpdateResolutionInteractable();
            EnsureLocaleSubscriptions();
        }

        public static void Save(VisualElement root)
        {
            if (root == null)
            {
                return;
            }

            // Controls are looked up again under root instead of taken from the cache, so Save
            // acts on whichever panel is passed.
            var displayModeDropdown = root.Q<DropdownField>("DisplayModeDropdown");
            var fpsDropdown = root.Q<DropdownField>("FpsDropdown");
            var resolutionDropdown = root.Q<DropdownField>("ResolutionDropdown");
            var volumeSlider = root.Q<Slider>("VolumeSlider");
            var vsyncToggle = root.Q<Toggle>("VSyncToggle");

            if (displayModeDropdown != null)
            {
                // Display mode is applied before resolution, which checks the current mode to
                // decide whether and how to resize.
                SettingsService.ApplyDisplayModeByIndex(displayModeDropdown.index);
            }
            if (resolutionDropdown != null)
            {
                SettingsService.ApplyResolutionByIndex(resolutionDropdown.index);
            }
            if (vsyncToggle != null)
            {
                SettingsService.ApplyVSync(vsyncToggle.value);
            }
            if (fpsDropdown != null)
            {
                SettingsService.ApplyFpsByIndex(fpsDropdown.index);
            }
            if (volumeSlider != null)
            {
                SettingsService.ApplyVolume(volumeSlider.value);
            }

            PlayerPrefs.Save();
        }

        static void EnsureLocaleSubscriptions()
        {
            // Keeps one handler for the class's lifetime no matter how many times Bind runs.
            if (isSubscribed)
            {
                return;
            }
            isSubscribed = true;

            LocalizationSettings.SelectedLocaleChanged += _ =>
            {
                RefreshLocalizedTexts();
            };
        }

        static void RebuildDisplayModeDropdown()
        {
            if (cachedDisplayModeDropdown == null)
            {
                return;
            }

            // The selection survives re-translation; an index outside the new list, such as -1 for
            // no selection, falls back to 0.
            var previousIndex = cachedDisplayModeDropdown.index;
            var newChoices = new List<string>(DisplayModeKeys.Length);
            foreach (var key in DisplayModeKeys)
            {
                newChoices.Add(L10n.UI(key));
            }
            cachedDisplayModeDropdown.choices = newChoices;

            if (previousIndex < 0 || previousIndex >= newChoices.Count)
            {
                previousIndex = 0;
            }
            cachedDisplayModeDropdown.index = previousIndex;
        }

        static void RefreshLocalizedTexts()
        {
            // Only display-mode choices are rebuilt; resolution and FPS choices come from
            // SettingsService and are not re-translated here.
            RebuildDisplayModeDropdown();

            if (cachedDisplayModeDropdown != null)
            {
                cachedDisplayModeDropdown.label = L10n.UI("settings.display_mode");
            }
            if (cachedResolutionDropdown != null)
            {
                cachedResolutionDropdown.label = L10n.UI("settings.resolution");
            }
            if (cachedFpsDropdown != null)
            {
                cachedFpsDropdown.label = L10n.UI("settings.fps");
            }
            if (cachedVolumeLabel != null)
            {
                cachedVolumeLabel.text = L10n.UI("settings.volume");
            }
            if (cachedVSyncToggle != null)
            {
                cachedVSyncToggle.text = L10n.UI("settings.vsync");
            }
        }

        static void UpdateFpsInteractable()
        {
            if (cachedFpsDropdown == null || cachedVSyncToggle == null)
            {
                return;
            }

            var vsyncOn = cachedVSyncToggle.value;
            // The FPS cap is editable only while VSync is off.
            cachedFpsDropdown.SetEnabled(!vsyncOn);
        }

        static void UpdateResolutionInteractable()
        {
            if (cachedResolutionDropdown == null || cachedDisplayModeDropdown == null)
            {
                return;
            }

            // Borderless mode disables resolution because ApplyResolutionByIndex only saves the
            // preference in that mode; the dropdown index is compared as a DisplayMode value.
            var shouldEnableResolution = cachedDisplayModeDropdown.index != (int)DisplayMode.BorderlessFullscreen;
            cachedResolutionDropdown.SetEnabled(shouldEnableResolution);
        }
    }
}
