/*
 * Runs an in-game pause menu in a UI Toolkit tree: a full-screen backdrop plus a main menu panel
 * and a settings panel that replace each other. Initialize looks up elements by name or class,
 * binds the common settings controls, hides everything, wires the buttons and localizes their
 * text. ToggleMenu opens or closes the whole menu and raises MenuToggled. ShowPanel switches
 * between the two panels, but only while the menu is open. Disconnect and exit go back to the
 * owner through the constructor callbacks, while news, knowledge and support open pages in the
 * system browser.
 */
using Assets.Scripts.Configuration;
using Assets.Scripts.Localization;
using Assets.Scripts.UserInterface.Common;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.UIElements;

namespace Assets.Scripts.UserInterface.Game
{
    public class PauseMenuController
    {
        /// <summary>
        /// Supplied by the owner and invoked only from button clicks. Null is allowed because each
        /// call goes through ?.Invoke.
        /// </summary>
        private readonly System.Action onDisconnectRequested;
        private readonly System.Action onExitRequested;

        private VisualElement root;
        private VisualElement backdrop;
        private VisualElement mainMenuPanel;
        private Label menuTitleLabel;
        private Label serverLabel;
        private Label serverNameLabel;
        private Button disconnectButton;
        private Button settingsNavButton;
        private Button newsButton;
        private Button knowledgeButton;
        private Button exitButton;
        private Button returnButton;
        private VisualElement settingsPanel;
        private Label settingsTitleLabel;
        private Button settingsBackButton;
        private Button settingsSaveButton;
        private VisualElement settingsRoot;
        private Button footerSupportButton;
        private Label footerCopyrightLabel;
        private Button gearButton;

        /// <summary>
        /// The single record of open state. ToggleMenu ignores requests that match it, and
        /// ShowPanel refuses to switch panels while it is false.
        /// </summary>
        public bool IsOpen { get; private set; } = false;

        /// <summary>
        /// Raised with the new state after each actual open or close. A repeated request for the
        /// current state does not raise it.
        /// </summary>
        public event System.Action<bool> MenuToggled;

        public PauseMenuController(System.Action onDisconnectRequested, System.Action onExitRequested)
        {
            this.onDisconnectRequested = onDisconnectRequested;
            this.onExitRequested = onExitRequested;
        }

        public void Initialize(VisualElement rootElement)
        {
            root = rootElement;

            if (root == null)
            {
                return;
            }

            backdrop = root.Q<VisualElement>("Backdrop");
            gearButton = root.Q<Button>("GearButton");
            mainMenuPanel = root.Q<VisualElement>("MainMenuPanel");
            // The title and server caption are found by class inside the main panel, so both are
            // null when the panel itself is missing.
            menuTitleLabel = mainMenuPanel?.Q<Label>(className: "menu-title");
            serverLabel = mainMenuPanel?.Query<Label>(className: "server-label").First();
            serverNameLabel = root.Q<Label>("ServerNameLabel");
            disconnectButton = root.Q<Button>("DisconnectButton");
            settingsNavButton = root.Q<Button>("SettingsNavButton");
            newsButton = root.Q<Button>("NewsButton");
            knowledgeButton = root.Q<Button>("KnowledgeButton");
            exitButton = root.Q<Button>("ExitButton");
            returnButton = root.Q<Button>("ReturnButton");
            settingsPanel = root.Q<VisualElement>("SettingsPanel");
            settingsTitleLabel = settingsPanel?.Q<Label>(className: "panel-title");
            settingsBackButton = root.Q<Button>("SettingsBackButton");
            settingsSaveButton = root.Q<Button>("SettingsSaveButton");
            footerSupportButton = root.Q<Button>("FooterSupport");
            // The first element with the rights class anywhere under the root, or null if there is
            // none.
            footerCopyrightLabel = root.Query<Label>(className: "rights").First();
            // The settings controls are searched for inside the settings panel first and then
            // anywhere under the root, so the tree may place them in either spot.
            settingsRoot = settingsPanel?.Q<VisualElement>("CommonSettingsRoot");

            if (settingsRoot == null)
            {
                settingsRoot = root.Q<VisualElement>("CommonSettingsRoot");
            }

            if (settingsRoot != null)
            {
                SettingsBinder.Bind(settingsRoot);
            }

            // The backdrop is stretched over the whole root and stops pointer down, up and click
            // events with StopImmediatePropagation. While it is shown, those events go no further
            // than its own handlers.
            if (backdrop != null)
            {
                backdrop.style.position = Position.Absolute;
                backdrop.style.left = 0;
                backdrop.style.right = 0;
                backdrop.style.top = 0;
                backdrop.style.bottom = 0;
                backdrop.pickingMode = PickingMode.Position;
                backdrop.AddToClassList("ui-block-input");
                backdrop.RegisterCallback<PointerDownEvent>(evt =>
                {
                    evt.StopImmediatePropagation();
                });
                backdrop.RegisterCallback<PointerUpEvent>(evt =>
                {
                    evt.StopImmediatePropagation();
                });
                backdrop.RegisterCallback<ClickEvent>(evt =>
                {
                    evt.StopImmediatePropagation();
                });
                // All three layers start hidden. Nothing is visible until ToggleMenu(true) runs.
                backdrop.style.display = DisplayStyle.None;
            }

            if (mainMenuPanel != null)
            {
                mainMenuPanel.pickingMode = PickingMode.Position;
                mainMenuPanel.AddToClassList("ui-block-input");
                mainMenuPanel.style.display = DisplayStyle.None;
            }

            if (settingsPanel != null)
            {
                settingsPanel.pickingMode = PickingMode.Position;
                settingsPanel.AddToClassList("ui-block-input");
                settingsPanel.style.display = DisplayStyle.None;
            }

            if (gearButton != null)
            {
                // The gear button toggles against the current state, while Return only closes.
                gearButton.clicked += () => ToggleMenu(!IsOpen);
            }

            if (disconnectButton != null)
            {
                disconnectButton.clicked += () => onDisconnectRequested?.Invoke();
            }

            if (settingsNavButton != null)
            {
                // Settings navigation and Back both go through ShowPanel, which does nothing while
                // the menu is closed.
                settingsNavButton.clicked += () => ShowPanel(true);
            }

            if (newsButton != null)
            {
                newsButton.clicked += () => OpenWeb("news");
            }

            if (knowledgeButton != null)
            {
                knowledgeButton.clicked += () => OpenWeb("codex");
            }

            if (exitButton != null)
            {
                exitButton.clicked += () => onExitRequested?.Invoke();
            }

            if (returnButton != null)
            {
                returnButton.clicked += () => ToggleMenu(false);
            }

            if (footerSupportButton != null)
            {
                footerSupportButton.clicked += () => Application.OpenURL("https://support.game.example");
            }

            if (settingsBackButton != null)
            {
                settingsBackButton.clicked += () => ShowPanel(false);
            }

            if (settingsSaveButton != null)
            {
                // Saves from the same settingsRoot that was bound above, then returns to the main
                // panel. Back returns without calling Save.
                settingsSaveButton.clicked += () =>
                {
                    SettingsBinder.Save(settingsRoot);
                    ShowPanel(false);
                };
            }

            if (root != null)
            {
                root.pickingMode = PickingMode.Position;
            }

            if (serverNameLabel != null)
            {
                // Computed once here, so a later change to the configured URL does not show until
                // Initialize runs again.
                serverNameLabel.text = ResolveServerDisplayName();
            }

            // Centering styles are applied even while the panels are hidden, so they appear
            // centered the first time they are shown.
            CenterPanels();

            IsOpen = false;

            L10n.Apply(menuTitleLabel, "menu.title");
            if (serverLabel != null)
            {
                serverLabel.text = L10n.UI("menu.server_label");
            }
            L10n.Apply(disconnectButton, "menu.disconnect");
            L10n.Apply(settingsNavButton, "menu.settings");
            L10n.Apply(newsButton, "menu.news");
            L10n.Apply(knowledgeButton, "menu.knowledge");
            L10n.Apply(exitButton, "menu.exit_game");
            L10n.Apply(returnButton, "menu.return");
            L10n.Apply(footerSupportButton, "menu.footer.support");
            if (footerCopyrightLabel != null)
            {
                footerCopyrightLabel.text = L10n.UI("menu.footer.rights");
            }
            L10n.Apply(settingsTitleLabel, "settings.title");
            L10n.Apply(settingsBackButton, "settings.back");
            L10n.Apply(settingsSaveButton, "settings.save");
        }

        public void ToggleMenu(bool open)
        {
            // Repeated requests return here, so MenuToggled fires only on an actual change.
            if (IsOpen == open)
            {
                return;
            }

            IsOpen = open;

            if (backdrop != null)
            {
                backdrop.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
            }

            // Closing hides both panels, so a menu closed from the settings view reopens on the
            // main panel.
            if (!open)
            {
                // Ensure both panels are hidden when closing
                if (mainMenuPanel != null)
                {
                    mainMenuPanel.style.display = DisplayStyle.None;
                }
                if (settingsPanel != null)
                {
                    settingsPanel.style.display = DisplayStyle.None;
                }
            }
            else
            {
                // When opening, show main menu
                if (mainMenuPanel != null)
                {
                    mainMenuPanel.style.display = DisplayStyle.Flex;
                }
            }

            MenuToggled?.Invoke(IsOpen);
        }

        private void ShowPanel(bool settings)
        {
            // Ignored while closed, so a panel can never be shown without the backdrop behind it.
            if (!IsOpen)
            {
                return;
            }

            // Exactly one panel is made visible: settings replaces the main panel, and going back
            // restores it.
            if (settings)
            {
                // Explicitly set main menu panel to display none
                if (mainMenuPanel != null)
                {
                    mainMenuPanel.style.display = DisplayStyle.None;
                }

                if (settingsPanel != null)
                {
                    settingsPanel.style.display = DisplayStyle.Flex;
                }
            }
            else
            {
                // Explicitly set settings panel to display none
                if (settingsPanel != null)
                {
                    settingsPanel.style.display = DisplayStyle.None;
                }

                if (mainMenuPanel != null)
                {
                    mainMenuPanel.style.display = DisplayStyle.Flex;
                }
            }
        }

        private void CenterPanels()
        {
            if (mainMenuPanel != null)
            {
                mainMenuPanel.style.position = Position.Absolute;
                // Left and top at 50% put the panel's corner at the root's center, and the -50%
                // translate shifts it back by half its own size. For example, a 400×300 panel in a
                // 1920×1080 root ends up with its top-left corner at 760,390.
                mainMenuPanel.style.left = Length.Percent(50);
                mainMenuPanel.style.top = Length.Percent(50);
                mainMenuPanel.style.translate = new Translate(Length.Percent(-50), Length.Percent(-50));
            }

            if (settingsPanel != null)
            {
                settingsPanel.style.position = Position.Absolute;
                settingsPanel.style.left = Length.Percent(50);
                settingsPanel.style.top = Length.Percent(50);
                settingsPanel.style.translate = new Translate(Length.Percent(-50), Length.Percent(-50));
            }
        }

        private string ResolveServerDisplayName()
        {
            ApplicationConfiguration.Load();

            string url = ApplicationConfiguration.WebSocketUrlIscaroth;
            // If the URL contains the known server name in any letter case, that fixed short name
            // is returned. Any other non-blank URL is shown in full, and a blank or missing one
            // falls back to a generic label.
            if (!string.IsNullOrWhiteSpace(url))
            {
                if (url.ToLower().Contains("iscaroth"))
                {
                    return "Iscaroth";
                }

                return url;
            }

            return "Server";
        }

        private void OpenWeb(string path)
        {
            ApplicationConfiguration.Load();

            // Only a null configured base falls back to the built-in default. An empty string is
            // kept as it is.
            string baseUrl = ApplicationConfiguration.WebBaseUrl ?? "https://game.example";
            // Uses the selected locale's code, or en when no locale is selected yet.
            string lang = LocalizationSettings.SelectedLocale != null
                ? LocalizationSettings.SelectedLocale.Identifier.Code
                : "en";

            // Trimming leaves exactly one slash on each side of the language code. For example, a
            // base ending in a slash, locale fr and path news give base/fr/news.
            Application.OpenURL(baseUrl.TrimEnd('/') + "/" + lang + "/" + path.TrimStart('/'));
        }
    }
}
