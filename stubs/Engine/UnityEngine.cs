// Stand-in for the Unity engine (UnityEngine): game objects with a transform hierarchy, active flags
// and components, a frame loop stepped by the host, time, input, cursor, clipboard, PlayerPrefs kept in
// a file, textures with their pixels in memory, and renderers with their own materials. There is no
// renderer and no layout engine. The members the host calls to drive it are marked "Host:".
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; } = string.Empty;

        /// <summary>Destroys at once (Unity waits for the end of the frame).</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) { c.destroyed = true; c.gameObject.components.Remove(c); }
            else obj.destroyed = true;
        }

        /// <summary>Components of the active game objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.Objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();

        /// <summary>Unity's null check: a destroyed object equals null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform);
            transform = (Transform)AddComponent(transformType);
            foreach (Type type in components.Where(t => t != transformType)) AddComponent(type);
            Engine.Objects.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => _active = value;

        /// <summary>Awake runs as the component is added.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true)!;
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour) Engine.Call(component, "Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T found = GetComponent<T>();
            if (found != null) return found;
            foreach (Transform child in transform.children)
            {
                found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyTree();
            transform.SetParent(null);
            foreach (Component c in components) c.destroyed = true;
            destroyed = true;
            Engine.Objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Add(this);
        }

        /// <summary>A child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }

        /// <summary>No positions are kept: points pass through unchanged.</summary>
        public Vector3 TransformPoint(Vector3 position) => position;
        public Vector3 InverseTransformPoint(Vector3 position) => position;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }

        /// <summary>With no layout engine every element is laid out as a 100 x 100 box.</summary>
        public Rect rect => new Rect(0f, 0f, 100f, 100f);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            if (coroutine.Step()) Engine.Coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        private readonly MonoBehaviour _owner;
        private readonly IEnumerator _routine;
        private float _resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _routine = routine;
        }

        /// <summary>Runs to the next yield; false once finished or its owner is gone.</summary>
        internal bool Step()
        {
            if (_owner == null || !_owner.gameObject.activeInHierarchy) return false;
            if (Time.time < _resumeAt) return true;
            if (!_routine.MoveNext()) return false;
            _resumeAt = _routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
            return true;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    /// <summary>Host: the frame loop and the list of live game objects.</summary>
    public static class Engine
    {
        public const float FrameTime = 1f / 60f;
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        /// <summary>Host: one frame. Update on every active behaviour, then the coroutines.</summary>
        public static void Step()
        {
            Time.frameCount++;
            Time.time += FrameTime;
            Time.unscaledTime += FrameTime;
            Input.BeginFrame();
            foreach (Behaviour b in Behaviours()) Call(b, "Update");
            Coroutines.RemoveAll(c => !c.Step());
            Input.EndFrame();
        }

        /// <summary>Host: OnApplicationQuit on every active behaviour.</summary>
        public static void Quit()
        {
            foreach (Behaviour b in Behaviours()) Call(b, "OnApplicationQuit");
        }

        private static List<Behaviour> Behaviours() =>
            Objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<MonoBehaviour>()).Where(b => b.enabled)
                .Cast<Behaviour>().ToList();

        /// <summary>Unity's messages are found by name, whatever their access.</summary>
        internal static void Call(Component target, string message)
        {
            if (target.destroyed) return;
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(target, null);
                    return;
                }
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode { None, J, K, L }

    public static class Input
    {
        private static readonly HashSet<KeyCode> QueuedKeys = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();
        private static float _queuedScroll;
        private static bool _held;
        private static bool _pressQueued;
        private static bool _downThisFrame;

        /// <summary>Host: the element under the pointer and the point over it, in 0..1 of its rect.</summary>
        public static RectTransform PointerTarget { get; private set; }
        public static Vector2 PointerPoint { get; private set; }

        public static Vector3 mousePosition => new Vector3(PointerPoint.x, PointerPoint.y, 0f);
        public static Vector2 mouseScrollDelta { get; private set; }
        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
        public static bool GetMouseButtonDown(int button) => button == 0 && _downThisFrame;
        public static bool GetMouseButton(int button) => button == 0 && _held;

        /// <summary>Host: the key goes down during the next frame.</summary>
        public static void QueueKey(KeyCode key) => QueuedKeys.Add(key);
        /// <summary>Host: the wheel turns by delta during the next frame.</summary>
        public static void QueueScroll(float delta) => _queuedScroll += delta;
        public static void PointAt(RectTransform target, float x, float y)
        {
            PointerTarget = target;
            PointerPoint = new Vector2(x, y);
        }
        /// <summary>Host: the left button goes down in the next frame and stays held until Release.</summary>
        public static void Press() => _pressQueued = true;
        public static void Release() => _held = _pressQueued = false;

        internal static void BeginFrame()
        {
            KeysDown.UnionWith(QueuedKeys);
            QueuedKeys.Clear();
            mouseScrollDelta = new Vector2(0f, _queuedScroll);
            _queuedScroll = 0f;
            _downThisFrame = _pressQueued && !_held;
            _held |= _pressQueued;
            _pressQueued = false;
        }

        internal static void EndFrame()
        {
            KeysDown.Clear();
            mouseScrollDelta = default;
            _downThisFrame = false;
        }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }

    /// <summary>Values kept in a key-per-line file, read on first use and written by Save.</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> _values;

        /// <summary>Host: where the values are kept; PlayerPrefs.txt in the working folder unless set.</summary>
        public static string FilePath { get; set; } = "PlayerPrefs.txt";

        private static Dictionary<string, string> Values => _values ??= File.Exists(FilePath)
            ? File.ReadAllLines(FilePath).Select(l => l.Split('\t', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1])
            : new Dictionary<string, string>();

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out string v) && int.TryParse(v, out int i) ? i : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value.ToString();
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out string v) ? v : defaultValue;
        public static void SetString(string key, string value) => Values[key] = value.Replace('\n', ' ');
        public static void Save() => File.WriteAllLines(FilePath, Values.Select(kv => kv.Key + "\t" + kv.Value));

        /// <summary>Host: forgets what was read, so the next read comes from FilePath again.</summary>
        public static void Reload() => _values = null;
    }
}
