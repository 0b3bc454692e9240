using NativeWebSocket;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Assets.Scripts.Auth;
using Assets.Scripts.Configuration;
using Assets.Scripts.Core;
using Assets.Scripts.GamePlay.Network;
using Assets.Scripts.GamePlay.Stats;
using Assets.Scripts.GamePlay.World;
using Assets.Scripts.UserInterface.Game;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;

namespace Assets.Scripts.GamePlay.Network
{
    [DefaultExecutionOrder(-6000)]
    public class NetworkClient : MonoBehaviour
    {
        public static NetworkClient Instance { get; private set; }
        public float moveSpeed = 5f;
        public float rotationSpeed = 10f;
        public GameObject playerPrefab;
        public GameObject enemyPrefab;
        public GameObject chestPrefab;

        readonly Dictionary<string, GameObject> playersById = new Dictionary<string, GameObject>();
        readonly Dictionary<string, Vector3> targetPositionsById = new Dictionary<string, Vector3>();
        readonly Dictionary<string, GameObject> enemiesById = new Dictionary<string, GameObject>();
        readonly Dictionary<string, GameObject> chestsById = new Dictionary<string, GameObject>();
        WebSocket websocket;
        string localPlayerId;
        bool hasLastStats;
        PlayerStatsSnapshot lastStats;
        const string DEFAULT_WS_URL = "ws://localhost:8181";
        Camera _cam;
        readonly MovePayload _movePayload = new MovePayload();
        readonly EnemyHitPayload _enemyHitPayload = new EnemyHitPayload();
        readonly ChestOpenPayload _chestOpenPayload = new ChestOpenPayload();

        /// <summary>Fired when the WebSocket connects, before the join request is sent.</summary>
        public event Action Connected;

        /// <summary>Fired when the connection closes.</summary>
        public event Action Disconnected;

        /// <summary>Payload locale key, e.g. error_connection.</summary>
        public event Action<string> Error;

        /// <summary>Fired once when the local player instance exists on the map.</summary>
        public event Action LocalSpawned;

        /// <summary>Fired when a player-stats payload applies to the local player.</summary>
        public event Action<PlayerStatsSnapshot> StatsUpdated;

        public bool HasLastStats => hasLastStats;

        public PlayerStatsSnapshot LastStats => lastStats;

        bool localSpawnCompleted;

        public bool IsLocalSpawned => localSpawnCompleted;

        void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy (gameObject);
                return;
            }
  
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        void SendMove (int x, int y) {
            _movePayload.x = x;
            _movePayload.y = y;
            // sending json text to server
            websocket?.SendText(JsonConvert.SerializeObject(_movePayload));
        }
        // JOIN MMO ServerInfo 
        void SendJoin(string jwt, string characterId) {
            JoinPayload data = new JoinPayload
            {
                jwt = jwt,
                characterId = characterId
            };
            // sending json text to server
            websocket?.SendText(JsonConvert.SerializeObject(data));
        }
        void SendEnemyHit (string enemyId) {
            _enemyHitPayload.enemyId = enemyId;
            // sending json text to server
            websocket?.SendText(JsonConvert.SerializeObject(_enemyHitPayload));
        }

        void SendChestOpen (string chestId) {
            _chestOpenPayload.chestId = chestId;
            // sending json text to server
            websocket?.SendText(JsonConvert.SerializeObject(_chestOpenPayload));
        }
        
        async void Start()
        {
            ApplicationConfiguration.Load();
            string wsUrl = ApplicationConfiguration.WebSocketUrlIscaroth;
            if (string.IsNullOrWhiteSpace(wsUrl))
            {
                wsUrl = DEFAULT_WS_URL;
            }
            
            _cam = Camera.main;

            // WS config websocket server url
            websocket = new WebSocket(wsUrl);
            // on connection estabilished
            websocket.OnOpen += ()  =>
            {
                Connected?.Invoke();

                // token from login
                string jwt = TokenStorage.Get();
                
                SendJoin(jwt, GameBootstrap.SelectedCharacterId);
            };

            // on connection error
            websocket.OnError += (string e) =>
            {
                Error?.Invoke("error_connection");
            };

            // on connection close
            websocket.OnClose += (e) =>
            {
                Disconnected?.Invoke();
            };

            // on message received
            websocket.OnMessage += (bytes) =>
            {
                var str = Encoding.UTF8.GetString(bytes);

                JObject msg;
                try
                {
                    msg = JObject.Parse(str);
                }
                catch
                {
                    return;
                }

                string type = msg["type"]?.ToString();

                if (type == "connected")
                {
                    localPlayerId = msg["id"]?.ToString() ?? string.Empty;
                }
                else if (type == "player-stats")
                {
                    string id = msg["id"]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(localPlayerId) && id != localPlayerId)
                    {
                    }
                    else
                    {
                        var snap = new PlayerStatsSnapshot
                        {
                            Level = msg["level"]?.Value<int>() ?? 1,
                            Hp = msg["hp"]?.Value<int>() ?? 0,
                            MaxHp = msg["maxHp"]?.Value<int>() ?? 0,
                            Mana = msg["mana"]?.Value<int>() ?? 0,
                            MaxMana = msg["maxMana"]?.Value<int>() ?? 0,
                            Exp = msg["exp"]?.Value<int>() ?? 0,
                            ExpToNextLevel = msg["expToNextLevel"]?.Value<int>() ?? 0,
                            TotalExp = msg["totalExp"]?.Value<int>() ?? 0
                        };
                        lastStats = snap;
                        hasLastStats = true;
                        StatsUpdated?.Invoke(snap);
                    }
                }
                else if (type == "player-inventory")
                {
                    string playerId = msg["id"]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(localPlayerId) && playerId != localPlayerId)
                    {

                    }
                    else
                    {
                        int silver = msg["silver"]?.Value<int>() ?? 0;
                        PlayerInventory.SetSilver(silver);
                    }
                }
                else if (type == "player-spawn")
                {
                    string id = msg["id"]?.ToString() ?? "";
                    string name = msg["name"]?.ToString() ?? "Player";
                    int x = msg["x"]?.Value<int>() ?? 0;
                    int y = msg["y"]?.Value<int>() ?? 0;

                    Vector3 pos = new Vector3(x, 0, y);

                    if (!playersById.TryGetValue(id, out GameObject player) || player == null)
                    {
                        player = Instantiate(playerPrefab, pos, Quaternion.identity);
                        playersById[id] = player;
                        targetPositionsById[id] = pos;
                    }
                    else
                    {
                        player.transform.position = pos;
                        targetPositionsById[id] = pos;
                    }

                    // Não mexe sua câmera se não for o local
                    var playerNameTag = player.GetComponentInChildren<NameTag>();
                    if (playerNameTag != null)
                    {
                        playerNameTag.SetNickname(name);
                    }

                    bool isLocalSpawn = string.IsNullOrEmpty(localPlayerId) || id == localPlayerId;
                    if (!localSpawnCompleted && isLocalSpawn)
                    {
                        if (string.IsNullOrEmpty(localPlayerId))
                        {
                            localPlayerId = id;
                        }

                        Camera cam = Camera.main;
                        if (cam != null && cam.TryGetComponent<CameraFollow>(out var follow))
                        {
                            follow.SetTarget(player.transform);
                            follow.SnapNow();
                        }

                        localSpawnCompleted = true;
                        LocalSpawned?.Invoke();
                    }
                }
                else if (type == "player-moved")
                {
                    string id = msg["id"]?.ToString() ?? "";
                    if (!playersById.TryGetValue(id, out GameObject player) || player == null)
                    {
                        return;
                    }
                        

                    int x = msg["x"]?.Value<int>() ?? 0;
                    int y = msg["y"]?.Value<int>() ?? 0;
                    Vector3 newTarget = new Vector3(x, 0, y);

                    // For local player: if the server tile differs from the predicted target,
                    // snap the render position so no slide occurs.
                    if (id == localPlayerId && targetPositionsById.TryGetValue(id, out Vector3 prevTarget))
                    {
                        Vector3 prevFlat = new Vector3(prevTarget.x, 0f, prevTarget.z);
                        Vector3 nextFlat = new Vector3(newTarget.x, 0f, newTarget.z);
                        if (Vector3.Distance(prevFlat, nextFlat) > 0.1f)
                        {
                            var t = player.transform.position;
                            player.transform.position = new Vector3(newTarget.x, t.y, newTarget.z);
                        }
                    }

                    targetPositionsById[id] = newTarget;
                }
                else if (type == "player-disconnected")
                {
                    // On player disconect
                    string id = msg["id"]?.ToString() ?? "";
                    if (!playersById.TryGetValue(id, out GameObject player))
                    {
                        return;
                    }
                        

                    if (player != null)
                        Destroy(player);

                    playersById.Remove(id);
                    targetPositionsById.Remove(id);
                }
                else if (type == "enemy-spawn")
                {
                    string id = msg["id"]?.ToString() ?? "";
                    string kind = msg["name"]?.ToString() ?? msg["kind"]?.ToString() ?? "dummy";
                    int x = msg["x"]?.Value<int>() ?? 0;
                    int y = msg["y"]?.Value<int>() ?? 0;
                    Vector3 pos = new Vector3(x, 1f, y);
                    if (!enemiesById.TryGetValue(id, out GameObject enemy) || enemy == null)
                    {
                        enemy = enemyPrefab != null ? Instantiate(enemyPrefab, pos, Quaternion.identity) : GameObject.CreatePrimitive(PrimitiveType.Capsule);
                        enemy.transform.position = pos;
                        enemy.name = $"Enemy_{kind}_{id}";
                        if (!enemy.TryGetComponent<EnemyClickTarget>(out var target))
                        {
                            target = enemy.AddComponent<EnemyClickTarget>();
                        }
                        target.EnemyId = id;
                        target.Kind = kind;
                        enemiesById[id] = enemy;
                    }
                    else
                    {
                        enemy.transform.position = pos;
                    }
                }
                else if (type == "enemy-despawn")
                {
                    string id = msg["id"]?.ToString() ?? "";
                    if (enemiesById.TryGetValue(id, out GameObject enemy) && enemy != null)
                    {
                        Destroy(enemy);
                    }
                    enemiesById.Remove(id);
                }
                else if (type == "chest-spawn")
                {
                    string id = msg["id"]?.ToString() ?? "";
                    int x = msg["x"]?.Value<int>() ?? 0;
                    int y = msg["y"]?.Value<int>() ?? 0;
                    Vector3 pos = new Vector3(x, 0f, y);
                    if (!chestsById.TryGetValue(id, out GameObject chest) || chest == null)
                    {
                        Quaternion spawnRot = Quaternion.Euler(0f, 180f, 0f);
                        chest = chestPrefab != null ? Instantiate(chestPrefab, pos, spawnRot) : GameObject.CreatePrimitive(PrimitiveType.Cube);
                        chest.transform.position = pos;
                        chest.name = $"Chest_{id}";
                        if (!chest.TryGetComponent<ChestClickTarget>(out var clickTarget))
                        {
                            clickTarget = chest.AddComponent<ChestClickTarget>();
                        }
                        clickTarget.ChestId = id;
                        chestsById[id] = chest;
                    }
                    else
                    {
                        chest.transform.position = pos;
                    }
                }
                else if (type == "chest-despawn")
                {
                    string id = msg["id"]?.ToString() ?? "";
                    if (chestsById.TryGetValue(id, out GameObject chest) && chest != null)
                    {
                        Destroy(chest);
                    }
                    chestsById.Remove(id);
                }

            };
            await websocket.Connect();
        }

        void Update()
        {
#if !UNITY_WEBGL
            websocket?.DispatchMessageQueue();
#endif
            // smooth player movement
            foreach (var kv in playersById)
            {
                string id = kv.Key;
                GameObject player = kv.Value;

                if (player == null) continue;

                bool isMoving = false;
                if (targetPositionsById.TryGetValue(id, out var target))
                {
                    var pos = player.transform.position;
                    Vector3 currFlat = new Vector3(pos.x, 0f, pos.z);
                    Vector3 destFlat = new Vector3(target.x, 0f, target.z);

                    if (Vector3.Distance(currFlat, destFlat) <= 0.05f)
                    {
                        player.transform.position = new Vector3(target.x, pos.y, target.z);
                    }
                    else
                    {
                        isMoving = true;
                        Vector3 np = Vector3.MoveTowards(currFlat, destFlat, moveSpeed * Time.deltaTime);
                        player.transform.position = new Vector3(np.x, pos.y, np.z);

                        Vector3 dir = np - currFlat;
                        dir.y = 0f;
                        if (dir.sqrMagnitude > 0.0001f)
                        {
                            var rot = Quaternion.LookRotation(dir);
                            player.transform.rotation = Quaternion.Slerp(player.transform.rotation, rot, rotationSpeed * Time.deltaTime);
                        }
                    }
                }

                var animController = player.GetComponentInChildren<NetworkPlayerAnimator>();
                if (animController != null)
                {
                    animController.SetMoving(isMoving);
                }
            }

            // Se for necessario testar, existe esse _cam de cliente
            if (_cam == null)
            {
                return;
            }
            // not sending any request if is the game is not focues
            if (!Application.isFocused)
                return;
            
            // Detect right click
            if (Mouse.current == null)
            {
               return;
            }
            if (Mouse.current.rightButton.wasPressedThisFrame && !GameManager.IsMenuOpen && !IsPointerOverGameUi())
            {
                // get the point click to update! networking based
                Vector2 mousePosition = Mouse.current.position.ReadValue();
                if (Physics.Raycast(_cam.ScreenPointToRay(mousePosition), out RaycastHit hit))
                {
                    var chestClickTarget = hit.collider.GetComponentInParent<ChestClickTarget>();
                    if (chestClickTarget != null && !string.IsNullOrEmpty(chestClickTarget.ChestId))
                    {
                        SendChestOpen(chestClickTarget.ChestId);
                        return;
                    }
                    else
                    {
                        var enemyClickTarget = hit.collider.GetComponentInParent<EnemyClickTarget>();
                        if (enemyClickTarget != null && !string.IsNullOrEmpty(enemyClickTarget.EnemyId))
                        {
                            SendEnemyHit(enemyClickTarget.EnemyId);
                            return;
                        }
                    }
                }
            }
            // note: localPlayerId discovery is handled from "my"/first player spawn logic.
            if (Mouse.current.leftButton.wasPressedThisFrame &&
                !string.IsNullOrEmpty(localPlayerId) &&
                playersById.ContainsKey(localPlayerId) &&
                localSpawnCompleted &&
                !GameManager.IsMenuOpen &&
                !IsPointerOverGameUi())
            {
                var mousePosition = Mouse.current.position.ReadValue();

                if (Physics.Raycast(_cam.ScreenPointToRay(mousePosition), out RaycastHit hit))
                {
                    int x = Mathf.RoundToInt(hit.point.x);
                    int y = Mathf.RoundToInt(hit.point.z);
                    SendMove (x, y);
                    if (targetPositionsById.ContainsKey(localPlayerId))
                    {
                        targetPositionsById[localPlayerId] = new Vector3(x, 0, y);
                    }
                }
            }
        }

        async void OnApplicationQuit()
        {
            await DisconnectAndCleanup();
        }

        async void OnDisable()
        {
            await DisconnectAndCleanup();
        }

        public async Task DisconnectAndCleanup()
        {
#if UNITY_WEBGL
            if (websocket != null)
            {
                websocket.Close();
            }
#else
            try
            {
                if (websocket != null)
                {
                    if (websocket.State == WebSocketState.Open || websocket.State == WebSocketState.Connecting)
                    {
                        await websocket.Close();
                    }
                }
            }
            catch (Exception)
            {
                // Ignore close errors during scene exit / quit.
            }
#endif

            foreach (var kv in playersById)
            {
                if (kv.Value != null)
                {
                    Destroy(kv.Value);
                }
            }

            foreach (var kv in enemiesById)
            {
                if (kv.Value != null)
                {
                    Destroy(kv.Value);
                }
            }

            foreach (var kv in chestsById)
            {
                if (kv.Value != null)
                {
                    Destroy(kv.Value);
                }
            }

            playersById.Clear();
            targetPositionsById.Clear();
            enemiesById.Clear();
            chestsById.Clear();
            localSpawnCompleted = false;
        }

        bool IsPointerOverGameUi()
        {
            var root = GameManager.RootElement;
            if (root == null || Mouse.current == null)
            {
                return false;
            }

            var panel = root.panel;
            if (panel == null)
            {
                return false;
            }

            // Mouse position in panel space: flip Y (panel uses Y down).
            Vector2 p = Mouse.current.position.ReadValue();
            var uiPos = new Vector2(p.x, Screen.height - p.y);
            VisualElement picked = panel.Pick(uiPos);
            if (picked == null)
            {
                return false;
            }

            // Buttons and elements marked with the ui-block-input class block scene clicks.
            for (var node = picked; node != null; node = node.parent)
            {
                if (node is Button)
                {
                    return true;
                }

                if (node.ClassListContains("ui-block-input"))
                {
                    // Wrap inner elements (Buttons) and tooltips so scene clicks do not pass through.
                    return true;
                }
            }

            return false;
        }
    }
}
