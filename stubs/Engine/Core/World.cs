// Stand-in for the engine's world parts the game's scripts use: Camera, Physics with box colliders, Animator,
// TextMeshPro text, audio (state only, no sound device), the Input System mouse and the UI event system.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        public bool orthographic { get; set; }

        public float nearClipPlane { get; set; } = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        /// <summary>The first enabled camera in the world.</summary>
        public static Camera main => Object.FindAll<Camera>().FirstOrDefault(c => c.enabled);

        /// <summary>A perspective ray through a screen pixel (origin bottom-left) from this camera's transform.</summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            // The orthographic flag is never read, so every ray here is a perspective ray, whereas
            // an orthographic Unity camera casts parallel rays. The origin also lies nearClipPlane
            // along the ray rather than on the near plane as in Unity.
            float w = Screen.width, h = Screen.height;
            float nx = position.x / w * 2f - 1f;
            float ny = position.y / h * 2f - 1f;
            float tanHalf = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            var local = new Vector3(nx * tanHalf * (w / h), ny * tanHalf, 1f);
            var direction = transform.rotation * local;
            return new Ray(transform.position + direction.normalized * nearClipPlane, direction);
        }
    }

    public class Collider : Component
    {
    }

    /// <summary>An axis-aligned box around the transform's position, scaled by its localScale.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }

        public float distance { get; internal set; }

        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo)
        {
            hitInfo = default;
            float best = float.PositiveInfinity;
            foreach (var box in Object.FindAll<BoxCollider>())
            {
                var t = box.transform;
                var c = t.position + box.center;
                // The box ignores rotation and any parent's scale and adds center unscaled,
                // whereas Unity's BoxCollider turns and scales with the whole transform.
                var half = new Vector3(box.size.x * t.localScale.x, box.size.y * t.localScale.y, box.size.z * t.localScale.z) * 0.5f;
                if (IntersectBox(ray, c - half, c + half, out float distance) && distance < best)
                {
                    best = distance;
                    hitInfo = new RaycastHit { point = ray.origin + ray.direction * distance, distance = distance, collider = box };
                }
            }
            return hitInfo.collider != null;
        }

        private static bool IntersectBox(Ray ray, Vector3 min, Vector3 max, out float distance)
        {
            // Because tMin starts at 0, a ray that begins inside a box hits it at distance 0,
            // whereas Unity's Raycast does not report colliders that contain the ray's origin.
            float tMin = 0f, tMax = float.PositiveInfinity;
            float[] o = { ray.origin.x, ray.origin.y, ray.origin.z };
            float[] d = { ray.direction.x, ray.direction.y, ray.direction.z };
            float[] lo = { min.x, min.y, min.z };
            float[] hi = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i])
                    {
                        distance = 0f;
                        return false;
                    }
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                tMin = Math.Max(tMin, Math.Min(t1, t2));
                tMax = Math.Min(tMax, Math.Max(t1, t2));
            }
            distance = tMin;
            return tMin <= tMax;
        }
    }

    public enum HumanBodyBones
    {
        Head = 10
    }

    public class Animator : Behaviour
    {
        private static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        internal Dictionary<int, float> floats = new Dictionary<int, float>();

        /// <summary>The stand-in has no rigs, so no animator is humanoid.</summary>
        public bool isHuman => false;

        public static int StringToHash(string name)
        {
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char ch in name) hash = (hash ^ ch) * 16777619;
                names[hash] = name;
                return hash;
            }
        }

        public void SetFloat(int id, float value) => floats[id] = value;

        public float GetFloat(string name) => floats.TryGetValue(StringToHash(name), out var v) ? v : 0f;

        internal static string NameOf(int hash) => names.TryGetValue(hash, out var name) ? name : hash.ToString();

        public Transform GetBoneTransform(HumanBodyBones humanBoneId) =>
            throw new InvalidOperationException("GetBoneTransform needs a humanoid animator");

        internal override void ResetState()
        {
            base.ResetState();
            floats = new Dictionary<int, float>();
        }
    }

    public class AudioClip : Object
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name };
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;

        public bool loop { get; set; }

        public AudioClip clip { get; set; }

        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool isPlaying { get; private set; }

        /// <summary>
        /// isPlaying stays true until Stop, even for a clip that doesn't loop, whereas Unity's
        /// turns false once the clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;

        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        internal readonly Dictionary<string, float> parameters = new Dictionary<string, float>();

        /// <summary>
        /// Any name is stored and true is returned, whereas Unity returns false for a name that
        /// isn't an exposed parameter.
        /// </summary>
        public bool SetFloat(string name, float value)
        {
            parameters[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value) => parameters.TryGetValue(name, out value);
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; set; }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}

namespace UnityEngine.InputSystem
{
    public class ButtonControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    public class Vector2Control
    {
        internal Vector2 value;

        public Vector2 ReadValue() => value;
    }

    /// <summary>The one mouse; the console sets it, and pressed and scroll last one frame.</summary>
    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();

        public ButtonControl rightButton { get; } = new ButtonControl();

        public Vector2Control position { get; } = new Vector2Control();

        public Vector2Control scroll { get; } = new Vector2Control();

        private Mouse()
        {
            Player.FrameEnded += () =>
            {
                leftButton.wasPressedThisFrame = false;
                rightButton.wasPressedThisFrame = false;
                scroll.value = new Vector2(0f, 0f);
            };
        }

        internal void Press(bool left, Vector2 at)
        {
            position.value = at;
            (left ? leftButton : rightButton).wasPressedThisFrame = true;
        }

        internal void Scroll(float dy) => scroll.value = new Vector2(0f, dy);
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>The UI input module; here the console feeds UI input directly, so it holds nothing.</summary>
    public class InputSystemUIInputModule : MonoBehaviour
    {
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>The UI event system; here the console feeds UI input directly, so it holds nothing.</summary>
    public class EventSystem : MonoBehaviour
    {
    }
}
