// Stand-in for the Unity engine: objects, components, transforms, scenes, time and the log, with
// the members the plug-in, the game stand-in and the host call. Nothing is rendered, skinned or
// simulated here; Unity itself cannot be had.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // == is Unity's, Equals stays by reference.
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; } = "";

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        // Unity waits for the end of the frame; here the object goes at once.
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            obj.destroyed = true;
            obj.Release();
        }

        internal virtual void Release() { }

        public static void DontDestroyOnLoad(Object target) =>
            (target as GameObject ?? ((Component)target).gameObject).kept = true;

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            GameObject.Live.Where(obj => includeInactive || obj.activeInHierarchy)
                .SelectMany(obj => obj.components.OfType<T>()).ToArray();

        // Calls a message such as Awake or Update, private or public, as Unity does.
        internal static void Send(object target, string message) =>
            target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null)?.Invoke(target, null);
    }
#pragma warning restore CS0660, CS0661

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;

        public GameObject(string name)
        {
            this.name = name;
            Live.Add(this);
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        // Children go first, then the components; the object leaves its parent and the scene.
        internal override void Release()
        {
            foreach (var child in transform.children.ToList()) DestroyImmediate(child.gameObject);
            foreach (var component in components.ToList()) DestroyImmediate(component);
            transform.SetParent(null, false);
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        internal override void Release()
        {
            gameObject.components.Remove(this);
            Send(this, "OnDestroy");
        }
    }

    public class MonoBehaviour : Component { }

    // Positions and rotations through the parent chain; no scale.
    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation => parent == null ? localRotation : parent.rotation * localRotation;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var (position, rotation) = (this.position, this.rotation);
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
            if (!worldPositionStays) return;
            localRotation = parent == null ? rotation : Quaternion.Inverse(parent.rotation) * rotation;
            this.position = position;
        }

        public Vector3 TransformPoint(Vector3 point) => position + rotation * point;
        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);
    }

    public class Renderer : Component
    {
        // Nothing is skinned here, so the bounds sit at the renderer's own position.
        public Bounds bounds => new Bounds { center = transform.position };
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        private Transform[] boneArray = new Transform[0];
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get => (Transform[])boneArray.Clone(); set => boneArray = (Transform[])value.Clone(); }
    }

    public sealed class Camera : Component
    {
        // The first camera on an active object stands for the one tagged MainCamera.
        public static Camera main => Object.FindObjectsOfType<Camera>(false).FirstOrDefault();
    }

    public struct Bounds
    {
        public Vector3 center;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }

        // Unity has no such call: the engine runs its own frames. The host runs one here, of the
        // given seconds: Update on every behaviour of an active object, then LateUpdate, passing
        // over any destroyed or hidden during the frame.
        public static void RunFrame(float seconds)
        {
            deltaTime = seconds;
            unscaledTime += seconds;
            foreach (var message in new[] { "Update", "LateUpdate" })
            {
                foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>(false))
                {
                    if (behaviour != null && behaviour.gameObject.activeInHierarchy) Object.Send(behaviour, message);
                }
            }
        }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Exp(float power) => MathF.Exp(power);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => default;
        public float sqrMagnitude => Dot(this, this);
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        internal System.Numerics.Vector3 Numerics => new System.Numerics.Vector3(x, y, z);
        internal static Vector3 From(System.Numerics.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    }

    // Rotations, handed on to System.Numerics, whose products and rotations run as Unity's do.
    public struct Quaternion
    {
        private System.Numerics.Quaternion q;

        public static Quaternion identity => new Quaternion { q = System.Numerics.Quaternion.Identity };
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion { q = a.q * b.q };
        public static Vector3 operator *(Quaternion r, Vector3 v) => Vector3.From(System.Numerics.Vector3.Transform(v.Numerics, r.q));
        public static Quaternion Inverse(Quaternion r) => new Quaternion { q = System.Numerics.Quaternion.Inverse(r.q) };

        public static float Angle(Quaternion a, Quaternion b) =>
            2f * MathF.Acos(Math.Min(1f, Math.Abs(System.Numerics.Quaternion.Dot(a.q, b.q)))) * 180f / MathF.PI;

        // The shortest turn from one direction to the other: half-way between them about their
        // cross product, or half a turn about any perpendicular when they are opposite.
        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            var from = System.Numerics.Vector3.Normalize(fromDirection.Numerics);
            var to = System.Numerics.Vector3.Normalize(toDirection.Numerics);
            var dot = System.Numerics.Vector3.Dot(from, to);
            if (dot > -0.99999f)
            {
                var half = new System.Numerics.Quaternion(System.Numerics.Vector3.Cross(from, to), 1f + dot);
                return new Quaternion { q = System.Numerics.Quaternion.Normalize(half) };
            }
            var axis = System.Numerics.Vector3.Cross(from, Math.Abs(from.X) < 0.9f ? System.Numerics.Vector3.UnitX : System.Numerics.Vector3.UnitY);
            return new Quaternion { q = System.Numerics.Quaternion.CreateFromAxisAngle(System.Numerics.Vector3.Normalize(axis), MathF.PI) };
        }
    }

    // Unity's matrices act on column vectors and System.Numerics' on row vectors, so this holds
    // the transpose and hands the work on.
    public struct Matrix4x4
    {
        private System.Numerics.Matrix4x4 m;

        public static Matrix4x4 Translate(Vector3 vector) => new Matrix4x4 { m = System.Numerics.Matrix4x4.CreateTranslation(vector.Numerics) };
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4 { m = b.m * a.m };

        public Matrix4x4 inverse
        {
            get
            {
                System.Numerics.Matrix4x4.Invert(m, out var inverted);
                return new Matrix4x4 { m = inverted };
            }
        }

        public Vector3 MultiplyPoint3x4(Vector3 point) => Vector3.From(System.Numerics.Vector3.Transform(point.Numerics, m));
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1;
        public float weight0, weight1;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        private static Scene active = new Scene { name = "" };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        // A scene holds nothing here: loading one destroys every root object that
        // DontDestroyOnLoad did not keep, and the host builds what the new scene has.
        public static void LoadScene(string sceneName)
        {
            foreach (var obj in GameObject.Live.Where(obj => obj.transform.parent == null && !obj.kept).ToList()) Object.Destroy(obj);
            active = new Scene { name = sceneName };
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
