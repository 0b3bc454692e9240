// The game's jobs, each through the scenes as example/ composes them, driven by console commands against the
// stand-in server.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Assets.Scripts.Audio;
using Assets.Scripts.Auth;
using Assets.Scripts.Configuration;
using Assets.Scripts.Core;
using Assets.Scripts.GamePlay.Network;
using Assets.Scripts.Infrastructure.Loading;
using Assets.Scripts.UserInterface.Game;
using Example;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// Runs each player journey end to end through the game's scenes. One server process is shared
    /// across this class's tests through the fixture, and it keeps its state between them, so the
    /// helpers make fresh character names instead of counting on a clean slate.
    /// </summary>
    public class JourneyTests : IClassFixture<GameServerFixture>
    {
        /// <summary>
        /// The order matters. The server must answer before any scene talks to it, and the engine
        /// is reset so nothing from an earlier test survives. Scenes are registered before the
        /// player starts on the main menu, and two frames let that menu's UI build before a test
        /// sends commands.
        /// </summary>
        public JourneyTests(GameServerFixture server)
        {
            server.Start();
            TestEngine.Reset();
            GameScenes.Register();
            Player.Start(SceneNames.MainMenu);
            TestEngine.Frames(2);
        }

        /// <summary>
        /// Every console command here must answer "ok", so a command the console rejects fails the
        /// test at that step rather than later at an assertion.
        /// </summary>
        static void Ok(string command) => Assert.Equal("ok", EngineConsole.Execute(command));

        static bool InScene(string name) => SceneManager.GetActiveScene().name == name;

        /// <summary>
        /// Gives null when no element by that name is shown or it is not a T, which the tests use
        /// to assert that a panel is gone.
        /// </summary>
        static T Shown<T>(string name) where T : VisualElement => UIInput.Find(name) as T;

        static List<string> CharacterNames()
        {
            var names = new List<string>();
            // Names are read from the CharacterData items bound to the list, not from its visible
            // rows.
            foreach (CharacterService.CharacterData c in Shown<ListView>("CharacterListView").itemsSource) names.Add(c.Name);
            return names;
        }

        static void SignIn()
        {
            Ok("fill EmailField test@example.com");
            Ok("fill PasswordField secret123");
            Ok("click LoginButton");
            // Waiting for at least one listed character, and not just for the Lobby scene, means
            // the character list has arrived before callers read it or pick from it.
            Assert.True(TestEngine.Until(() => InScene(SceneNames.Lobby) && CharacterNames().Count > 0));
        }

        static string CreateCharacter()
        {
            // Eight hex digits from a new GUID keep names distinct across tests that share one
            // server, giving names shaped like "Hero3f9a0c1b".
            string name = "Hero" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Ok("fill CharacterNameField " + name);
            Ok("click CreateCharacterButton");
            Assert.True(TestEngine.Until(() => CharacterNames().Contains(name)));
            return name;
        }

        /// <summary>Signs in, makes a new character (so no earlier test's session holds it) and enters the world.</summary>
        static GameObject EnterGame()
        {
            SignIn();
            string name = CreateCharacter();
            // The index is looked up after creation because the list order comes from the server,
            // not from the order of creation.
            Ok("choose CharacterListView " + CharacterNames().IndexOf(name));
            Ok("click PlayButton");
            // The wait ends once the local player has spawned; the two extra frames let whatever
            // follows the player catch up before tests read positions.
            Assert.True(TestEngine.Until(() => InScene(SceneNames.Game) && NetworkClient.Instance != null && NetworkClient.Instance.IsLocalSpawned));
            TestEngine.Frames(2);
            // The root of the first name tag found is taken as the player object whose transform
            // and Animator the tests read.
            return GameObject.FindFirstObjectByType<NameTag>().transform.root.gameObject;
        }

        /// <summary>The screen pixel (origin bottom-left) where the main camera shows a world point.</summary>
        static string At(Vector3 world)
        {
            // Rotating the offset by the conjugate of the camera's rotation, which is the inverse
            // for a unit quaternion, gives the point in camera space with z pointing forward.
            var cam = Camera.main;
            var q = cam.transform.rotation;
            var local = new Quaternion(-q.x, -q.y, -q.z, q.w) * (world - cam.transform.position);
            float tanHalf = (float)Math.Tan(cam.fieldOfView * Mathf.Deg2Rad / 2f);
            // Dividing by depth times the half-angle tangent (times the aspect ratio for x) gives
            // -1..1 across the view, which is then mapped to pixels. A point on the camera's
            // forward axis has local.x = 0 and lands at width/2, for example 960 on a 1920-wide
            // screen. This only holds for points in front of the camera, where local.z > 0.
            float x = (local.x / (local.z * tanHalf * Screen.width / Screen.height) + 1f) / 2f * Screen.width;
            float y = (local.y / (local.z * tanHalf) + 1f) / 2f * Screen.height;
            // Whole pixels separated by a space, the form the "mouse" console command is given
            // here.
            return $"{x:0} {y:0}";
        }

        [Fact]
        public void SignInChecksTheEmailThenReachesTheLobbyAndRemembersTheEmail()
        {
            // With only the password filled in, the click must fail validation with no request
            // sent: the error shows, the button stays usable and the scene stays the main menu.
            Ok("fill PasswordField secret123");
            Ok("click LoginButton");
            TestEngine.Frames(5);
            Assert.Equal("Please enter your email address.", Shown<Label>("ErrorLabel").text);
            Assert.True(Shown<Button>("LoginButton").enabledInHierarchy);
            Assert.True(InScene(SceneNames.MainMenu));

            // Remember Me is switched on before signing in; that choice is what the restart below
            // checks through the email field.
            Ok("toggle RememberMeToggle");
            SignIn();
            Assert.NotEqual("", TokenStorage.Get());

            // The next start reads the saved prefs again.
            Player.Reset();
            PlayerPrefs.FilePath = PlayerPrefs.FilePath;
            Player.Start(SceneNames.MainMenu);
            Assert.Equal("test@example.com", Shown<TextField>("EmailField").value);
        }

        [Fact]
        public void ForgotPasswordAndRegisterOpenTheSiteInTheChosenLanguage()
        {
            // The forgot link is clicked while English is selected and the register link after
            // switching to Polish, so the two URLs show the language segment follows the current
            // choice. One frame passes between the switch and the next click.
            Ok("click ForgotPasswordButton");
            Ok("click LangPLButton");
            TestEngine.Frames(1);
            Ok("click RegisterButton");
            string web = ApplicationConfiguration.WebBaseUrl;
            Assert.Equal(new[] { web + "/en/forgot", web + "/pl/register" }, Application.OpenedUrls);
        }

        [Fact]
        public void LobbyListsCreatesDeletesAndPlaysCharacters()
        {
            SignIn();
            // "Aldric" is expected among the test account's existing characters on the server.
            Assert.Contains("Aldric", CharacterNames());
            int count = CharacterNames().Count;

            // A fill with no value is sent for the name field, and 30 frames later the count must
            // be unchanged, so no character is created from an empty name.
            Ok("fill CharacterNameField");
            Ok("click CreateCharacterButton");
            TestEngine.Frames(30);
            Assert.Equal(count, CharacterNames().Count);

            string doomed = CreateCharacter();
            Ok("choose CharacterListView " + CharacterNames().IndexOf(doomed));
            Ok("click DeleteCharacterButton");
            Assert.True(TestEngine.Until(() => !CharacterNames().Contains(doomed)));
            // Creating and then deleting brings the count back to where it started, so the delete
            // removed exactly the created entry.
            Assert.Equal(count, CharacterNames().Count);

            string hero = CreateCharacter();
            Ok("choose CharacterListView " + CharacterNames().IndexOf(hero));
            Ok("click PlayButton");
            // Arrival in the game with the chosen character is recognized by a TextMeshPro text
            // that shows the hero's name.
            Assert.True(TestEngine.Until(() => InScene(SceneNames.Game)
                && GameObject.FindFirstObjectByType<TMPro.TextMeshProUGUI>() is { } tag && tag.text == hero));
        }

        [Fact]
        public void LogoutReturnsToTheMainMenuWithTheTokenCleared()
        {
            SignIn();
            Ok("click LogoutButton");
            Assert.True(TestEngine.Until(() => InScene(SceneNames.MainMenu) && Shown<Button>("LoginButton") != null));
            // After logout the stored token reads back as an empty string.
            Assert.Equal("", TokenStorage.Get());
        }

        [Fact]
        public void JoiningHidesTheOverlayAndFillsHudAndInventoryFromTheServer()
        {
            EnterGame();
            // The element named GLO_Root is treated here as the loading overlay; once it is gone,
            // the join has finished.
            Assert.True(TestEngine.Until(() => UIInput.Find("GLO_Root") == null));
            // Full 100/100 health and 50/50 mana, and later level 1 with 0 silver, are the values
            // the test expects for a new character.
            Assert.Equal("100 / 100", Shown<Label>("HpOrbText").text);
            Assert.Equal("50 / 50", Shown<Label>("ManaOrbText").text);
            // The inventory is opened first so that its level and silver labels can be found.
            Ok("click InventoryButton");
            Assert.Equal("1", Shown<Label>("LevelValueLabel").text);
            Assert.Equal("0", Shown<Label>("SilverValueLabel").text);

            // A load's CompleteAndHide that is cut short by HideNow leaves the next load's overlay up.
            GlobalLoadingOverlay.Show("First");
            GlobalLoadingOverlay.CompleteAndHide();
            GlobalLoadingOverlay.HideNow();
            GlobalLoadingOverlay.Show("Second");
            // Ninety frames give any hide left over from the first load time to act, and the
            // second load's title must still be showing after that.
            TestEngine.Frames(90);
            Assert.Equal("Second", Shown<Label>("LoadingTitle")?.text);
        }

        [Fact]
        public void LeftClickWalksThePlayerWithTagAnimationAndCameraAndTheWheelZoomsInRange()
        {
            // The observer joins first, so it is already listening when this player moves.
            using var observer = Observer.Join("second@example.com", "secret456");
            var player = EnterGame();
            var cam = Camera.main;
            // The camera's starting offset from the player is kept so that the follow check after
            // the walk can compare against it.
            var offset = cam.transform.position - player.transform.position;

            // The click targets world point (3, 0, 2), and the server's broadcast is expected to
            // report it as x = 3, y = 2, with the world z carried in y.
            Ok("mouse left " + At(new Vector3(3f, 0f, 2f)));
            TestEngine.Frames(10);
            // Ten frames in, the Animator's Speed must be above 0.5. After the walk and 120 more
            // frames it must be back to exactly 0.
            Assert.True(player.GetComponent<Animator>().GetFloat("Speed") > 0.5f);
            Assert.True(TestEngine.Until(() => Vector3.Distance(player.transform.position, new Vector3(3f, 0f, 2f)) < 0.01f));
            Assert.True(observer.Saw(m => (string)m["type"] == "player-moved" && (int)m["x"] == 3 && (int)m["y"] == 2));
            TestEngine.Frames(120);
            Assert.Equal(0f, player.GetComponent<Animator>().GetFloat("Speed"));
            // The name tag must sit 0.4 units above the player, and the camera must keep its
            // earlier offset within 0.05, so both follow the walk.
            Assert.True(Vector3.Distance(player.transform.position + Vector3.up * 0.4f, GameObject.FindFirstObjectByType<NameTag>().transform.position) < 0.01f);
            Assert.True(Vector3.Distance(cam.transform.position - player.transform.position, offset) < 0.05f);

            Ok("scroll 3");
            TestEngine.Frames(1);
            // Three wheel notches must give a field of view of 37. A scroll of -100 then lands at
            // 45 rather than growing with the input, which shows the zoom is held in range.
            Assert.Equal(37f, cam.fieldOfView, 3);
            Ok("scroll -100");
            TestEngine.Frames(1);
            Assert.Equal(45f, cam.fieldOfView, 3);
        }

        [Fact]
        public void RightClicksHitAnEnemyAndOpenAChestAndTheResultsComeBack()
        {
            EnterGame();
            Ok("click InventoryButton");
            // The first enemy and the first chest in the scene are found through their
            // click-target components.
            var goblin = GameObject.FindFirstObjectByType<EnemyClickTarget>().gameObject;
            var chest = GameObject.FindFirstObjectByType<Assets.Scripts.GamePlay.World.ChestClickTarget>().gameObject;
            // Three right clicks, ten frames apart, are expected to kill the goblin.
            for (int i = 0; i < 3; i++)
            {
                Ok("mouse right " + At(goblin.transform.position));
                TestEngine.Frames(10);
            }
            // Unity's == reports a destroyed object as null, so goblin == null means the kill
            // removed it. The label must read 40 experience and the bar must show the same value.
            Assert.True(TestEngine.Until(() => goblin == null && Shown<Label>("ExpValueLabel").text == "40"));
            Assert.Equal(40f, Shown<ProgressBar>("ExpBar").value);

            Ok("mouse right " + At(chest.transform.position));
            // Opening the chest must destroy it and leave 25 silver in the inventory label.
            Assert.True(TestEngine.Until(() => chest == null && Shown<Label>("SilverValueLabel").text == "25"));
        }

        [Fact]
        public void NoClickReachesTheWorldWhileThePauseMenuIsOpenAndDisconnectGoesToTheLobby()
        {
            var player = EnterGame();
            var start = player.transform.position;
            Ok("click GearButton");
            // With the pause menu open, a left click on the ground must not reach the world, so
            // after 60 frames the player has not moved at all.
            Ok("mouse left " + At(new Vector3(4f, 0f, 4f)));
            TestEngine.Frames(60);
            Assert.Equal(start, player.transform.position);

            Ok("click DisconnectButton");
            Assert.True(TestEngine.Until(() => InScene(SceneNames.Lobby)));
        }

        [Fact]
        public void PauseMenuShowsSettingsReturnsOpensLinksAndExits()
        {
            EnterGame();
            Ok("click GearButton");
            // Settings replaces the main panel rather than stacking on top of it. Back and then
            // Return close the menu and clear GameManager.IsMenuOpen.
            Ok("click SettingsNavButton");
            Assert.NotNull(Shown<VisualElement>("SettingsPanel"));
            Assert.Null(Shown<VisualElement>("MainMenuPanel"));
            Ok("click SettingsBackButton");
            Ok("click ReturnButton");
            Assert.Null(Shown<VisualElement>("MainMenuPanel"));
            Assert.False(GameManager.IsMenuOpen);

            Ok("click GearButton");
            Ok("click NewsButton");
            Ok("click KnowledgeButton");
            string web = ApplicationConfiguration.WebBaseUrl;
            // Both links open in English because no other language was chosen in this test. Exit
            // is checked through Player.QuitRequested.
            Assert.Equal(new[] { web + "/en/news", web + "/en/codex" }, Application.OpenedUrls);
            Ok("click ExitButton");
            Assert.True(Player.QuitRequested);
        }

        [Fact]
        public void MusicFollowsTheSceneAndTheVolumeSliderSetsMixerAndSavedVolume()
        {
            var music = AudioManager.Instance.GetComponent<AudioSource>();
            // The menu music is already playing from the first scene.
            Assert.Equal("MenuLobby (placeholder)", music.clip.name);
            Assert.True(music.isPlaying);

            SignIn();
            Ok("click SettingsButton");
            Ok("slide VolumeSlider 0.5");
            music.outputAudioMixerGroup.audioMixer.GetFloat("MusicVol", out float db);
            // -6.02 dB is 20·log10(0.5), so a slider at 0.5 must put the mixer's MusicVol at that
            // level, to two decimals. The saved pref keeps the raw 0.5.
            Assert.Equal(-6.02f, db, 2);
            Assert.Equal(0.5f, PlayerPrefs.GetFloat(AudioManager.PrefMusic));

            string hero = CreateCharacter();
            Ok("choose CharacterListView " + CharacterNames().IndexOf(hero));
            Ok("click PlayButton");
            Assert.True(TestEngine.Until(() => InScene(SceneNames.Game)));
            // Entering the game switches the same AudioSource to the gameplay clip and keeps it
            // playing.
            Assert.Equal("Gameplay (placeholder)", music.clip.name);
            Assert.True(music.isPlaying);
        }

        /// <summary>A second player in the world, on its own websocket, that records what the server sends it.</summary>
        sealed class Observer : IDisposable
        {
            /// <summary>
            /// The socket is read by a background thread started in Join. That thread shares
            /// messages with Saw, and every access to the list locks on it.
            /// </summary>
            readonly ClientWebSocket socket = new ClientWebSocket();
            readonly List<JObject> messages = new List<JObject>();

            public static Observer Join(string email, string password)
            {
                using var http = new HttpClient { BaseAddress = new Uri("http://localhost:5000") };
                // Signs in over HTTP as a second account, and the blocking Result and Wait calls
                // keep Join synchronous. The returned token authorizes both the character list
                // request and the websocket join.
                var login = http.PostAsync("/api/auth/login", Json(new { email, password })).Result;
                string token = (string)JObject.Parse(login.Content.ReadAsStringAsync().Result)["token"];
                http.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
                // The account's first listed character is the one that joins.
                string id = (string)JArray.Parse(http.GetStringAsync("/api/characters").Result)[0]["characterId"];

                var observer = new Observer();
                observer.socket.ConnectAsync(new Uri("ws://localhost:8181"), CancellationToken.None).Wait();
                // The join message carries the token and the character id as JSON text.
                var join = Encoding.UTF8.GetBytes(new JObject { ["type"] = "join", ["jwt"] = token, ["characterId"] = id }.ToString());
                observer.socket.SendAsync(join, WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                // The thread is a background thread, so a receive loop that is still running does
                // not keep the test process alive.
                new Thread(observer.Receive) { IsBackground = true }.Start();
                return observer;
            }

            static StringContent Json(object body) => new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");

            void Receive()
            {
                var buffer = new byte[65536];
                try
                {
                    while (socket.State == WebSocketState.Open)
                    {
                        // Each receive is parsed on its own as one whole JSON message, up to the
                        // size of the 64 KiB buffer.
                        var result = socket.ReceiveAsync(buffer, CancellationToken.None).Result;
                        lock (messages) messages.Add(JObject.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count)));
                    }
                }
                catch (Exception)
                {
                    // The socket closed.
                }
            }

            public bool Saw(Func<JObject, bool> match)
            {
                // Polls up to 200 times, 10 ms apart (about two seconds), because messages arrive
                // on the other thread. It returns false if nothing has matched by then.
                for (int i = 0; i < 200; i++)
                {
                    lock (messages) if (messages.Exists(m => match(m))) return true;
                    Thread.Sleep(10);
                }
                return false;
            }

            /// <summary>
            /// Aborting the socket makes the pending receive throw, and the catch then ends the
            /// receive thread.
            /// </summary>
            public void Dispose() => socket.Abort();
        }
    }
}
