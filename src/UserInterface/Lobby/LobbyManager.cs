/*
 * Runs the lobby screen: Awake finds its UI document, looks up the buttons, character list,
 * creation form and settings panel, wires their handlers and starts loading the player's
 * characters. The characters list is shared by the ListView and every reload, and
 * selectedCharacter gates the play and delete buttons. Create and delete call CharacterService
 * coroutines and then reload the list. Play and logout load the game or main menu scene
 * asynchronously, feeding progress to the global loading overlay and holding activation until
 * loading reaches 0.9.
 */
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.Auth;
using Assets.Scripts.Configuration;
using Assets.Scripts.Core;
using Assets.Scripts.GamePlay.Network;
using static Assets.Scripts.GamePlay.Network.CharacterService;
using Assets.Scripts.Infrastructure.Loading;
using Assets.Scripts.Localization;
using Assets.Scripts.UserInterface.Common;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Assets.Scripts.UserInterface.Lobby
{
    public class LobbyManager : MonoBehaviour
    {
        [SerializeField] private UIDocument uiDocument;

        private Label lobbyTitleLabel;
        private Button playButton;
        private Button settingsButton;
        private Button logoutButton;
        private Button exitButton;
        /// <summary>
        /// Backing list for the ListView; it is bound once as itemsSource and then refilled in
        /// place, never replaced.
        /// </summary>
        private readonly List<CharacterData> characters = new List<CharacterData>();
        private Label yourCharactersLabel;
        private ListView characterListView;
        private Button deleteCharacterButton;
        private Label createCharacterLabel;
        private TextField characterNameField;
        private DropdownField characterServerDropdown;
        private Button createCharacterButton;
        private VisualElement settingsPanel;
        private Label settingsTitleLabel;
        private Button settingsCloseButton;
        private Button settingsSaveButton;
        private VisualElement settingsRoot;
        private VisualElement backdrop;
        /// <summary>
        /// Set from the list's selection and cleared on each reload; the play and delete actions
        /// act on it.
        /// </summary>
        private CharacterData selectedCharacter;

        private void Awake()
        {
            // Configuration is loaded first, before any UI lookup or service call in this method.
            ApplicationConfiguration.Load();
            if (uiDocument == null)
            {
                uiDocument = GetComponent<UIDocument>();
            }
            if (uiDocument == null)
            {
                uiDocument = FindFirstObjectByType<UIDocument>();
            }
            if (uiDocument == null)
            {
                enabled = false;
                return;
            }

            uiDocument.sortingOrder = 1000f;

            // The root is read once here without waiting for later frames; a null root disables
            // the lobby.
            VisualElement root = uiDocument.rootVisualElement;
            if (root == null)
            {
                enabled = false;
                return;
            }

            // The title is the first Label carrying the "title" class, not an element looked up by
            // name.
            lobbyTitleLabel = root.Query<Label>(null, "title").First();
            playButton = root.Q<Button>("PlayButton");
            settingsButton = root.Q<Button>("SettingsButton");
            logoutButton = root.Q<Button>("LogoutButton");
            exitButton = root.Q<Button>("ExitButton");
            yourCharactersLabel = root.Q<Label>("YourCharactersLabel");
            characterListView = root.Q<ListView>("CharacterListView");
            deleteCharacterButton = root.Q<Button>("DeleteCharacterButton");
            createCharacterLabel = root.Q<Label>("CreateCharacterLabel");
            characterNameField = root.Q<TextField>("CharacterNameField");
            characterServerDropdown = root.Q<DropdownField>("CharacterServerDropdown");
            createCharacterButton = root.Q<Button>("CreateCharacterButton");
            settingsPanel = root.Q<VisualElement>("SettingsPanel");
            settingsTitleLabel = settingsPanel?.Q<Label>(null, "panel-title");
            settingsCloseButton = root.Q<Button>("SettingsCloseButton");
            settingsSaveButton = root.Q<Button>("SettingsSaveButton");
            // CommonSettingsRoot is searched inside the settings panel first, then anywhere in the
            // document.
            settingsRoot = settingsPanel?.Q<VisualElement>("CommonSettingsRoot");
            if (settingsRoot == null)
            {
                settingsRoot = root.Q<VisualElement>("CommonSettingsRoot");
            }
            backdrop = root.Q<VisualElement>("Backdrop");

            if (backdrop != null)
            {
                // Position picking lets the backdrop receive pointer events, and stopping them
                // immediately keeps them from reaching other handlers on it or its ancestors.
                backdrop.pickingMode = PickingMode.Position;
                backdrop.RegisterCallback<PointerDownEvent>(e => e.StopImmediatePropagation());
                backdrop.RegisterCallback<PointerUpEvent>(e => e.StopImmediatePropagation());
                backdrop.RegisterCallback<ClickEvent>(e => e.StopImmediatePropagation());
                // The backdrop starts hidden; how it looks then depends on the "hidden" class in
                // the stylesheet.
                HideBackdrop();
            }

            if (settingsPanel != null)
            {
                settingsPanel.style.display = DisplayStyle.None;
                settingsPanel.pickingMode = PickingMode.Position;
            }
            if (settingsRoot != null)
            {
                SettingsBinder.Bind(settingsRoot);
            }

            if (playButton != null)
            {
                playButton.clicked += OnPlayClicked;
            }
            if (settingsButton != null)
            {
                settingsButton.clicked += () => ToggleSettingsPanel(true);
            }
            if (logoutButton != null)
            {
                logoutButton.clicked += OnLogoutClicked;
            }
            if (exitButton != null)
            {
                exitButton.clicked += OnExitClicked;
            }
            if (deleteCharacterButton != null)
            {
                deleteCharacterButton.clicked += OnDeleteCharacterClicked;
            }
            if (settingsCloseButton != null)
            {
                settingsCloseButton.clicked += () => ToggleSettingsPanel(false);
            }
            if (settingsSaveButton != null)
            {
                // Save writes the bound settings before the panel closes; the close button closes
                // without saving.
                settingsSaveButton.clicked += () =>
                {
                    SettingsBinder.Save(settingsRoot);
                    ToggleSettingsPanel(false);
                };
            }

            SetupCharacterListView();
            SetupCreateCharacterForm();
            // Both buttons start disabled until a character is selected; the list view is set up
            // before LoadCharacters starts so its callback can rebuild it.
            UpdateCharacterSelectionButtons(false);
            StartCoroutine(LoadCharacters());

            L10n.Apply(lobbyTitleLabel, "lobby.title");
            L10n.Apply(playButton, "lobby.play");
            L10n.Apply(settingsButton, "lobby.settings");
            L10n.Apply(logoutButton, "lobby.logout");
            L10n.Apply(exitButton, "lobby.exit");
            L10n.Apply(yourCharactersLabel, "lobby.your_characters");
            L10n.Apply(deleteCharacterButton, "lobby.delete_character");
            L10n.Apply(createCharacterLabel, "lobby.create_section");
            if (characterNameField != null)
            {
                // The text field and dropdown carry a separate label property, so their labels are
                // set directly instead of through L10n.Apply.
                characterNameField.label = L10n.UI("lobby.create.name_label");
            }
            if (characterServerDropdown != null)
            {
                characterServerDropdown.label = L10n.UI("lobby.create.server_label");
            }
            L10n.Apply(createCharacterButton, "lobby.create.create_button");
            L10n.Apply(settingsTitleLabel, "settings.title");
            L10n.Apply(settingsSaveButton, "settings.save");
        }

        private void SetupCharacterListView()
        {
            if (characterListView == null)
            {
                return;
            }

            characterListView.itemsSource = characters;
            characterListView.selectionType = SelectionType.Single;
            // A fixed row height of 44 lets the ListView size and reuse rows without measuring
            // them.
            characterListView.fixedItemHeight = 44f;
            // Rows are created and reused by the ListView; bindItem finds the labels by the names
            // given here, so the two must match.
            characterListView.makeItem = () =>
            {
                VisualElement item = new VisualElement
                {
                    style =
                    {
                        flexDirection = FlexDirection.Row,
                        alignItems = Align.Center,
                    },
                };
                Label nameLabel = new Label { name = "NameLabel" };
                nameLabel.style.flexGrow = 1f;
                nameLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
                Label metaLabel = new Label { name = "MetaLabel" };
                metaLabel.style.width = 240f;
                metaLabel.style.unityTextAlign = TextAnchor.MiddleRight;
                item.Add(nameLabel);
                item.Add(metaLabel);
                return item;
            };
            characterListView.bindItem = (ve, index) =>
            {
                CharacterData data = characters[index];
                Label nameLabel = ve.Q<Label>("NameLabel");
                Label metaLabel = ve.Q<Label>("MetaLabel");
                nameLabel.text = data.Name;
                // Meta text is the server, a bullet and the creation date as year-month-day.
                metaLabel.text = $"{data.Server} • {data.CreatedAt:yyyy-MM-dd}";
            };
            // Only the first selected item is kept; an empty selection clears selectedCharacter
            // and disables the buttons.
            characterListView.selectionChanged += (IEnumerable<object> selection) =>
            {
                selectedCharacter = null;
                foreach (object item in selection)
                {
                    selectedCharacter = item as CharacterData;
                    break;
                }

                UpdateCharacterSelectionButtons(selectedCharacter != null);
            };
        }

        private void SetupCreateCharacterForm()
        {
            if (characterServerDropdown != null)
            {
                // The server dropdown offers a single fixed choice, selected by default.
                characterServerDropdown.choices = new List<string> { "Iscaroth" };
                characterServerDropdown.index = 0;
            }
            if (createCharacterButton != null)
            {
                createCharacterButton.clicked += () =>
                {
                    // The name is trimmed, so a blank or spaces-only name, or no server value,
                    // does nothing.
                    string name = characterNameField?.value?.Trim();
                    string server = characterServerDropdown?.value;
                    if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(server))
                    {
                        return;
                    }

                    // The callback clears the name field and reloads the list without checking the
                    // result.
                    StartCoroutine(CharacterService.CreateCharacter(name, server, result =>
                    {
                        characterNameField?.SetValueWithoutNotify(string.Empty);
                        StartCoroutine(LoadCharacters());
                    }));
                };
            }
        }

        private void ToggleSettingsPanel(bool shouldShow)
        {
            if (settingsPanel == null)
            {
                return;
            }

            // Showing brings the panel to the front, makes it clickable and focused and shows the
            // backdrop; hiding only hides the backdrop besides the panel.
            settingsPanel.style.display = shouldShow ? DisplayStyle.Flex : DisplayStyle.None;
            if (shouldShow)
            {
                settingsPanel.BringToFront();
                settingsPanel.pickingMode = PickingMode.Position;
                settingsPanel.Focus();
                ShowBackdrop();
            }
            else
            {
                HideBackdrop();
            }
        }

        private void ShowBackdrop()
        {
            if (backdrop == null)
            {
                return;
            }
            backdrop.RemoveFromClassList("hidden");
        }

        private void HideBackdrop()
        {
            if (backdrop == null)
            {
                return;
            }
            // The class is added only if it is not already present.
            if (!backdrop.ClassListContains("hidden"))
            {
                backdrop.AddToClassList("hidden");
            }
        }

        private IEnumerator LoadCharacters()
        {
            yield return CharacterService.GetMyCharacters(result =>
            {
                // The list is cleared before the result is checked, so a failed or empty fetch
                // shows no characters.
                characters.Clear();
                if (result.IsSuccess && result.Data != null)
                {
                    characters.AddRange(result.Data);
                }

                // Rebuild redraws rows from the refreshed list; the selection is reset because old
                // indices may no longer match the new contents.
                characterListView?.Rebuild();
                selectedCharacter = null;
                UpdateCharacterSelectionButtons(false);
            });
        }

        private void OnDeleteCharacterClicked()
        {
            if (selectedCharacter == null)
            {
                return;
            }

            StartCoroutine(CharacterService.DeleteCharacter(
                selectedCharacter.CharacterId,
                result =>
                {
                    // A failed delete leaves the list as it is.
                    if (!result.IsSuccess)
                    {
                        return;
                    }
                    StartCoroutine(LoadCharacters());
                }));
        }

        private void OnPlayClicked()
        {
            if (selectedCharacter == null)
            {
                return;
            }
            // Play is disabled so that repeated clicks cannot start another load while the scene
            // loads.
            playButton?.SetEnabled(false);

            GlobalLoadingOverlay.Show(L10n.UI("overlay.connecting"));

            // The chosen character's id is stored as a string in GameBootstrap before the scene
            // load starts.
            GameBootstrap.SelectedCharacterId = selectedCharacter.CharacterId.ToString();
            StartCoroutine(LoadGameWithOverlay());
        }

        private IEnumerator LoadGameWithOverlay()
        {
            AsyncOperation operation = SceneManager.LoadSceneAsync(SceneNames.Game, LoadSceneMode.Single);
            // With activation held back, Unity reports progress only up to 0.9 and stops there, so
            // the loop ends at that point and activation follows.
            operation.allowSceneActivation = false;

            while (operation.progress < 0.9f)
            {
                GlobalLoadingOverlay.SetProgress(operation.progress, animate: true);
                yield return null;
            }

            operation.allowSceneActivation = true;
        }

        private void OnLogoutClicked()
        {
            // Logout runs before the main menu load starts.
            AuthService.Logout();
            StartCoroutine(LogoutWithOverlay());
        }

        private void OnExitClicked()
        {
            // Window state and PlayerPrefs are written out before the application quits.
            Windowing.SaveWindowedSnapshotNow();
            PlayerPrefs.Save();
            Application.Quit();
        }

        private void UpdateCharacterSelectionButtons(bool hasSelection)
        {
            // Play and delete are enabled only while a character is selected.
            playButton?.SetEnabled(hasSelection);
            deleteCharacterButton?.SetEnabled(hasSelection);
        }

        private IEnumerator LogoutWithOverlay()
        {
            GlobalLoadingOverlay.Show(L10n.UI("overlay.loading"));

            AsyncOperation operation = SceneManager.LoadSceneAsync(SceneNames.MainMenu, LoadSceneMode.Single);
            operation.allowSceneActivation = false;

            while (operation.progress < 0.9f)
            {
                GlobalLoadingOverlay.SetProgress(operation.progress, animate: true);
                yield return null;
            }

            // Here the overlay is completed and given 0.05 seconds of unscaled time before the
            // main menu activates, unlike the game load, which leaves the overlay open.
            GlobalLoadingOverlay.CompleteAndHide();
            yield return new WaitForSecondsRealtime(0.05f);
            operation.allowSceneActivation = true;
        }
    }
}
