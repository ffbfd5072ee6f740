// Stand-in for the engine (UnityEngine): objects and components, transforms and their math, the clock, keys,
// the cursor, random numbers and textures. The host example plays the engine's part through the members
// marked "engine side"; everything else is what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private static readonly List<Object> _live = new List<Object>();
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private bool _destroyed, _kept;

        public Object() : this(IntPtr.Zero) { }
        public Object(IntPtr pointer) : base(pointer) { _live.Add(this); }

        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => new Il2CppArrayBase<T>(_live.OfType<T>().ToArray());
        public static T FindObjectOfType<T>() where T : Object => _live.OfType<T>().FirstOrDefault();
        /// <summary>
        /// Only the object passed is marked, and LoadScene checks the owning GameObject, so passing
        /// a component keeps nothing here, whereas Unity keeps that component's GameObject.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => target._kept = true;

        /// <summary>Engine side: a new scene. Game objects not kept by DontDestroyOnLoad are destroyed with their components.</summary>
        public static void LoadScene()
        {
            foreach (Object o in _live.ToArray())
            {
                GameObject owner = o is Component c ? c.gameObject : o as GameObject;
                if (owner is null || owner._kept) continue;
                o._destroyed = true;
                _live.Remove(o);
            }
        }

        // A destroyed object compares equal to null, as the engine's objects do.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed, bNull = b is null || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => _id;
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public string name { get; set; }
        public Transform transform { get; }

        public T AddComponent<T>() where T : Component
        {
            // The component is created directly and no Awake, OnEnable or Start runs here, unlike
            // Unity, which calls them for a new MonoBehaviour.
            var c = (T)Activator.CreateInstance(typeof(T));
            c.gameObject = this;
            _components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Returns the first Camera found, enabled or not, with no tag check, unlike Unity, which
        /// looks for an enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);

        public float sqrMagnitude => x * x + y * y + z * z;
        public void Normalize()
        {
            float m = (float)Math.Sqrt(sqrMagnitude);
            if (m > 1e-5f) { x /= m; y /= m; z /= m; } else { x = y = z = 0; }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        internal static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        // Rounded first, so a tiny negative prints as 0.00, not -0.00.
        public override string ToString() => "(" + F(x) + ", " + F(y) + ", " + F(z) + ")";
        private static string F(float v) => (Math.Round(v, 2) + 0.0).ToString("0.00");
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        /// <summary>The rotation whose forward axis is <paramref name="forward"/> and whose up axis leans toward <paramref name="upwards"/>.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward; f.Normalize();
            if (f.sqrMagnitude == 0) return identity;
            Vector3 r = Vector3.Cross(upwards, f); r.Normalize();
            if (r.sqrMagnitude == 0) { r = Vector3.Cross(new Vector3(0, 0, -1), f); r.Normalize(); }
            Vector3 u = Vector3.Cross(f, r);
            // Rotation matrix with columns r, u, f, turned into a quaternion.
            float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z;
            float trace = m00 + m11 + m22, s;
            if (trace > 0) { s = (float)Math.Sqrt(trace + 1) * 2; return new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s); }
            if (m00 > m11 && m00 > m22) { s = (float)Math.Sqrt(1 + m00 - m11 - m22) * 2; return new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s); }
            if (m11 > m22) { s = (float)Math.Sqrt(1 + m11 - m00 - m22) * 2; return new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s); }
            s = (float)Math.Sqrt(1 + m22 - m00 - m11) * 2;
            return new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var axis = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(axis, v) * 2;
            return v + t * q.w + Vector3.Cross(axis, t);
        }
    }

    public static class Time
    {
        /// <summary>Seconds since start, not scaled; the engine side moves it on.</summary>
        public static float unscaledTime { get; set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Insert = 277, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public static class Input
    {
        /// <summary>Engine side: the keys pressed down in this frame.</summary>
        public static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static int Max(int a, int b) => a > b ? a : b;
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public static class Random
    {
        private static System.Random _rng = new System.Random();
        /// <summary>
        /// Numbers come from System.Random, so a seed gives a different sequence here than the same
        /// seed gives in Unity.
        /// </summary>
        public static void InitState(int seed) => _rng = new System.Random(seed);
        /// <summary>min inclusive, max exclusive.</summary>
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : _rng.Next(minInclusive, maxExclusive);
        /// <summary>0 to 1, both inclusive.</summary>
        public static float value => (float)(_rng.Next(0, (1 << 24) + 1) / (double)(1 << 24));
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here with a fixed default, while Unity's Screen.width and Screen.height are
        /// read-only and report the actual window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new Color(1, 1, 1, 1);
        public override string ToString() => "RGBA(" + r.ToString("0.000") + ", " + g.ToString("0.000") + ", " + b.ToString("0.000") + ", " + a.ToString("0.000") + ")";
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; _pixels = new Color[width * height]; }
        public int width { get; }
        public int height { get; }
        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        /// <summary>Uploads the pixels to the graphics card; nothing to do here.</summary>
        public void Apply() { }
    }
}
