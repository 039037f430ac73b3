// Stand-in for Unity's engine (UnityEngine, UnityEngine.Events, UnityEngine.AI), which is not here:
// an object tree of game objects and components, the maths types, curves, a clock the host moves,
// and a flat world with no walls for the navmesh and the physics. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates a small part of the Unity engine in plain C#: game objects hold components in a
    /// parent and child tree, a static list holds every object not yet destroyed, and copies are
    /// made member by member. Positions are kept per object, not relative to the parent.
    /// </summary>
    public class Object
    {
        public virtual string name { get; set; }

        // Live objects only: not destroyed and active in the tree.
        public static T[] FindObjectsOfType<T>() where T : Object
            => GameObject.All.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();

        // A copy of the prefab and its children, named after it with "(Clone)".
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            GameObject copy = original.Clone(parent);
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            return copy;
        }

        /// <summary>
        /// Removal happens at once, and the object still compares unequal to null afterwards. Unity
        /// instead destroys at the end of the frame and makes a destroyed object compare equal to
        /// null.
        /// </summary>
        public static void Destroy(GameObject target)
        {
            target.transform.SetParent(null);
            target.DestroyTree();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = Array.IndexOf(types, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.gameObject = this;
            components.Add(transform);
            All.Add(this);
            foreach (Type type in types)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // As in the engine, a component's Awake runs as it is added.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Awake runs here even on an inactive object, and OnEnable and Start are never called.
            // Unity waits to call Awake until the object is active.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // Inactive objects below are passed over unless asked for.
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeSelf)
            {
                return default;
            }

            T own = GetComponent<T>();
            if (own != null)
            {
                return own;
            }

            foreach (Transform child in transform.children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeSelf)
            {
                return new T[0];
            }
            return components.OfType<T>()
                .Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform at = transform; at != null; at = at.parent)
            {
                T found = at.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name, transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes)
            {
                layer = layer,
                activeSelf = activeSelf,
            };
            copy.transform.SetParent(parent);
            copy.transform.eulerAngles = transform.eulerAngles;
            foreach (Component component in components)
            {
                if (component != transform)
                {
                    // Components are shallow member copies and no Awake runs on them, unlike
                    // Unity, which calls Awake on the components of an active copy.
                    copy.components.Add(component.CopyTo(copy));
                }
            }
            foreach (Transform child in transform.children)
            {
                child.gameObject.Clone(copy.transform);
            }
            return copy;
        }

        internal void DestroyTree()
        {
            All.Remove(this);
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.DestroyTree();
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name => gameObject.name;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal Component CopyTo(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        /// <summary>
        /// Each object keeps its own world position, so moving a parent leaves its children where
        /// they were, unlike Unity.
        /// </summary>
        public Vector3 position { get; set; }
        public Vector3 eulerAngles { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public int childCount => children.Count;

        // Along the ground, turned by the angle about the vertical.
        public Vector3 forward
        {
            get
            {
                double turn = eulerAngles.y * Math.PI / 180.0;
                return new Vector3((float)Math.Sin(turn), 0f, (float)Math.Cos(turn));
            }
            set => eulerAngles = new Vector3(0f, (float)(Math.Atan2(value.x, value.z) * 180.0 / Math.PI), 0f);
        }

        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays is ignored, and no position changes on reparenting here.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (parent != null)
            {
                parent.children.Remove(this);
                parent.children.Add(this);
            }
        }
    }

    // Keeps the values it is given; there is no layout engine to move anything.
    public class RectTransform : Transform
    {
        public Vector2 pivot { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);
    }

    public class Canvas : MonoBehaviour
    {
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform at = transform.parent; at != null; at = at.parent)
                {
                    root = at.GetComponent<Canvas>() ?? root;
                }
                return root;
            }
        }
    }

    public struct Rect
    {
        /// <summary>
        /// Only the size is kept: x and y are dropped, unlike Unity's Rect.
        /// </summary>
        public Rect(float x, float y, float width, float height)
        {
            size = new Vector2(width, height);
        }

        public Vector2 size { get; }
    }

    public class RectOffset
    {
        /// <summary>
        /// Only the sum of left and right is kept: top and bottom are dropped.
        /// </summary>
        public RectOffset(int left, int right, int top, int bottom)
        {
            horizontal = left + right;
        }

        public int horizontal { get; }
    }

    public enum TextAnchor
    {
        UpperLeft,
        MiddleLeft,
        MiddleRight,
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);

        public static Vector2 operator *(Vector2 v, float f) => new Vector2(v.x * f, v.y * f);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z = 0f)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 v) => new Vector3(-v.x, -v.y, -v.z);
        public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.x * f, v.y * f, v.z * f);

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
        public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        /// <summary>
        /// With no values, LINQ's Min throws here, where Unity's Mathf.Min returns 0.
        /// </summary>
        public static float Min(params float[] values) => values.Min();
        public static float Log(float value) => (float)Math.Log(value);
        public static int RoundToInt(float value) => (int)Math.Round(value);
        public static int FloorToInt(float value) => (int)Math.Floor(value);

        // Equal but for float rounding.
        public static bool Approximately(float a, float b)
            => Math.Abs(a - b) <= 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
    }

    public enum WrapMode
    {
        ClampForever,
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
            inTangent = outTangent = 0f;
        }
    }

    // Keys joined by cubic Hermite pieces with their tangents, held flat beyond the ends.
    public sealed class AnimationCurve
    {
        private readonly Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            _keys = keys.OrderBy(k => k.time).ToArray();
        }

        public Keyframe[] keys => (Keyframe[])_keys.Clone();
        /// <summary>
        /// The wrap modes are stored but never read: Evaluate always holds the end values, whatever
        /// these are set to.
        /// </summary>
        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }

        public float Evaluate(float time)
        {
            if (_keys.Length == 0)
            {
                return 0f;
            }
            if (time <= _keys[0].time)
            {
                return _keys[0].value;
            }

            for (int i = 1; i < _keys.Length; i++)
            {
                Keyframe a = _keys[i - 1], b = _keys[i];
                if (time <= b.time)
                {
                    float span = b.time - a.time, s = (time - a.time) / span, s2 = s * s, s3 = s2 * s;
                    return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * span * a.outTangent
                        + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * span * b.inTangent;
                }
            }
            return _keys[_keys.Length - 1].value;
        }
    }

    // The host's frame loop moves the clock.
    public static class Time
    {
        public static float unscaledTime { get; set; }
    }

    // The host says where the saves go.
    public static class Application
    {
        public static string persistentDataPath { get; set; }
    }

    public enum QueryTriggerInteraction
    {
        Ignore,
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
    }

    // A flat world with no walls: a ray hits nothing.
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hit = default;
            return false;
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    // The whole floor at height 0 is walkable.
    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z) };
            return Math.Abs(sourcePosition.y) <= maxDistance;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void Invoke() => _listeners.ToList().ForEach(call => call());
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);

        public void Invoke(T0 arg0) => _listeners.ToList().ForEach(call => call(arg0));
    }
}
