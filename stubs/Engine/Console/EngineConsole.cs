// Stand-in player's console: commands read from standard input stand in for the screen, mouse and keyboard that
// these machines lack. `show` and `world` print what a screen would show.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public static class EngineConsole
    {
        /// <summary>Loads the first scene and runs the player, taking one command a line from standard input.</summary>
        public static void Run(string firstScene)
        {
            Player.Start(firstScene);
            var reader = new Thread(ReadCommands) { IsBackground = true };
            reader.Start();
            Player.Run();
        }

        private static void ReadCommands()
        {
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                if (parts[0] == "wait")
                {
                    Thread.Sleep(TimeSpan.FromSeconds(parts.Length > 1 ? Number(parts[1]) : 1f));
                    continue;
                }
                using var done = new ManualResetEventSlim();
                Player.Post(() =>
                {
                    try
                    {
                        System.Console.WriteLine(Execute(line));
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
        }

        /// <summary>Runs one command on the main thread and gives what it prints.</summary>
        public static string Execute(string line)
        {
            var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "";
            string Arg(int i) => parts.Length > i ? parts[i] : throw new ArgumentException("usage: see README");
            try
            {
                switch (parts[0])
                {
                    case "show":
                        return Show();
                    case "world":
                        return World();
                    case "fill":
                        return Act<TextField>(Arg(1), f => UIInput.Fill(f, Regex.Match(line, @"^\s*fill\s+\S+ ?(.*)$").Groups[1].Value));
                    case "click":
                        return Act<VisualElement>(Arg(1), UIInput.Click);
                    case "toggle":
                        return Act<Toggle>(Arg(1), UIInput.Flip);
                    case "choose":
                        return Act<VisualElement>(Arg(1), e => UIInput.Choose(e, (int)Number(Arg(2))));
                    case "slide":
                        return Act<Slider>(Arg(1), s => UIInput.Slide(s, Number(Arg(2))));
                    case "drag":
                        return Act<VisualElement>(Arg(1), e => UIInput.Drag(e, Number(Arg(2)), Number(Arg(3))));
                    case "mouse":
                        Mouse.current.Press(Arg(1) == "left", new Vector2(Number(Arg(2)), Number(Arg(3))));
                        return "ok";
                    case "scroll":
                        Mouse.current.Scroll(Number(Arg(1)));
                        return "ok";
                    case "quit":
                        Application.Quit();
                        return "bye";
                    default:
                        return "unknown command: " + parts[0];
                }
            }
            catch (ArgumentException e)
            {
                return e.Message;
            }
        }

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static string Act<T>(string name, Func<T, bool> action) where T : VisualElement
        {
            var element = UIInput.Find(name);
            if (element == null) return "no displayed element named " + name;
            if (element is not T typed) return $"{name} is a {element.GetType().Name}";
            return action(typed) ? "ok" : $"{name} takes no input now";
        }

        private static string Show()
        {
            var text = new StringBuilder();
            foreach (var document in UIInput.Documents())
            {
                text.AppendLine($"== {document.name} (sorting order {document.sortingOrder})");
                foreach (var (element, depth) in UIInput.Displayed(document))
                    text.Append(' ', depth * 2).AppendLine(UIInput.Describe(element));
            }
            return text.ToString().TrimEnd();
        }

        private static string World()
        {
            var text = new StringBuilder($"scene {SceneManagement.SceneManager.GetActiveScene().name}").AppendLine();
            void Describe(Transform t, int depth)
            {
                var go = t.gameObject;
                text.Append(' ', depth * 2).Append(go.name).Append(" at ").Append(t.position);
                var camera = go.GetComponent<Camera>();
                if (camera != null) text.Append($" camera fov {camera.fieldOfView:0.#} facing {t.forward}");
                var animator = go.GetComponent<Animator>();
                if (animator != null)
                    text.Append(" animator").Append(string.Concat(animator.floats.Select(p => $" {Animator.NameOf(p.Key)}={p.Value:0.##}")));
                var label = go.GetComponent<TextMeshProUGUI>();
                if (label != null) text.Append($" text \"{label.text}\"");
                var source = go.GetComponent<AudioSource>();
                if (source != null)
                {
                    text.Append($" music {source.clip?.name ?? "none"} {(source.isPlaying ? "playing" : "stopped")}");
                    var mixer = source.outputAudioMixerGroup?.audioMixer;
                    if (mixer != null) text.Append(string.Concat(mixer.parameters.Select(p => $" {p.Key}={p.Value:0.##} dB")));
                }
                text.AppendLine();
                foreach (var child in t.children) Describe(child, depth + 1);
            }
            foreach (var go in Player.LiveObjects().Where(g => g.transform.parent == null)) Describe(go.transform, 1);
            text.Append($"screen {Screen.width}x{Screen.height} {Screen.fullScreenMode}, vSyncCount {QualitySettings.vSyncCount}, targetFrameRate {Application.targetFrameRate}");
            return text.ToString();
        }
    }
}
