// Stand-in for the engine's object model (Object, GameObject, Component, Transform, Behaviour, MonoBehaviour),
// written from what the game's scripts call. Lifecycle calls are dispatched by Player.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName;
        internal bool destroyed;

        public string name
        {
            get => this is Component c && !ReferenceEquals(c.gameObject, null) ? c.gameObject.name : objectName;
            set
            {
                if (this is Component c && !ReferenceEquals(c.gameObject, null)) c.gameObject.name = value;
                else objectName = value;
            }
        }

        /// <summary>Reads the asset from its file; Resources.Load and Addressables call it on a new instance.</summary>
        protected internal virtual void LoadFromFile(string path)
        {
            throw new NotSupportedException($"{GetType().Name} cannot be loaded from a file");
        }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name;

        public static void Destroy(Object obj)
        {
            if (!IsNull(obj)) Player.ScheduleDestroy(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // An object with a parent marks its whole root hierarchy, unlike Unity, which keeps
            // only root objects and warns for others.
            if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>();
            var clone = original.CloneHierarchy(null, map);
            clone.name = original.name + "(Clone)";
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            clone.RemapReferences(map);
            clone.Activate();
            return clone;
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindAll<T>().FirstOrDefault();

        /// <summary>Every live object of type T: game objects and their components, in creation order.</summary>
        internal static List<T> FindAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in Player.LiveObjects())
            {
                if (go is T t) found.Add(t);
                foreach (var c in go.components)
                    if (c is T tc && !c.destroyed) found.Add(tc);
            }
            return found;
        }

        internal Object MemberwiseCopy() => (Object)MemberwiseClone();
    }

    public enum PrimitiveType
    {
        Capsule = 1,
        Cube = 3,
        Plane = 4
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool dontDestroyOnLoad;
        internal bool isAsset;
        internal bool live;

        public Transform transform { get; }

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            isAsset = Player.BuildingAsset;
            if (!isAsset) Player.Register(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(required.requiredType) == null) AddComponent(required.requiredType);

            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (live) Player.Awaken(new List<Component> { component });
            return component;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>()
        {
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.children)
            {
                var found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Only a BoxCollider sized to the shape is added, unlike Unity, which adds a mesh, a
            // renderer and a collider of the shape's own kind, such as a CapsuleCollider for a
            // capsule.
            var box = go.AddComponent<BoxCollider>();
            box.size = type switch
            {
                PrimitiveType.Capsule => new Vector3(1f, 2f, 1f),
                PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
                _ => Vector3.one
            };
            return go;
        }

        /// <summary>Makes this hierarchy part of the running world and wakes its components.</summary>
        internal void Activate()
        {
            var all = new List<Component>();
            void Collect(GameObject go)
            {
                if (go.isAsset)
                {
                    go.isAsset = false;
                    Player.Register(go);
                }
                all.AddRange(go.components);
                foreach (var child in go.transform.children) Collect(child.gameObject);
            }
            Collect(this);
            Player.Awaken(all);
        }

        internal GameObject CloneHierarchy(Transform parent, Dictionary<Object, Object> map)
        {
            GameObject copy;
            using (Player.AsAsset())
                copy = new GameObject(name);
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.localScale = transform.localScale;
            if (parent != null) copy.transform.SetParent(parent);
            copy.transform.position = transform.position;
            copy.transform.rotation = transform.rotation;
            foreach (var c in components)
            {
                if (c is Transform || c.destroyed) continue;
                // Every field is copied shallowly, so lists and arrays stay shared with the
                // original, unlike Unity, which copies only serialized fields and gives the clone
                // its own collections.
                var cc = (Component)c.MemberwiseCopy();
                cc.ResetState();
                cc.gameObject = copy;
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in transform.children.ToList()) child.gameObject.CloneHierarchy(copy.transform, map);
            return copy;
        }

        internal void RemapReferences(Dictionary<Object, Object> map)
        {
            foreach (var c in components)
            {
                for (var type = c.GetType(); type != typeof(Component); type = type.BaseType)
                {
                    foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.Name == "<gameObject>k__BackingField") continue;
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
                    }
                }
            }
            foreach (var child in transform.children) child.gameObject.RemapReferences(map);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal virtual void ResetState()
        {
            destroyed = false;
        }
    }

    public class Transform : Component
    {
        private Vector3 worldPosition;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public Vector3 position
        {
            get => worldPosition;
            set
            {
                var delta = value - worldPosition;
                worldPosition = value;
                // Children keep their offset from the parent.
                foreach (var child in children) child.position += delta;
            }
        }

        /// <summary>
        /// Setting rotation leaves the children's positions and rotations unchanged, unlike Unity,
        /// where children turn with their parent.
        /// </summary>
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 forward => rotation * Vector3.forward;

        public Transform root => parent == null ? this : parent.root;

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        internal bool awoken;
        internal bool onEnableCalled;
        internal bool started;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                isEnabled = value;
                if (!awoken || destroyed) return;
                if (value && !onEnableCalled) Player.CallEnable(this);
                else if (!value && onEnableCalled) Player.CallDisable(this);
            }
        }

        internal override void ResetState()
        {
            base.ResetState();
            awoken = onEnableCalled = started = false;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Player.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.stopped = true;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingOn;
        internal bool stopped;
        internal bool finished;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }
}
