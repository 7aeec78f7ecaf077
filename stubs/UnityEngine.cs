// Stand-in for the Unity engine (UnityEngine): a plain host with only the members that the plug-in
// calls and that the example needs to act as the game. It draws nothing; Cursor keeps what would be
// shown, and MonoBehaviour.StepFrame plays one frame.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

#pragma warning disable CS0660, CS0661 // Unity's == on objects, without Equals

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        /// <summary>Destroys at once; Unity waits for the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.OnDestroyed();
            obj.destroyed = true;
        }

        internal virtual void OnDestroyed() { }

        /// <summary>Copies the object with its components and children under parent.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            // Through MemberwiseClone, the copy keeps the original's name and every field, private
            // ones included. Unity instead appends (Clone) to the name and copies only serialized
            // fields.
            var copy = new GameObject(original.name, original.activeSelf);
            foreach (var component in original.components.Where(c => !(c is Transform)))
                copy.Attach(component.Copy());
            foreach (var child in original.transform.children.ToArray())
                Instantiate(child.gameObject, copy.transform, worldPositionStays);
            copy.transform.parent = parent;
            return copy;
        }

        /// <summary>As in Unity, a destroyed object equals null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = (object)a == null || a.destroyed;
            bool bGone = (object)b == null || b.destroyed;
            if (aGone || bGone) return aGone && bGone;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool active)
        {
            this.name = name;
            activeSelf = active;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; }

        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        /// <summary>Awake and OnEnable run on each behaviour as it is added to an active object, or
        /// when its object becomes active; OnDisable when it becomes inactive.</summary>
        public void SetActive(bool value)
        {
            // Only this object's own behaviours hear of the change, unlike Unity, where activity
            // passes down to the children's behaviours.
            if (value == activeSelf) return;
            activeSelf = value;
            foreach (var behaviour in GetComponents<MonoBehaviour>())
                if (value) behaviour.Enable(); else behaviour.Send("OnDisable");
        }

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (activeSelf && component is MonoBehaviour behaviour)
                behaviour.Enable();
            return component;
        }

        internal override void OnDestroyed()
        {
            foreach (var child in transform.children.ToArray())
                Destroy(child.gameObject);
            foreach (var component in components.ToArray())
                Destroy(component);
            transform.parent = null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            // Tests activeSelf only, so the children of an inactive parent are still searched,
            // unlike Unity, which goes by activeInHierarchy.
            if (includeInactive || gameObject.activeSelf)
            {
                var found = GetComponent<T>();
                if (found != null) return found;
            }
            foreach (var child in transform.children)
            {
                var found = child.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        internal virtual Component Copy() => (Component)MemberwiseClone();

        internal override void OnDestroyed() => gameObject.components.Remove(this);
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.children.Remove(this);
                _parent = value;
                _parent?.children.Add(this);
            }
        }

        /// <summary>
        /// Matches only a direct child's exact name, so a slash path finds nothing here, unlike
        /// Unity's Find.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);

        public int GetSiblingIndex() => _parent == null ? 0 : _parent.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.children.Remove(this);
            _parent.children.Insert(Math.Min(index, _parent.children.Count), this);
        }
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private bool _awake;

        /// <summary>The host plays one frame: Update on each live behaviour of an active object.</summary>
        public static void StepFrame()
        {
            foreach (var behaviour in Live.ToArray())
                if (!behaviour.destroyed && behaviour.gameObject.activeSelf)
                    behaviour.Send("Update");
        }

        internal void Enable()
        {
            // Start is never called in this stub, unlike Unity, which calls it before a
            // behaviour's first Update.
            if (!_awake)
            {
                _awake = true;
                Live.Add(this);
                Send("Awake");
            }
            Send("OnEnable");
        }

        /// <summary>Calls a message the way Unity does: by name, private ones included.</summary>
        internal void Send(string message)
        {
            for (var type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(this, null); }
                catch (TargetInvocationException e) { throw e.InnerException; }
                return;
            }
        }

        internal override Component Copy()
        {
            var copy = (MonoBehaviour)base.Copy();
            copy._awake = false;
            return copy;
        }

        internal override void OnDestroyed()
        {
            if (_awake)
            {
                if (gameObject.activeSelf) Send("OnDisable");
                Send("OnDestroy");
                Live.Remove(this);
            }
            base.OnDestroyed();
        }
    }

    public sealed class Texture2D : Object
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; }

        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        /// <summary>
        /// Takes an array of any length with no check, unlike Unity, which rejects a wrong pixel
        /// count.
        /// </summary>
        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();

        /// <summary>Nothing to upload: the pixels stay in memory.</summary>
        public void Apply(bool updateMipmaps) { }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x; this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum CursorMode { Auto }
    public enum HideFlags { None, HideAndDontSave }

    public static class Cursor
    {
        /// <summary>What the cursor shows now, for the host to read; null is the game's own cursor.</summary>
        public static Texture2D texture { get; private set; }
        public static Vector2 hotspot { get; private set; }

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            Cursor.texture = texture;
            Cursor.hotspot = hotspot;
        }
    }

    /// <summary>Kept in PlayerPrefs.txt beside the host's program, a "key=value" line each; the
    /// first read loads it and Save writes it.</summary>
    public static class PlayerPrefs
    {
        private static readonly string Path = System.IO.Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt");
        private static Dictionary<string, int> _values;

        private static Dictionary<string, int> Values => _values ??= File.Exists(Path)
            ? File.ReadAllLines(Path).Select(l => l.Split('=', 2))
                .ToDictionary(p => p[0], p => int.Parse(p[1]))
            : new Dictionary<string, int>();

        public static int GetInt(string key, int defaultValue) =>
            Values.TryGetValue(key, out var value) ? value : defaultValue;

        public static void SetInt(string key, int value) => Values[key] = value;

        public static void DeleteKey(string key) => Values.Remove(key);

        public static void Save() => File.WriteAllLines(Path, Values.Select(p => p.Key + "=" + p.Value));
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>Real seconds since the start.</summary>
        public static float unscaledTime => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int Min(int a, int b) => Math.Min(a, b);
    }
}
