/*
 * Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.AI): only the members the
 * mod, the example and the tests call. Objects, components and the transform hierarchy behave as in
 * Unity (destroyed objects compare equal to null, AddComponent runs Awake); the math is real, handed
 * on to System.Numerics. Nothing is drawn: Camera.Render records on its target texture the meshes it
 * would draw, and GUI records each call of the frame. Frame.Step is the engine's own loop: time,
 * Update, coroutines, then OnGUI.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum LightType { Spot, Directional, Point }
    public enum TextAnchor { UpperLeft, MiddleCenter = 4 }
    public enum FontStyle { Normal, Bold }
    public enum EventType { Layout = 8, Repaint = 7 }

    /// <summary>Base of every engine object: a destroyed one reads as null, as in Unity.</summary>
    public class Object
    {
        string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags;
        internal bool destroyed;
        internal bool keep; // DontDestroyOnLoad: survives Frame.Reset

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Live components of type T on active objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Scene.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();

        public static void DestroyImmediate(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.Children.ToList()) DestroyImmediate(child.gameObject);
                go.transform.parent?.Children.Remove(go.transform);
                foreach (var c in go.Components) c.destroyed = true;
                GameObject.Scene.Remove(go);
            }
            else if (obj is Component c) c.gameObject.Components.Remove(c);
            obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.keep = true;
        }
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        public Transform transform { get; }
        public int layer;
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            Scene.Add(this);
        }

        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is sent, unlike Unity, which sends them
        /// to the object's behaviours when its active state changes.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Adds the component and runs its Awake at once, as Unity does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.Attach(this);
            // Awake runs here even when the object is inactive, unlike Unity, which calls Awake on
            // an inactive object only once it first becomes active.
            Component.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree(this).Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();

        static IEnumerable<GameObject> Tree(GameObject g) =>
            new[] { g }.Concat(g.transform.Children.SelectMany(c => Tree(c.gameObject)));
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal void Attach(GameObject go) { gameObject = go; go.Components.Add(this); }

        static readonly Dictionary<(Type, string), MethodInfo> Magic = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls one of Unity's message methods (Awake, Update, OnGUI) when the type has it.</summary>
        internal static void Call(Component c, string message)
        {
            var key = (c.GetType(), message);
            if (!Magic.TryGetValue(key, out var m))
            {
                for (var t = c.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Magic[key] = m;
            }
            m?.Invoke(c, null);
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine to its first yield now, then one step a frame in Frame.Step.</summary>
        public void StartCoroutine(IEnumerator routine) => Frame.Start(this, routine);
    }

    public sealed class WaitForSecondsRealtime
    {
        public readonly float seconds;
        public WaitForSecondsRealtime(float time) => seconds = time;
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Transform _parent;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Matrix4x4 localToWorldMatrix =>
            (_parent != null ? _parent.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => localToWorldMatrix.MultiplyPoint(Vector3.zero);
            set => localPosition = _parent != null ? _parent.worldToLocalMatrix.MultiplyPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => _parent != null ? _parent.rotation * localRotation : localRotation;
            set => localRotation = _parent != null ? Quaternion.Inverse(_parent.rotation) * value : value;
        }
        public Vector3 forward => rotation * Vector3.forward;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        internal Vector3(N.Vector3 v) : this(v.X, v.Y, v.Z) { }
        internal N.Vector3 N => new N.Vector3(x, y, z);

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float magnitude => N.Length();
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
    }

    public struct Quaternion
    {
        internal N.Quaternion q;
        Quaternion(N.Quaternion q) => this.q = q;
        public static Quaternion identity => new Quaternion(N.Quaternion.Identity);

        /// <summary>Unity's order: z, then x, then y, in degrees.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            new Quaternion(N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));

        /// <summary>The rotation whose forward is the given direction, with world up kept up.</summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            var f = N.Vector3.Normalize(forward.N);
            var r = N.Vector3.Normalize(N.Vector3.Cross(N.Vector3.UnitY, f));
            var u = N.Vector3.Cross(f, r);
            var m = new N.Matrix4x4(r.X, r.Y, r.Z, 0, u.X, u.Y, u.Z, 0, f.X, f.Y, f.Z, 0, 0, 0, 0, 1);
            return new Quaternion(N.Quaternion.CreateFromRotationMatrix(m));
        }

        public static Quaternion Inverse(Quaternion r) => new Quaternion(N.Quaternion.Inverse(r.q));
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.q * b.q);
        public static Vector3 operator *(Quaternion r, Vector3 v) => new Vector3(N.Vector3.Transform(v.N, r.q));
        internal static Quaternion From(N.Quaternion q) => new Quaternion(q);
    }

    /// <summary>Unity's column-vector matrix, kept as its transpose in System.Numerics' row-vector form.</summary>
    public struct Matrix4x4
    {
        N.Matrix4x4 m;
        Matrix4x4(N.Matrix4x4 m) => this.m = m;
        public static Matrix4x4 identity => new Matrix4x4(N.Matrix4x4.Identity);

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) =>
            new Matrix4x4(N.Matrix4x4.CreateScale(s.N) * N.Matrix4x4.CreateFromQuaternion(q.q) * N.Matrix4x4.CreateTranslation(pos.N));
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4(b.m * a.m);
        public Matrix4x4 inverse => new Matrix4x4(N.Matrix4x4.Invert(m, out var inv) ? inv : N.Matrix4x4.Identity);
        public Vector3 MultiplyPoint(Vector3 p) => new Vector3(N.Vector3.Transform(p.N, m));

        /// <summary>
        /// Any index other than 0, 1 or 2 gives the fourth column, unlike Unity, which throws for
        /// an index outside 0..3.
        /// </summary>
        public Vector4 GetColumn(int index) => index switch
        {
            0 => new Vector4(m.M11, m.M12, m.M13, m.M14),
            1 => new Vector4(m.M21, m.M22, m.M23, m.M24),
            2 => new Vector4(m.M31, m.M32, m.M33, m.M34),
            _ => new Vector4(m.M41, m.M42, m.M43, m.M44),
        };

        public Quaternion rotation => N.Matrix4x4.Decompose(m, out _, out var r, out _) ? Quaternion.From(r) : Quaternion.identity;
        public Vector3 lossyScale => N.Matrix4x4.Decompose(m, out var s, out _, out _) ? new Vector3(s) : Vector3.one;
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size / 2f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Bounds b)
        {
            var lo = N.Vector3.Min(min.N, b.min.N);
            var hi = N.Vector3.Max(max.N, b.max.N);
            center = new Vector3((lo + hi) / 2f);
            extents = new Vector3((hi - lo) / 2f);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Clamp(int v, int min, int max) => Math.Clamp(v, min, max);
        public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    public static class Random
    {
        static readonly System.Random Source = new System.Random();
        /// <summary>
        /// NextDouble stays below 1, so the result never reaches max, unlike Unity's float Range,
        /// which includes max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)Source.NextDouble() * (max - min);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed, assignable values, unlike Unity, whose Screen.width and height are read-only and
        /// come from the game window.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public static class Cursor
    {
        public static bool visible = true;
    }

    public class Texture : Object { }
    public sealed class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D { name = "white" };
    }

    public sealed class RenderTexture : Texture
    {
        public readonly int width, height;
        /// <summary>What the last Render into it drew: the names of the meshes it saw.</summary>
        public readonly List<string> Drawn = new List<string>();
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        /// <summary>
        /// Nothing is allocated and this always succeeds, unlike Unity, which creates the texture
        /// on the GPU here.
        /// </summary>
        public bool Create() => true;
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds;
    }

    public sealed class Shader : Object { }
    public sealed class Material : Object
    {
        public Shader shader;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        internal virtual Mesh Shape => GetComponent<MeshFilter>()?.sharedMesh;

        /// <summary>The world box around the mesh's own bounds.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = Shape;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var m = transform.localToWorldMatrix;
                Bounds b = default;
                for (int i = 0; i < 8; i++)
                {
                    var e = mesh.bounds.extents;
                    var corner = m.MultiplyPoint(mesh.bounds.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                    if (i == 0) b = new Bounds(corner, Vector3.zero); else b.Encapsulate(new Bounds(corner, Vector3.zero));
                }
                return b;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        internal override Mesh Shape => sharedMesh;

        /// <summary>Copies the shared mesh, scaled by the renderer's scale when asked to.</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            // Only the name and the scaled bounds are copied, with no vertices or current pose,
            // unlike Unity, which bakes the skinned mesh as it is posed now.
            var s = useScale ? transform.localToWorldMatrix.lossyScale : Vector3.one;
            mesh.name = sharedMesh.name;
            mesh.bounds = new Bounds(Scale(sharedMesh.bounds.center, s), Scale(sharedMesh.bounds.size, s));
        }

        static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    }

    public sealed class Light : Behaviour
    {
        public LightType type;
        public float intensity = 1f;
        public int cullingMask = -1;
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public RenderTexture targetTexture;

        /// <summary>The enabled camera tagged MainCamera.</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        /// <summary>Perspective projection: x and y in 0..1 across the view, z the distance ahead.</summary>
        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            var local = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse.MultiplyPoint(world);
            float aspect = targetTexture != null ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height;
            float half = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * local.z;
            return new Vector3(0.5f + local.x / (half * aspect) * 0.5f, 0.5f + local.y / half * 0.5f, local.z);
        }

        /// <summary>Draws nothing: notes on the target texture the mesh of each enabled renderer on its culling layers.</summary>
        public void Render()
        {
            if (targetTexture == null) return;
            targetTexture.Drawn.Clear();
            // There is no frustum, distance or occlusion test, so a mesh behind the camera or
            // outside its view is listed as well, unlike a real render.
            targetTexture.Drawn.AddRange(FindObjectsOfType<Renderer>()
                .Where(r => r.enabled && (cullingMask & (1 << r.gameObject.layer)) != 0).Select(r => r.Shape?.name));
        }
    }

    public sealed class GUIStyle
    {
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public int fontSize;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontStyle = other.fontStyle; fontSize = other.fontSize; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public sealed class Event
    {
        public EventType type;
        public static Event current { get; internal set; } = new Event { type = EventType.Layout };
    }

    /// <summary>Immediate-mode GUI that records what it is asked to draw this frame.</summary>
    public static class GUI
    {
        public static Color color = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        /// <summary>This frame's draws: a texture has no text, a label its text.</summary>
        public static readonly List<(Rect Rect, string Text, Color Color)> Drawn = new List<(Rect, string, Color)>();
        public static void DrawTexture(Rect position, Texture image) => Drawn.Add((position, null, color));
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add((position, text, color));
    }

    /// <summary>The engine's loop, driven by the host: one call is one frame.</summary>
    public static class Frame
    {
        static readonly List<(MonoBehaviour Owner, IEnumerator Routine, float Until)> Routines = new List<(MonoBehaviour, IEnumerator, float)>();

        internal static void Start(MonoBehaviour owner, IEnumerator routine)
        {
            Routines.Add((owner, routine, 0f));
            Advance(Routines.Count - 1);
        }

        // One step of a routine; it is dropped when it ends or its owner is gone.
        static void Advance(int i)
        {
            var (owner, routine, _) = Routines[i];
            // A routine stops only when its owner is destroyed, unlike Unity, which also stops a
            // behaviour's coroutines when its GameObject is deactivated.
            if (owner == null || !routine.MoveNext()) { Routines.RemoveAt(i); return; }
            // Every yield other than WaitForSecondsRealtime waits one frame, including a yielded
            // IEnumerator, which is not run as a nested routine, unlike Unity, where the caller
            // waits until the nested routine finishes.
            float until = routine.Current is WaitForSecondsRealtime w ? Time.realtimeSinceStartup + w.seconds : 0f;
            Routines[i] = (owner, routine, until);
        }

        public static void Step(float seconds = 1f / 60f)
        {
            Time.deltaTime = seconds;
            Time.realtimeSinceStartup += seconds;
            var live = Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.enabled).ToList();
            // No Start message is ever sent, unlike Unity, which calls Start once before a
            // behaviour's first Update.
            foreach (var b in live) if (b != null) Component.Call(b, "Update");
            for (int i = Routines.Count - 1; i >= 0; i--)
                if (Routines[i].Until <= Time.realtimeSinceStartup) Advance(i);
            GUI.Drawn.Clear();
            Event.current = new Event { type = EventType.Repaint };
            // OnGUI runs once a frame, under a Repaint event only, unlike Unity, which calls it at
            // least twice a frame, a Layout event and then a Repaint.
            foreach (var b in live) if (b != null) Component.Call(b, "OnGUI");
        }

        /// <summary>A new scene: every object not kept with DontDestroyOnLoad is destroyed.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.Scene.Where(g => !g.keep && g.transform.parent == null).ToList()) Object.DestroyImmediate(go);
            GUI.Drawn.Clear();
            Cursor.visible = true;
        }
    }
}

namespace UnityEngine.UI
{
    public sealed class RawImage : MonoBehaviour
    {
        public Texture texture;
        public Color color = Color.white;
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>There is no navmesh here, so no point is ever found on it.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            return false;
        }
    }
}
