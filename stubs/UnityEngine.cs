/*
 * Stand-in for the UnityEngine engine, which is not served: a plain object model (objects,
 * GameObjects with components whose Awake and OnDestroy run), vector and quaternion math, a
 * settable clock, a seedable random source, animators that keep their speed and bools, and ray
 * tests against box colliders on named layers. Only what MinoLor and the other stand-ins call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        bool destroyed;

        public string name { get; set; }

        /// <summary>
        /// Only this conversion treats a destroyed object as missing. There is no == overload, so a
        /// destroyed object still compares unequal to null here, while Unity's == reports it equal
        /// to null.
        /// </summary>
        public static implicit operator bool(Object value) => value is not null && !value.destroyed;

        /// <summary>
        /// Destruction happens at once, with each component's OnDestroy run immediately, whereas
        /// Unity delays the actual destruction until after the current frame's update.
        /// </summary>
        public static void Destroy(Object value)
        {
            if (!value) return;
            if (value is GameObject gameObject)
            {
                foreach (var component in gameObject.components.ToArray()) Destroy(component);
                GameObject.live.Remove(gameObject);
            }
            else if (value is Component component)
            {
                component.gameObject.components.Remove(component);
                Component.Message(component, "OnDestroy");
            }
            value.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new();
        internal readonly List<Component> components = new();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            live.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        /// <summary>
        /// An inactive object, such as a prefab, gets its components without running their Awake.
        /// </summary>
        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// Activating an inactive object runs the Awake of the components it was given meanwhile,
        /// once all of them are in place.
        /// </summary>
        public void SetActive(bool value)
        {
            if (value == activeSelf) return;
            activeSelf = value;
            // This runs Awake again for every component, including ones already woken, each time
            // the object goes from inactive to active; Unity calls Awake only once per component.
            if (value) foreach (var component in components.ToArray()) Component.Message(component, "Awake");
        }

        public static GameObject Find(string name) => live.FirstOrDefault(o => o && o.activeSelf && o.name == name);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            if (activeSelf) Component.Message(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component) where T : class => (component = GetComponent<T>()) != null;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) where T : class => gameObject.TryGetComponent(out component);

        /// <summary>
        /// Calls a message method such as Awake on the most derived type that declares it.
        /// </summary>
        internal static void Message(Component component, string message)
        {
            for (var type = component.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                method.Invoke(component, null);
                return;
            }
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public static Vector3 right => new(1, 0, 0);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        // Unity compares vectors approximately, so a tiny remainder still equals zero.
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2;
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new(0, 0, 0, 1);

        /// <summary>
        /// Turns the forward axis toward the direction, keeping up as up: a yaw, then a pitch.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            if (forward.sqrMagnitude < 1e-10f) return identity;
            forward = forward.normalized;
            var yaw = Math.Atan2(forward.x, forward.z) / 2;
            var pitch = -Math.Asin(forward.y) / 2;
            var turn = new Quaternion(0, (float)Math.Sin(yaw), 0, (float)Math.Cos(yaw));
            return turn * new Quaternion((float)Math.Sin(pitch), 0, 0, (float)Math.Cos(pitch));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var axis = new Vector3(q.x, q.y, q.z);
            var t = 2 * Vector3.Cross(axis, v);
            return v + q.w * t + Vector3.Cross(axis, t);
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float value) => Math.Abs(value);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0, 1);
    }

    public static class Random
    {
        static System.Random source = new();

        public static void InitState(int seed) => source = new System.Random(seed);

        /// <summary>
        /// NextDouble never returns 1, while Unity's Random.value can return both 0 and 1.
        /// </summary>
        public static float value => (float)source.NextDouble();
    }

    /// <summary>
    /// The game loop advances the clock; time is the seconds since the start.
    /// </summary>
    public static class Time
    {
        /// <summary>
        /// Settable here so tests can move the clock; in Unity, Time.time is read-only.
        /// </summary>
        public static float time { get; set; }
    }

    public sealed class Animator : Behaviour
    {
        readonly Dictionary<int, bool> bools = new();

        public float speed { get; set; } = 1;

        public static int StringToHash(string name) => name.GetStableHashCode();

        public void SetBool(int hash, bool value) => bools[hash] = value;

        public bool GetBool(int hash) => bools.TryGetValue(hash, out var value) && value;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class LayerMask
    {
        static readonly string[] Layers =
        {
            "Default", "TransparentFX", "Ignore Raycast", "character", "Water", "UI", "piece", "terrain",
            "static_solid", "Default_small", "item", "effect",
        };

        public static int NameToLayer(string name) => Array.IndexOf(Layers, name);

        public static int GetMask(params string[] names) =>
            names.Select(NameToLayer).Where(layer => layer >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);
    }

    /// <summary>
    /// An axis-aligned box of the given size around its object's position.
    /// </summary>
    public sealed class BoxCollider : Component
    {
        internal static readonly List<BoxCollider> All = new();

        public Vector3 size = new(1, 1, 1);

        void Awake() => All.Add(this);
        void OnDestroy() => All.Remove(this);

        /// <summary>
        /// The box ignores the object's rotation and has no center offset, unlike Unity's
        /// BoxCollider, which turns with its transform.
        /// </summary>
        internal bool Contains(Vector3 point) => Math.Abs(point.x - transform.position.x) <= size.x / 2
            && Math.Abs(point.y - transform.position.y) <= size.y / 2 && Math.Abs(point.z - transform.position.z) <= size.z / 2;

        /// <summary>
        /// The slab test: the distance along the ray where it enters the box, or infinity.
        /// </summary>
        internal float Enter(Vector3 origin, Vector3 direction)
        {
            float near = 0, far = float.PositiveInfinity;
            var center = transform.position;
            float[] o = { origin.x - center.x, origin.y - center.y, origin.z - center.z };
            float[] d = { direction.x, direction.y, direction.z };
            float[] half = { size.x / 2, size.y / 2, size.z / 2 };
            for (var i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (Math.Abs(o[i]) > half[i]) return float.PositiveInfinity;
                    continue;
                }
                var a = (-half[i] - o[i]) / d[i];
                var b = (half[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(a, b));
                far = Math.Min(far, Math.Max(a, b));
                if (near > far) return float.PositiveInfinity;
            }
            return near;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// The queryTriggerInteraction argument is ignored and only box colliders are tested. A ray
        /// that starts inside a box hits it at distance 0, because Enter starts near at 0, whereas
        /// Unity's Raycast does not detect colliders that contain the origin.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
                                   QueryTriggerInteraction queryTriggerInteraction)
        {
            direction = direction.normalized;
            return direction != Vector3.zero && BoxCollider.All.Any(box => box && (layerMask & 1 << box.gameObject.layer) != 0
                && box.Enter(origin, direction) <= maxDistance);
        }
    }
}
