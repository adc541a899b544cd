// Stand-in for the Unity engine: objects and components, MonoBehaviour's life cycle (Awake and
// OnEnable when added, Update and coroutines on each Engine.Tick, OnDisable and OnDestroy), the
// engine clock, maths and colour types, and the few rendering, physics, UI and TextMeshPro types
// the plug-in touches. No rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId = 1;
        readonly int id = nextId++;
        internal bool destroyed;
        public string name { get; set; } = "";
        public int GetInstanceID() => id;
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        // As in Unity: a destroyed object equals null.
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => base.Equals(o);
        public override int GetHashCode() => base.GetHashCode();
        public static void Destroy(Object o)
        {
            if (o is GameObject g) g.DestroyAll();
            else if (o is Component c) c.gameObject.Remove(c);
        }
        public static void DontDestroyOnLoad(Object o) { }
        public override string ToString() => name;
    }

    public class ScriptableObject : Object { }

    // The host's part of the engine: one frame of the player loop.
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

        public static void Tick(float dt)
        {
            Time.Advance(dt);
            foreach (var b in behaviours.ToArray())
                if (b && b.enabled && b.gameObject.activeSelf) { b.Call("Update"); b.RunCoroutines(); }
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale = 1f;
        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt; unscaledTime += dt;
            deltaTime = dt * timeScale;
            frameCount++;
        }
    }

    public class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();
        bool active = true;
        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => active;

        // As in Unity, an object made with typeof(RectTransform) (a UI object) has a RectTransform
        // for its Transform.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool ui = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            transform = ui ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (var t in components) if (t != typeof(RectTransform)) AddComponent(t);
        }

        void Attach(Component c) { c.gameObject = this; c.name = name; components.Add(c); }

        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            if (c is MonoBehaviour b) { Engine.behaviours.Add(b); b.Call("Awake"); b.Call("OnEnable"); }
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => (T)(object)components.Find(c => c is T);
        public T[] GetComponents<T>() => components.FindAll(c => c is T).ConvertAll(c => (T)(object)c).ToArray();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public void SetActive(bool value) => active = value;

        internal void Remove(Component c)
        {
            components.Remove(c);
            c.destroyed = true;
            if (c is MonoBehaviour b) { b.Call("OnDisable"); b.Call("OnDestroy"); Engine.behaviours.Remove(b); }
        }
        internal void DestroyAll()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyAll();
            foreach (var c in components.ToArray()) Remove(c);
            transform.SetParent(null);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public T GetComponentInChildren<T>()
        {
            var all = GetComponentsInChildren<T>(false);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeSelf) return;
            list.AddRange(t.gameObject.GetComponents<T>());
            foreach (var child in t.children) Collect(child, includeInactive, list);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float waitUntil;
    }

    public class YieldInstruction { }

    public class WaitForSecondsRealtime : YieldInstruction
    {
        public readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public class MonoBehaviour : Behaviour
    {
        readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal void Call(string method, params object[] args)
        {
            var m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null && m.GetParameters().Length == args.Length) m.Invoke(this, args);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine();
            c.stack.Push(routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        internal void RunCoroutines()
        {
            foreach (var c in coroutines.ToArray())
                if (Time.unscaledTime >= c.waitUntil) Step(c);
        }

        void Step(Coroutine c)
        {
            while (c.stack.Count > 0)
            {
                var top = c.stack.Peek();
                if (!top.MoveNext()) { c.stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { c.stack.Push(nested); continue; }
                if (top.Current is WaitForSecondsRealtime w) c.waitUntil = Time.unscaledTime + w.seconds;
                return;
            }
            coroutines.Remove(c);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        public Vector3 forward { get; set; } = Vector3.forward;
        public Vector3 up { get; set; } = Vector3.up;
        public void SetParent(Transform p)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }
        public IEnumerator GetEnumerator() => children.GetEnumerator();
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parent) if (t == p) return true;
            return false;
        }
    }

    public class RectTransform : Transform { }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public float sqrMagnitude => x * x + y * y;
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public override string ToString() => $"({x:0.00}, {y:0.00})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public float sqrMagnitude => x * x + y * y + z * z;
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this * (1f / m) : zero; } }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float k) => new Vector3(a.x * k, a.y * k, a.z * k);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color black => new Color(0, 0, 0);
        public static Color operator *(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, c.a * k);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        public static Color HSVToRGB(float h, float s, float v)
        {
            h = (h % 1f + 1f) % 1f * 6f;
            int i = (int)h; float f = h - i;
            float p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
            switch (i)
            {
                case 0: return new Color(v, t, p);
                case 1: return new Color(q, v, p);
                case 2: return new Color(p, v, t);
                case 3: return new Color(p, q, v);
                case 4: return new Color(t, p, v);
                default: return new Color(v, p, q);
            }
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Abs(float v) => Math.Abs(v);
        public static int Abs(int v) => Math.Abs(v);
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float Cos(float v) => (float)Math.Cos(v);
        public static float Exp(float v) => (float)Math.Exp(v);
        public static float Sign(float v) => v >= 0f ? 1f : -1f;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
    }

    public class Shader : Object { }
    public class Texture : Object { }

    public class Material : Object
    {
        public Shader shader { get; set; }
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public bool HasProperty(string n) => props.ContainsKey(n);
        public float GetFloat(string n) => props.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public Texture GetTexture(string n) => props.TryGetValue(n, out var v) ? v as Texture : null;
        public void SetTexture(string n, Texture t) => props[n] = t;
    }

    public class Mesh : Object
    {
        public bool isReadable { get; set; } = true;
        public Color32[] colors32 { get; set; }
        public int[] triangles { get; set; }
        public int vertexCount => colors32?.Length ?? 0;
    }

    public class Renderer : Component { public Material sharedMaterial { get; set; } }
    public class MeshRenderer : Renderer { }
    // A box for the ray tests: the host gives each collider its bounds.
    public class Collider : Component
    {
        public Vector3 min, max;
        // A collider is no MonoBehaviour: it registers when made; the ray tests skip destroyed ones.
        public Collider() => Physics.colliders.Add(this);
    }

    public static class Physics
    {
        internal static readonly List<Collider> colliders = new List<Collider>();

        // Straight down only: the nearest box top under the origin within maxDistance.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            float best = maxDistance;
            colliders.RemoveAll(c => !c);
            foreach (var c in colliders)
            {
                if (direction.y >= 0f || origin.x < c.min.x || origin.x > c.max.x || origin.z < c.min.z || origin.z > c.max.z) continue;
                float d = origin.y - c.max.y;
                if (d < 0f || d > best) continue;
                best = d;
                hit = new RaycastHit { collider = c, point = new Vector3(origin.x, c.max.y, origin.z), normal = Vector3.up, triangleIndex = -1 };
            }
            return hit.collider != null;
        }
    }

    public static class Application { public static string streamingAssetsPath = "."; }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, aspect = 16f / 9f;
        // Perspective projection along the transform's forward and up.
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 d = p - transform.position, f = transform.forward, u = transform.up, r = Vector3.Cross(u, f);
            float z = Vector3.Dot(d, f), t = (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            if (z <= 0f) return new Vector3(0.5f, 0.5f, z);
            return new Vector3(0.5f + 0.5f * Vector3.Dot(d, r) / (z * t * aspect), 0.5f + 0.5f * Vector3.Dot(d, u) / (z * t), z);
        }
    }
    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public int triangleIndex { get; set; }
        public Vector3 barycentricCoordinate { get; set; }
    }

    public class Canvas : Behaviour { public static void ForceUpdateCanvases() { } }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public Selectable left, right, up, down;
        public bool IsInteractable() => interactable && enabled;
        public Selectable FindSelectableOnLeft() => left;
        public Selectable FindSelectableOnRight() => right;
        public Selectable FindSelectableOnUp() => up;
        public Selectable FindSelectableOnDown() => down;
        public void Select()
        {
            var es = EventSystems.EventSystem.current;
            if (es) es.currentSelectedGameObject = gameObject;
            Call("OnSelect", new EventSystems.BaseEventData());
        }
    }

    public static class LayoutRebuilder { public static void ForceRebuildLayoutImmediate(RectTransform root) { } }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name; }
    public static class SceneManager
    {
        public static event Action<Scene, Scene> activeSceneChanged;
        public static void Change(Scene from, Scene to) => activeSceneChanged?.Invoke(from, to);
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData { }
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current;
        public GameObject currentSelectedGameObject;
    }
}

namespace TMPro
{
    public class TMP_SpriteAsset : UnityEngine.Object { }
    public class TMP_Text : UnityEngine.Behaviour { public string text { get; set; } }
    public class TextMeshProUGUI : TMP_Text { public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { } }
    public class TMP_SubMeshUI : UnityEngine.Behaviour
    {
        public TMP_SpriteAsset spriteAsset { get; set; }
        public TMP_Text textComponent { get; set; }
    }
}
