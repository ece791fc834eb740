// Stand-in for the Unity engine (UnityEngine.dll): vector maths, bounds, a flat world of game
// objects and components, the overlap query, and Engine.Frame, which runs the engine's frames for
// the example and the tests. No hierarchy: every object stands alone. A build for the game
// references the game's own UnityEngine instead.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        /// <summary>The angle in degrees between two directions.</summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            float lengths = from.magnitude * to.magnitude;
            if (lengths < 1e-15f) return 0f;
            float cos = (from.x * to.x + from.y * to.y + from.z * to.z) / lengths;
            return (float)(Math.Acos(Math.Clamp(cos, -1f, 1f)) * 180.0 / Math.PI);
        }

        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    /// <summary>A rotation by pitch (about x) then yaw (about y), in radians.</summary>
    public struct Quaternion
    {
        /// <summary>
        /// Holds only yaw and pitch, with no roll, unlike Unity's four-component quaternion.
        /// </summary>
        private float yaw, pitch;

        public static Quaternion identity => default;

        public static Quaternion LookRotation(Vector3 forward) => new Quaternion
        {
            yaw = (float)Math.Atan2(forward.x, forward.z),
            pitch = (float)Math.Atan2(forward.y, Math.Sqrt(forward.x * forward.x + forward.z * forward.z)),
        };

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            float sinP = (float)Math.Sin(q.pitch), cosP = (float)Math.Cos(q.pitch);
            float sinY = (float)Math.Sin(q.yaw), cosY = (float)Math.Cos(q.yaw);
            float y = v.y * cosP + v.z * sinP, z = v.z * cosP - v.y * sinP;
            return new Vector3(v.x * cosY + z * sinY, y, z * cosY - v.x * sinY);
        }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; }
        public Vector3 size { get; }

        public Vector3 ClosestPoint(Vector3 point)
        {
            var half = size * 0.5f;
            return new Vector3(
                Math.Clamp(point.x, center.x - half.x, center.x + half.x),
                Math.Clamp(point.y, center.y - half.y, center.y + half.y),
                Math.Clamp(point.z, center.z - half.z, center.z + half.z));
        }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public class Object
    {
        public string name { get; set; }

        public static T[] FindObjectsOfType<T>() where T : Component
            => GameObject.All.Where(o => o.activeInHierarchy).SelectMany(o => o.Components.OfType<T>()).ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
        }

        public Transform transform { get; } = new Transform();
        public bool activeInHierarchy { get; private set; } = true;

        public void SetActive(bool value) => activeInHierarchy = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            Components.Add(component);
            // Only Awake runs here; Unity also calls OnEnable, and Start before the object's first
            // Update, which this stub never calls.
            Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(IEnumerator routine)
        {
            // Whatever the routine yields is ignored and it resumes on the next Engine.Frame,
            // while Unity honours yield instructions such as WaitForSeconds.
            if (routine.MoveNext()) Engine.Coroutines.Add((this, routine));
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public Vector3 size { get; set; }
        public Bounds bounds => new Bounds(transform.position, size);
    }

    public static class Physics
    {
        /// <summary>
        /// The layerMask is ignored and every enabled collider on an active object is tested,
        /// unlike Unity, which only returns colliders on the masked layers.
        /// </summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            int count = 0;
            foreach (var collider in Object.FindObjectsOfType<Collider>())
            {
                if (count < results.Length && collider.enabled && (collider.bounds.ClosestPoint(position) - position).magnitude <= radius)
                {
                    results[count++] = collider;
                }
            }
            return count;
        }
    }

    /// <summary>The engine's frame loop, run by the example and the tests.</summary>
    public static class Engine
    {
        internal static readonly List<(MonoBehaviour Owner, IEnumerator Routine)> Coroutines = new List<(MonoBehaviour, IEnumerator)>();

        /// <summary>Advances Time.time, calls Update on every behaviour of every active object, then
        /// steps each coroutine that was running before the frame once; those of inactive objects stop.</summary>
        public static void Frame(float deltaTime)
        {
            Time.time += deltaTime;
            var running = Coroutines.ToArray();
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                Call(behaviour, "Update");
            }
            foreach (var coroutine in running)
            {
                if (!coroutine.Owner.gameObject.activeInHierarchy || !coroutine.Routine.MoveNext())
                {
                    Coroutines.Remove(coroutine);
                }
            }
        }

        internal static void Call(Component component, string method)
        {
            component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
        }
    }
}
