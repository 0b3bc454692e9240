/*
 * Loads the Login, Lobby and Game views the way the scenes do and checks them against the
 * controllers and binders that drive them. Each test builds a UIDocument through View and queries
 * elements by name or class. It then either inspects the tree or acts on it through UIInput
 * clicks, flips, choices and drags. The assertions cover display, enabled state, text, positions
 * and the engine settings written by SettingsBinder. The overlay test steps frames with
 * TestEngine, because GlobalLoadingOverlay's document appears only after frames run and hides on a
 * timer.
 */
using Assets.Scripts.Infrastructure.Loading;
using Assets.Scripts.UserInterface.Common;
using Assets.Scripts.UserInterface.Game;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Game.Tests
{
    public class UiTests
    {
        public UiTests()
        {
            // Reset before each test clears objects left by earlier tests, such as the overlay
            // document that OverlayRoot searches for. It also gives the settings tests a fresh
            // PlayerPrefs file to read and write.
            TestEngine.Reset();
        }

        /// <summary>A document holding the view, loaded as the scenes load it.</summary>
        private static VisualElement View(string view)
        {
            // The asset is loaded from Resources under UI/ followed by the view name, and the
            // document's root element is returned for the tests to query.
            var document = new GameObject(view).AddComponent<UIDocument>();
            document.visualTreeAsset = Resources.Load<VisualTreeAsset>("UI/" + view);
            return document.rootVisualElement;
        }

        /// <summary>
        /// Reads the inline style rather than the resolved one, so it reflects what the controllers
        /// set on the element.
        /// </summary>
        private static bool Shown(VisualElement e) => e.style.display.value == DisplayStyle.Flex;

        /// <summary>
        /// Shared by the Lobby and Game rows; the leading '|' makes it append as further groups
        /// after each row's last group.
        /// </summary>
        private const string SettingsBlock = "|VisualElement CommonSettingsRoot|DropdownField DisplayModeDropdown ResolutionDropdown FpsDropdown|Toggle VSyncToggle|Label .slider-label|Slider VolumeSlider";

        /// <summary>Each group is a type then the names (or .classes) the controllers look that type up by.</summary>
        [Theory]
        [InlineData("Login", "Label .title ErrorLabel|TextField EmailField PasswordField|Toggle RememberMeToggle|Button ForgotPasswordButton LoginButton RegisterButton LangPLButton LangENButton|VisualElement .register-row")]
        [InlineData("Lobby", "Label .title YourCharactersLabel CreateCharacterLabel .panel-title|Button PlayButton SettingsButton LogoutButton ExitButton DeleteCharacterButton CreateCharacterButton SettingsCloseButton SettingsSaveButton|ListView CharacterListView|TextField CharacterNameField|DropdownField CharacterServerDropdown|VisualElement Backdrop SettingsPanel" + SettingsBlock)]
        [InlineData("Game", "VisualElement HpOrbFill ManaOrbFill InventoryPanel InventoryHeader Backdrop MainMenuPanel SettingsPanel|Label HpOrbText ManaOrbText InventoryTitleLabel InventoryEquipmentLabel InventoryBagLabel LevelLabel LevelValueLabel ExpLabel ExpValueLabel SilverLabel SilverValueLabel .menu-title .server-label ServerNameLabel .panel-title .rights|ProgressBar ExpBar|ListView InventoryListView|Button InventoryButton InventoryCloseButton GearButton DisconnectButton SettingsNavButton NewsButton KnowledgeButton ExitButton ReturnButton SettingsBackButton SettingsSaveButton FooterSupport" + SettingsBlock)]
        public void ViewsHoldEveryElementTheControllersLookUp(string view, string groups)
        {
            var root = View(view);
            foreach (var group in groups.Split('|'))
            {
                // The first word names a UIElements type, resolved by reflection from the assembly
                // that defines VisualElement; the remaining words are the keys checked against it.
                var words = group.Split(' ');
                var type = typeof(VisualElement).Assembly.GetType("UnityEngine.UIElements." + words[0]);
                foreach (var key in words[1..])
                {
                    // A key starting with a dot is matched as a class name without the dot, and
                    // any other key as an element name. For example, ".title" finds the first
                    // element carrying class title.
                    var found = key.StartsWith(".") ? root.Q<VisualElement>(className: key.Substring(1)) : root.Q<VisualElement>(key);
                    // A missing element comes back null, which IsInstanceOfType rejects, so
                    // absence and a wrong type fail with the same message.
                    Assert.True(type.IsInstanceOfType(found), $"{view} lacks {words[0]} {key}");
                }
            }
            if (view == "Login")
            {
                // Login also needs a second Label with class label and a Label inside the register
                // row, which the group strings cannot express.
                Assert.NotNull(root.Query<Label>(className: "label").AtIndex(1));
                Assert.NotNull(root.Q<VisualElement>(className: "register-row").Q<Label>());
            }
        }

        [Fact]
        public void SettingsGreyFpsWhileVSyncOnAndResolutionWhenBorderless()
        {
            // SettingsBinder gets only the CommonSettingsRoot subtree, the same element the save
            // test binds in the Game view.
            var root = View("Lobby").Q<VisualElement>("CommonSettingsRoot");
            SettingsBinder.Bind(root);
            var vsync = root.Q<Toggle>("VSyncToggle");
            var fps = root.Q<DropdownField>("FpsDropdown");
            var mode = root.Q<DropdownField>("DisplayModeDropdown");
            var resolution = root.Q<DropdownField>("ResolutionDropdown");

            // With an empty PlayerPrefs file, binding leaves VSync on and the FPS dropdown greyed
            // out. Each Flip changes the toggle with notification, and FPS enablement follows it
            // both ways.
            Assert.True(vsync.value);
            Assert.False(fps.enabledSelf);
            Assert.True(UIInput.Flip(vsync));
            Assert.True(fps.enabledSelf);
            Assert.True(UIInput.Flip(vsync));
            Assert.False(fps.enabledSelf);

            // Display mode choice 1 greys out the resolution dropdown, and choice 0 enables it
            // again.
            Assert.True(UIInput.Choose(mode, 1));
            Assert.False(resolution.enabledSelf);
            Assert.True(UIInput.Choose(mode, 0));
            Assert.True(resolution.enabledSelf);
        }

        [Fact]
        public void SettingsSaveAppliesWhatTheControlsHold()
        {
            var root = View("Game").Q<VisualElement>("CommonSettingsRoot");
            SettingsBinder.Bind(root);
            var mode = root.Q<DropdownField>("DisplayModeDropdown");
            var resolution = root.Q<DropdownField>("ResolutionDropdown");
            // Held without notifying, so only Save can apply them.
            mode.SetValueWithoutNotify(mode.choices[0]);
            resolution.SetValueWithoutNotify("1600×900");
            root.Q<Toggle>("VSyncToggle").SetValueWithoutNotify(false);
            root.Q<DropdownField>("FpsDropdown").SetValueWithoutNotify("120");
            root.Q<Slider>("VolumeSlider").SetValueWithoutNotify(0.4f);

            SettingsBinder.Save(root);

            // Mode choice 0 is expected to map to ExclusiveFullScreen, and the resolution text
            // 1600×900 to width 1600 and height 900.
            Assert.Equal((FullScreenMode.ExclusiveFullScreen, 1600, 900), (Screen.fullScreenMode, Screen.width, Screen.height));
            // VSync off is expected as vSyncCount 0, and the FPS text "120" as a target frame rate
            // of 120.
            Assert.Equal((0, 120), (QualitySettings.vSyncCount, Application.targetFrameRate));
            // The slider's 0.4 is stored under settings.music and compared to three decimal
            // places.
            Assert.Equal(0.4f, PlayerPrefs.GetFloat("settings.music"), 3);
        }

        [Fact]
        public void HudClampsValuesAndSizesOrbs()
        {
            var root = View("Game");
            var hud = new GameHudController();
            hud.Initialize(root);

            // Values above the maximum are clamped, so HP 150 of 100 shows "100 / 100" and a full
            // orb.
            hud.SetHealth(150, 100);
            hud.SetMana(30, 60);
            hud.SetExp(250, 200);
            Assert.Equal("100 / 100", root.Q<Label>("HpOrbText").text);
            // Fill height is a percentage of the maximum: full health gives 100, and 30 of 60 mana
            // gives 50 percent.
            Assert.Equal(100f, root.Q<VisualElement>("HpOrbFill").style.height.value.value, 3);
            Assert.Equal("30 / 60", root.Q<Label>("ManaOrbText").text);
            Assert.Equal(new Length(50f, LengthUnit.Percent), root.Q<VisualElement>("ManaOrbFill").style.height.value);
            var exp = root.Q<ProgressBar>("ExpBar");
            // Experience is clamped the same way, so 250 against 200 sets the bar to 200 of 200.
            Assert.Equal((200f, 200f), (exp.value, exp.highValue));

            // A maximum of 0 is raised to 1 and negative health to 0, so the text reads "0 / 1"
            // and the fill height is 0.
            hud.SetHealth(-5, 0);
            Assert.Equal("0 / 1", root.Q<Label>("HpOrbText").text);
            Assert.Equal(0f, root.Q<VisualElement>("HpOrbFill").style.height.value.value);
        }

        [Fact]
        public void PauseMenuOpensOnGearShowsSettingsOnlyWhileOpenAndClosingHidesBoth()
        {
            var root = View("Game");
            var menu = new PauseMenuController(null, null);
            menu.Initialize(root);
            var backdrop = root.Q<VisualElement>("Backdrop");
            var main = root.Q<VisualElement>("MainMenuPanel");
            var settings = root.Q<VisualElement>("SettingsPanel");
            var gear = root.Q<Button>("GearButton");
            var settingsNav = root.Q<Button>("SettingsNavButton");
            // Backdrop, main panel and settings panel all start hidden before the gear is pressed.
            Assert.False(Shown(backdrop) || Shown(main) || Shown(settings));

            Assert.True(UIInput.Click(gear));
            Assert.True(menu.IsOpen);
            // Opening shows the backdrop and main panel but not settings. The settings button
            // swaps the main panel for settings, and the back button swaps them back.
            Assert.True(Shown(backdrop) && Shown(main) && !Shown(settings));
            Assert.True(UIInput.Click(settingsNav));
            Assert.True(!Shown(main) && Shown(settings));
            Assert.True(UIInput.Click(root.Q<Button>("SettingsBackButton")));
            Assert.True(Shown(main) && !Shown(settings));

            // Closing from the gear while settings shows hides all three. Reopening later starts
            // on the main panel, not on settings.
            Assert.True(UIInput.Click(settingsNav));
            Assert.True(UIInput.Click(gear));
            Assert.False(menu.IsOpen);
            Assert.False(Shown(backdrop) || Shown(main) || Shown(settings));
            // A settings request reaching the hidden menu does not show the panel.
            settingsNav.RaiseClicked();
            Assert.False(Shown(settings));

            Assert.True(UIInput.Click(gear));
            Assert.True(Shown(main) && !Shown(settings));
        }

        [Fact]
        public void InventoryTogglesFromItsButtonClosesFromCloseButtonAndMovesByHeaderDrag()
        {
            var root = View("Game");
            new InventoryController().Initialize(root);
            var panel = root.Q<VisualElement>("InventoryPanel");
            var button = root.Q<Button>("InventoryButton");
            // The panel starts hidden; each click on the inventory button toggles it, and the
            // close button hides it.
            Assert.False(Shown(panel));

            Assert.True(UIInput.Click(button));
            Assert.True(Shown(panel));
            Assert.True(UIInput.Click(button));
            Assert.False(Shown(panel));
            Assert.True(UIInput.Click(button));
            Assert.True(UIInput.Click(root.Q<Button>("InventoryCloseButton")));
            Assert.False(Shown(panel));

            UIInput.Click(button);
            var header = root.Q<VisualElement>("InventoryHeader");
            // Positions are read from resolvedStyle before dragging. The drags of (5, -3) and (10,
            // 20) add up to 15 right and 17 down.
            float left = panel.resolvedStyle.left, top = panel.resolvedStyle.top;
            Assert.True(UIInput.Drag(header, 5f, -3f));
            Assert.True(UIInput.Drag(header, 10f, 20f));
            Assert.Equal((left + 15f, top + 17f), (panel.resolvedStyle.left, panel.resolvedStyle.top));
            // A finished drag must release mouse capture on the header.
            Assert.False(header.HasMouseCapture());
        }

        private static VisualElement OverlayRoot()
        {
            // Searches every UIDocument for an element named GLO_Root and returns null while none
            // holds it. This is how the overlay test tells whether the overlay has been built yet.
            foreach (var document in Object.FindAll<UIDocument>())
            {
                var root = document.rootVisualElement.Q<VisualElement>("GLO_Root");
                if (root != null)
                {
                    return root;
                }
            }
            return null;
        }

        [Fact]
        public void OverlayKeepsEarlyShowAndTitleMapsProgressAndHidesAfterMinimumTime()
        {
            // Show, the title and the progress are set before any frame runs, while no overlay
            // exists. They must be kept and appear once frames build it, within two seconds of
            // real time.
            GlobalLoadingOverlay.Show("Signing in");
            GlobalLoadingOverlay.SetTitle("Loading lobby");
            GlobalLoadingOverlay.SetProgress(0.25f, animate: true);
            Assert.Null(OverlayRoot());
            Assert.True(TestEngine.Until(() => OverlayRoot() != null, 2));

            var overlay = OverlayRoot();
            var bar = overlay.Q<ProgressBar>("LoadingProgress");
            Assert.True(Shown(overlay));
            Assert.Equal("Loading lobby", overlay.Q<Label>("LoadingTitle").text);
            // Progress from 0 to 1 maps onto the bar's 0 to 100 scale. 0.25 shows 25 and 0.42
            // shows 42 at once despite animate, and 1.5 is clamped to 100.
            Assert.Equal(25f, bar.value, 3);
            GlobalLoadingOverlay.SetProgress(0.42f, animate: true);
            Assert.Equal(42f, bar.value, 3);
            GlobalLoadingOverlay.SetProgress(1.5f, animate: true);
            Assert.Equal(100f, bar.value, 3);

            GlobalLoadingOverlay.SetProgress(0.5f, animate: true);
            // CompleteAndHide is expected to fill the bar to 100 from 0.5, with the overlay
            // staying shown until its minimum display time passes.
            GlobalLoadingOverlay.CompleteAndHide();
            // 0.5 s at 60 frames a second: still under the 0.6 s minimum.
            TestEngine.Frames(30);
            Assert.True(Shown(overlay));
            // Until keeps stepping frames against the real-time limit until the overlay is hidden.
            Assert.True(TestEngine.Until(() => !Shown(overlay), 2));
            Assert.Equal(100f, bar.value, 3);
        }
    }
}
