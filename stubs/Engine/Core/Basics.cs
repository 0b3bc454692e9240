// Stand-in for the engine's basic services: Debug, Time, PlayerPrefs, Resources, JsonUtility, Application,
// SceneManager, async operations and yield instructions, attributes. Only what the game's scripts call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// Writes to standard output with a "Warning: " prefix, unlike Unity, which writes to its
        /// log; LogError and LogException do the same with their own prefixes.
        /// </summary>
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);

        public static void LogError(object message) => Console.WriteLine("Error: " + message);

        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        public static float unscaledTime { get; private set; }

        internal static void Advance(float dt)
        {
            deltaTime = unscaledDeltaTime = dt;
            unscaledTime += dt;
        }

        internal static void Reset()
        {
            deltaTime = unscaledDeltaTime = 0f;
        }
    }

    public static class PlayerPrefs
    {
        private static Dictionary<string, JToken> values;
        private static string filePath = Environment.GetEnvironmentVariable("PLAYERPREFS_PATH")
            ?? Path.Combine(AppContext.BaseDirectory, "playerprefs.json");

        /// <summary>The file Save writes and start-up reads (a setting of the stand-in; PLAYERPREFS_PATH by default).</summary>
        public static string FilePath
        {
            get => filePath;
            set
            {
                filePath = value;
                values = null;
            }
        }

        private static Dictionary<string, JToken> Values
        {
            get
            {
                if (values == null)
                {
                    values = File.Exists(filePath)
                        ? JsonConvert.DeserializeObject<Dictionary<string, JToken>>(File.ReadAllText(filePath)) ?? new Dictionary<string, JToken>()
                        : new Dictionary<string, JToken>();
                }
                return values;
            }
        }

        public static void SetInt(string key, int value) => Values[key] = new JValue(value);

        public static void SetFloat(string key, float value) => Values[key] = new JValue(value);

        public static void SetString(string key, string value) => Values[key] = new JValue(value);

        public static int GetInt(string key, int defaultValue = 0) =>
            Values.TryGetValue(key, out var v) && v.Type == JTokenType.Integer ? v.Value<int>() : defaultValue;

        public static float GetFloat(string key, float defaultValue = 0f) =>
            Values.TryGetValue(key, out var v) && v.Type == JTokenType.Float ? v.Value<float>() : defaultValue;

        public static string GetString(string key, string defaultValue = "") =>
            Values.TryGetValue(key, out var v) && v.Type == JTokenType.String ? v.Value<string>() : defaultValue;

        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static void DeleteKey(string key) => Values.Remove(key);

        public static void Save()
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
            Directory.CreateDirectory(dir);
            File.WriteAllText(filePath, JsonConvert.SerializeObject(Values, Formatting.Indented));
        }
    }

    public class TextAsset : Object
    {
        public string text { get; private set; }

        protected internal override void LoadFromFile(string path) => text = File.ReadAllText(path);
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            var file = FindFile(path);
            if (file == null) return null;
            var asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = Path.GetFileNameWithoutExtension(file);
            asset.LoadFromFile(file);
            return asset;
        }

        /// <summary>The file at relativePath (any extension, any letter case) under the program's baseFolder, or null.</summary>
        internal static string FindFile(string relativePath, string baseFolder = "Resources")
        {
            string dir = Path.Combine(AppContext.BaseDirectory, baseFolder);
            var parts = relativePath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                if (!Directory.Exists(dir)) return null;
                bool last = i == parts.Length - 1;
                string match = last
                    ? Directory.GetFiles(dir).FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), parts[i], StringComparison.OrdinalIgnoreCase))
                    : Directory.GetDirectories(dir).FirstOrDefault(d => string.Equals(Path.GetFileName(d), parts[i], StringComparison.OrdinalIgnoreCase));
                if (match == null) return null;
                dir = match;
            }
            return parts.Length > 0 ? dir : null;
        }
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Uses Newtonsoft.Json, which also fills public properties and skips private fields marked
        /// [SerializeField], unlike Unity's JsonUtility, which fills only public and
        /// [SerializeField] fields.
        /// </summary>
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }

    public static class Application
    {
        internal static readonly List<string> OpenedUrls = new List<string>();

        /// <summary>
        /// Always true here, unlike Unity, where it follows whether the player window has focus.
        /// </summary>
        public static bool isFocused => true;

        public static int targetFrameRate { get; set; } = -1;

        /// <summary>No browser here: the address is printed.</summary>
        public static void OpenURL(string url)
        {
            OpenedUrls.Add(url);
            Console.WriteLine("OpenURL: " + url);
        }

        public static void Quit()
        {
            // Unlike Unity, which ends the player, this only sets Player.QuitRequested and has
            // OnApplicationQuit called; a second call does nothing.
            if (Player.QuitRequested) return;
            Player.QuitRequested = true;
            Player.CallOnEveryBehaviour("OnApplicationQuit");
        }
    }

    public class YieldInstruction
    {
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool done;
        internal float progressValue;

        public bool isDone => done;

        public float progress => progressValue;

        public bool allowSceneActivation { get; set; } = true;
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;

        public WaitForSecondsRealtime(float time)
        {
            until = Time.unscaledTime + time;
        }

        public override bool keepWaiting => Time.unscaledTime < until;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type requiredType;

        public RequireComponent(Type requiredComponent) => requiredType = requiredComponent;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public readonly int order;

        public DefaultExecutionOrder(int order) => this.order = order;
    }

    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad,
        BeforeSceneLoad
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
        }
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        public string name { get; }

        internal Scene(string name) => this.name = name;
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new Scene(Player.ActiveScene);

        public static void LoadScene(string sceneName) => Player.RequestSceneLoad(sceneName, async: false);

        /// <summary>
        /// The mode argument is ignored, so an additive load is requested like a single one, unlike
        /// Unity, which keeps the scenes already loaded.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) =>
            Player.RequestSceneLoad(sceneName, async: true);

        /// <summary>
        /// Always reports LoadSceneMode.Single, whatever mode the load was asked with.
        /// </summary>
        internal static void RaiseSceneLoaded(Scene scene) => sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
    }
}
