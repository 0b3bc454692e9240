/*
 * Keeps one scene-wide game UI coordinator: the first instance claims Instance, waits for its UI
 * document's root, then builds the HUD, inventory and pause menu controllers and hooks the network
 * client. Stats flow from the client's StatsUpdated event into PlayerStatsService, whose Changed
 * event redraws the HUD orbs, the experience bar and the inventory's level and total experience.
 * The loading overlay is completed on local spawn and hidden on error or disconnect. Controllers
 * must exist before the network hooks and the immediate state check, which is why SetupUiWhenReady
 * runs them in that order.
 */
using Assets.Scripts.Core;
using Assets.Scripts.GamePlay;
using Assets.Scripts.GamePlay.Network;
using Assets.Scripts.GamePlay.Stats;
using Assets.Scripts.UserInterface.Common;
using Assets.Scripts.Infrastructure.Loading;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Assets.Scripts.UserInterface.Game
{
    /// <summary>
    /// The low execution order runs Awake and OnEnable ahead of default scripts, so Instance and
    /// IsMenuOpen are set before those scripts read them.
    /// </summary>
    [DefaultExecutionOrder(-5000)]
    public class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Published only once the UI document's root exists; until then it stays null.
        /// </summary>
        public static VisualElement RootElement { get; private set; }
        public static GameManager Instance { get; private set; }
        /// <summary>
        /// Mirrors the pause menu's open state through OnMenuToggled and is reset to false by each
        /// new instance.
        /// </summary>
        public static bool IsMenuOpen { get; private set; }

        [SerializeField] private UIDocument uiDocument;
        [SerializeField] private NetworkClient networkClient;

        private GameHudController hudController;
        private InventoryController inventoryController;
        private PauseMenuController pauseMenuController;
        private PlayerStatsService statsService;
        private VisualElement root;
        /// <summary>
        /// Set on application quit so that late network callbacks and menu actions do nothing
        /// during shutdown.
        /// </summary>
        private bool isQuitting;

        private void Awake()
        {
            // A second GameManager destroys its own GameObject and leaves the existing instance in
            // place.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            IsMenuOpen = false;
        }

        private void OnEnable()
        {
            // A duplicate's Awake only queued its destruction; it sets nothing up.
            if (Instance != this) return;
            StartCoroutine(SetupUiWhenReady());
            PlayerInventory.SilverChanged += OnSilverChanged;
        }

        private void OnDisable()
        {
            // Removing a handler that was never added leaves the event unchanged, so this also
            // holds for a duplicate that skipped OnEnable.
            PlayerInventory.SilverChanged -= OnSilverChanged;
            UnhookNetworkCallbacks();
            if (pauseMenuController != null)
            {
                pauseMenuController.MenuToggled -= OnMenuToggled;
            }
        }

        private IEnumerator SetupUiWhenReady()
        {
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
                yield break;
            }

            // The root can still be null for the first frames; it waits at most 60 frames, then
            // disables the component if the root never appears.
            int frames = 0;
            while (uiDocument.rootVisualElement == null && frames < 60)
            {
                frames++;
                yield return null;
            }
            if (uiDocument.rootVisualElement == null)
            {
                enabled = false;
                yield break;
            }

            // A high sorting order draws this document above documents with a lower order.
            uiDocument.sortingOrder = 1000f;
            root = uiDocument.rootVisualElement;
            RootElement = root;

            InitializeControllers();
            HookNetworkCallbacks();
            CheckImmediateState();
        }

        private void InitializeControllers()
        {
            hudController = new GameHudController();
            hudController.Initialize(root);
            
            // Local starting stats drawn until a server snapshot replaces them through
            // ApplyServerSnapshot.
            statsService = new PlayerStatsService(new PlayerStatsSnapshot
            {
                Level = 1,
                Hp = 100,
                MaxHp = 100,
                Mana = 60,
                MaxMana = 60,
                Exp = 0,
                ExpToNextLevel = 100,
            });
            // The inventory controller is created further down, so this handler reaches it through
            // null-conditional calls.
            statsService.Changed += newSnapshot =>
            {
                hudController.SetHealth(newSnapshot.Hp, newSnapshot.MaxHp);
                hudController.SetMana(newSnapshot.Mana, newSnapshot.MaxMana);
                hudController.SetExp(newSnapshot.Exp, newSnapshot.ExpToNextLevel);
                inventoryController?.SetLevel(newSnapshot.Level);
                inventoryController?.SetTotalExp(newSnapshot.TotalExp);
            };

            // The HUD is filled from the model directly instead of waiting for a first Changed
            // event.
            PlayerStatsSnapshot initialSnapshot = statsService.Model.ToSnapshot();
            hudController.SetHealth(initialSnapshot.Hp, initialSnapshot.MaxHp);
            hudController.SetMana(initialSnapshot.Mana, initialSnapshot.MaxMana);
            hudController.SetExp(initialSnapshot.Exp, initialSnapshot.ExpToNextLevel);

            inventoryController = new InventoryController();
            inventoryController.Initialize(root);
            inventoryController.SetSilverAmount(PlayerInventory.Silver);
            inventoryController.SetLevel(initialSnapshot.Level);
            inventoryController.SetTotalExp(initialSnapshot.TotalExp);

            // The pause menu receives the disconnect and exit actions as callbacks.
            pauseMenuController = new PauseMenuController(OnDisconnectRequested, OnExitRequested);
            pauseMenuController.Initialize(root);
            pauseMenuController.MenuToggled += OnMenuToggled;
        }

        private void HookNetworkCallbacks()
        {
            if (networkClient == null)
            {
                // Without a client in the scene the HUD stays on the local stats and no network
                // events are handled.
                networkClient = FindFirstObjectByType<NetworkClient>();
            }
            if (networkClient == null)
            {
                return;
            }
            networkClient.Connected += OnWsConnected;
            networkClient.Disconnected += OnWsDisconnected;
            networkClient.Error += OnWsError;
            networkClient.LocalSpawned += OnLocalSpawned;
            networkClient.StatsUpdated += OnStatsUpdated;
        }

        private void UnhookNetworkCallbacks()
        {
            if (networkClient == null)
            {
                return;
            }
            networkClient.Connected -= OnWsConnected;
            networkClient.Disconnected -= OnWsDisconnected;
            networkClient.Error -= OnWsError;
            networkClient.LocalSpawned -= OnLocalSpawned;
            networkClient.StatsUpdated -= OnStatsUpdated;
        }

        /// <summary>
        /// Stats or a local spawn that arrived before the handlers were hooked would otherwise be
        /// missed, so the client's cached state is applied once here.
        /// </summary>
        private void CheckImmediateState()
        {
            if (networkClient == null)
            {
                return;
            }
            if (networkClient.HasLastStats)
            {
                statsService?.ApplyServerSnapshot(networkClient.LastStats);
            }
            if (networkClient.IsLocalSpawned)
            {
                GlobalLoadingOverlay.CompleteAndHide();
            }
        }

        private void OnSilverChanged(int value) => inventoryController?.SetSilverAmount(value);

        private void OnWsConnected()
        {
            if (isQuitting)
            {
                return;
            }
            GlobalLoadingOverlay.SetTitle("Connecting.");
        }

        private void OnLocalSpawned()
        {
            if (isQuitting)
            {
                return;
            }
            GlobalLoadingOverlay.CompleteAndHide();
        }

        private void OnWsError(string errorKey)
        {
            if (isQuitting)
            {
                return;
            }
            // On an error or disconnect the overlay is hidden at once instead of completing its
            // progress.
            GlobalLoadingOverlay.HideNow();
        }

        private void OnWsDisconnected()
        {
            if (isQuitting)
            {
                return;
            }
            GlobalLoadingOverlay.HideNow();
        }

        private void OnStatsUpdated(PlayerStatsSnapshot snapshot)
        {
            statsService?.ApplyServerSnapshot(snapshot);
        }

        private void OnDisconnectRequested()
        {
            if (isQuitting)
            {
                return;
            }
            SceneManager.LoadScene(SceneNames.Lobby);
        }

        private void OnApplicationQuit()
        {
            isQuitting = true;
        }

        private void OnExitRequested()
        {
            if (isQuitting)
            {
                return;
            }
            Application.Quit();
        }

        private void OnMenuToggled(bool open) => IsMenuOpen = open;
    }
}
