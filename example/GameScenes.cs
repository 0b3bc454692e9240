/*
 * Registers a builder for each of the game's three scenes. Each builder creates the objects and
 * components that scene holds. SetField fills private fields through reflection, and View gives
 * each scene one UI object carrying its manager component. The game scene also gives the network
 * client a player prefab, built by a callback, which has a name tag as a child of a capsule body.
 */
using System.Reflection;
using Assets.Scripts.Audio;
using Assets.Scripts.Configuration;
using Assets.Scripts.Core;
using Assets.Scripts.GamePlay;
using Assets.Scripts.GamePlay.Network;
using Assets.Scripts.UserInterface.Game;
using Assets.Scripts.UserInterface.Lobby;
using Assets.Scripts.UserInterface.Login;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UIElements;

namespace Example
{
    /// <summary>
    /// The game's three scenes, built in code as their scene files would hold them: the objects, their components
    /// and the fields the editor would have set. The art is blank placeholders.
    /// </summary>
    public static class GameScenes
    {
        /// <summary>
        /// Only hands the builders to Player; Main calls this before EngineConsole.Run starts the
        /// first scene.
        /// </summary>
        public static void Register()
        {
            Player.RegisterScene(SceneNames.MainMenu, BuildMainMenu);
            Player.RegisterScene(SceneNames.Lobby, () => View("Lobby").AddComponent<LobbyManager>());
            Player.RegisterScene(SceneNames.Game, BuildGame);
        }

        private static void BuildMainMenu()
        {
            var managers = new GameObject("Managers");
            var audio = managers.AddComponent<AudioManager>();
            var mixer = new AudioMixer { name = "Mixer (placeholder)" };
            SetField(audio, "mixer", mixer);
            // The group points at the mixer set just above, so music routed through the group
            // reaches that same mixer.
            SetField(audio, "musicGroup", new AudioMixerGroup { name = "Music", audioMixer = mixer });
            // AudioClip.Create with 1 sample, 1 channel, 44100 Hz and no streaming gives a
            // one-sample mono clip; the same call makes all three tracks.
            SetField(audio, "defaultTrack", AudioClip.Create("Default (placeholder)", 1, 1, 44100, false));
            SetField(audio, "menuLobbyTrack", AudioClip.Create("MenuLobby (placeholder)", 1, 1, 44100, false));
            SetField(audio, "gameplayTrack", AudioClip.Create("Gameplay (placeholder)", 1, 1, 44100, false));
            managers.AddComponent<DisplayBootstrap>();
            managers.AddComponent<WindowingMinSize>();

            View("Login").AddComponent<LoginManager>();
        }

        private static void BuildGame()
        {
            var network = new GameObject("NetworkClient").AddComponent<NetworkClient>();
            network.playerPrefab = Player.Prefab(() =>
            {
                var body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                body.name = "Player";
                body.AddComponent<Animator>();
                body.AddComponent<NetworkPlayerAnimator>();
                var tag = new GameObject("NameTag");
                // Parenting the tag to the body puts it in the body's hierarchy, so it is copied
                // along with the body and moves when the body's position is set.
                tag.transform.SetParent(body.transform);
                tag.AddComponent<TextMeshProUGUI>();
                tag.AddComponent<NameTag>();
                return body;
            });

            var camera = new GameObject("Main Camera");
            camera.AddComponent<Camera>();
            camera.AddComponent<CameraFollow>();

            var ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
            ground.name = "Ground";
            // Scales the plane tenfold along x and z; y stays at 1.
            ground.transform.localScale = new Vector3(10f, 1f, 10f);

            View("Game").AddComponent<GameManager>();
        }

        /// <summary>An object with a UIDocument showing the named view from Resources/UI.</summary>
        private static GameObject View(string name)
        {
            var go = new GameObject(name + "UI");
            // Resources.Load returns null when no asset exists at UI/<name>, which leaves the
            // document without a tree.
            go.AddComponent<UIDocument>().visualTreeAsset = Resources.Load<VisualTreeAsset>("UI/" + name);
            return go;
        }

        /// <summary>
        /// GetField with these flags finds non-public instance fields of the target's type but not
        /// private fields of its base classes; a name that matches none makes GetField return null,
        /// and the call then throws a NullReferenceException.
        /// </summary>
        private static void SetField(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }
}
