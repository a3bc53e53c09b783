// Stand-in for the Unity engine: objects with parent/child transforms, position, scale and rect
// maths (rotation stays identity), active flags, components, deferred Destroy, Time and Random,
// and EngineLoop, the frame driver the host calls in place of the engine's player loop.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61,
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        internal static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        internal static Vector3 Divide(Vector3 a, Vector3 b) =>
            new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            xMin = x;
            yMin = y;
            this.width = width;
            this.height = height;
        }

        public float xMin { get; }
        public float yMin { get; }
        public float width { get; }
        public float height { get; }
        public float xMax => xMin + width;
        public float yMax => yMin + height;
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(xMin + width / 2f, yMin + height / 2f);
    }

    public class Object : Il2CppObjectBase
    {
        private string _name = string.Empty;

        /// <summary>Set when a Destroy takes effect; from then on the object compares equal to null.</summary>
        internal bool Destroyed;

        public Object() { }

        public Object(IntPtr pointer) : base(pointer) { }

        public virtual string name
        {
            get => _name;
            set => _name = value ?? string.Empty;
        }

        public HideFlags hideFlags { get; set; }

        public override bool WasCollected => Destroyed;

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (!(obj is null)) EngineLoop.PendingDestroy.Add(obj);
        }

        /// <summary>
        /// Empty in this stub, which has no scene loading; Unity keeps the target's root object
        /// alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal Object CloneShallow()
        {
            var copy = (Object)MemberwiseClone();
            copy.Pointer = NewPointer();
            copy.Destroyed = false;
            return copy;
        }

        private static bool IsNull(Object o) => o is null || o.Destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && Destroyed;

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name) : this(name, false) { }

        /// <summary>A UI object carries a RectTransform in place of a plain Transform.</summary>
        internal GameObject(string name, bool ui)
        {
            this.name = name;
            Attach(ui ? new RectTransform() : new Transform());
        }

        public Transform transform => (Transform)Components[0];

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only flips the flag; Unity also sends OnEnable and OnDisable to the object's behaviours,
        /// which this stub never calls.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component
        {
            Type type = typeof(T);
            Component component;
            if (type.GetConstructor(Type.EmptyTypes) != null)
            {
                component = (Component)Activator.CreateInstance(type);
            }
            else
            {
                // A type injected from managed code is only known to the engine once registered.
                if (!ClassInjector.IsRegistered(type))
                {
                    throw new InvalidOperationException(type.FullName + " is not registered in Il2Cpp");
                }
                component = (Component)Activator.CreateInstance(type, NewPointer());
            }
            Attach(component);
            return (T)component;
        }

        internal void Attach(Component component)
        {
            component.Owner = this;
            Components.Add(component);
            if (component is MonoBehaviour behaviour) EngineLoop.Behaviours.Add(behaviour);
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var component in Components)
            {
                if (!component.Destroyed && component is T found) return found;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject node, bool includeInactive, List<T> into) where T : Component
        {
            if (!includeInactive && !node.activeInHierarchy) return;
            foreach (var component in node.Components)
            {
                if (!component.Destroyed && component is T found) into.Add(found);
            }
            foreach (var child in node.transform.Children) Collect(child.gameObject, includeInactive, into);
        }

        /// <summary>Copies this object with its children and components under a parent, as the engine
        /// instantiates: references inside the copied tree point at the copies.</summary>
        internal GameObject CloneUnder(Transform parent)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(map);
            foreach (object made in map.Values)
            {
                if (made is Component component && !(made is Transform)) Remap(component, map);
            }
            copy.transform.SetParent(parent, false);
            return copy;
        }

        private GameObject CopyTree(Dictionary<object, object> map)
        {
            var copy = new GameObject(name, transform is RectTransform) { _active = _active, hideFlags = hideFlags };
            map[this] = copy;
            map[transform] = copy.transform;
            transform.CopyLocalTo(copy.transform);
            for (int i = 1; i < Components.Count; i++)
            {
                if (Components[i].Destroyed) continue;
                var component = (Component)Components[i].CloneShallow();
                map[Components[i]] = component;
                copy.Attach(component);
            }
            foreach (var child in transform.Children)
            {
                child.gameObject.CopyTree(map).transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        private static void Remap(Component component, Dictionary<object, object> map)
        {
            for (Type type = component.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.FieldType.IsValueType ? null : field.GetValue(component);
                    if (value != null && map.TryGetValue(value, out object mapped)) field.SetValue(component, mapped);
                }
            }
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public Component() { }

        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject => Owner;

        public Transform transform => Owner?.transform;

        public override string name
        {
            get => Owner?.name ?? string.Empty;
            set { if (!(Owner is null)) Owner.name = value; }
        }

        public T GetComponent<T>() where T : Component => Owner?.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            Owner == null ? new T[0] : Owner.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform parent => _parent;

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
            // Only position is kept when worldPositionStays is true; Unity also adjusts
            // localRotation and localScale so that world rotation and scale stay as well.
            if (worldPositionStays) position = world;
        }

        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + Vector3.Scale(localScale, point);
            return _parent is null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = _parent is null ? point : _parent.InverseTransformPoint(point);
            return Vector3.Divide(inParent - localPosition, localScale);
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 inParent = Vector3.Scale(localScale, vector);
            return _parent is null ? inParent : _parent.TransformVector(inParent);
        }

        internal virtual void CopyLocalTo(Transform copy)
        {
            copy.localPosition = localPosition;
            copy.localScale = localScale;
            copy.localRotation = localRotation;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; }

        /// <summary>The rectangle in local space around the pivot; stretched anchors take a share of
        /// the parent's size.</summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parent is RectTransform holder ? holder.rect.size : Vector2.zero;
                float width = parentSize.x * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float height = parentSize.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }

        internal override void CopyLocalTo(Transform copy)
        {
            base.CopyLocalTo(copy);
            var rect = (RectTransform)copy;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = pivot;
            rect.sizeDelta = sizeDelta;
        }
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

    public class Collider2D : Behaviour
    {
        public Vector2 offset { get; set; }
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; }
        public bool autoTiling { get; set; }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Both clocks move only by a fixed step on each RunFrame call in this stub; in Unity,
        /// realtimeSinceStartup and unscaledTime follow real elapsed time.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Random
    {
        /// <summary>
        /// NextDouble never yields 1, so value stays below 1 here, whereas Unity's Random.value can
        /// return 1.
        /// </summary>
        private static System.Random _source = new System.Random();

        /// <summary>A number in [0, 1].</summary>
        public static float value => (float)_source.NextDouble();

        /// <summary>An integer in [min, max).</summary>
        public static int Range(int min, int max) => max <= min ? min : _source.Next(min, max);
    }

    /// <summary>
    /// Stand-in only: the engine's player loop, run by the host. Each frame advances Time, calls
    /// Update() on every enabled MonoBehaviour whose object is active (found by reflection, as the
    /// engine does), then performs the destroys requested during the frame.
    /// </summary>
    public static class EngineLoop
    {
        public const float FrameSeconds = 0.1f;

        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly Dictionary<Type, MethodInfo> UpdateMethods = new Dictionary<Type, MethodInfo>();

        public static void RunFrame()
        {
            Time.frameCount++;
            Time.unscaledTime += FrameSeconds;
            Time.realtimeSinceStartup += FrameSeconds;
            foreach (var behaviour in Behaviours.ToArray())
            {
                if (behaviour.Destroyed || !behaviour.enabled || !behaviour.gameObject.activeInHierarchy) continue;
                // Only Update is looked up; Unity also calls Awake, Start, LateUpdate and its
                // other messages, none of which this loop sends.
                MethodInfo update = UpdateOf(behaviour.GetType());
                if (update == null) continue;
                try
                {
                    update.Invoke(behaviour, null);
                }
                catch (TargetInvocationException error)
                {
                    Console.WriteLine("[Exception] " + error.InnerException);
                }
            }
            foreach (var target in PendingDestroy.ToArray()) Remove(target);
            PendingDestroy.Clear();
        }

        /// <summary>Starts a new game: no objects. Time goes on, as it does within one process.</summary>
        public static void Reset()
        {
            Behaviours.Clear();
            PendingDestroy.Clear();
        }

        private static MethodInfo UpdateOf(Type type)
        {
            if (!UpdateMethods.TryGetValue(type, out var method))
            {
                for (Type at = type; at != null && method == null; at = at.BaseType)
                {
                    method = at.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                UpdateMethods[type] = method;
            }
            return method;
        }

        private static void Remove(Object target)
        {
            if (target is GameObject gameObject)
            {
                gameObject.transform.SetParent(null, false);
                MarkTree(gameObject);
            }
            else if (target is Component component)
            {
                // Any component, Transform included, is removed here, and removing the Transform
                // breaks transform, which reads Components[0]; Unity refuses to destroy a
                // Transform on its own and logs an error.
                component.Destroyed = true;
                component.Owner?.Components.Remove(component);
                if (component is MonoBehaviour behaviour) Behaviours.Remove(behaviour);
            }
            else
            {
                target.Destroyed = true;
            }
        }

        private static void MarkTree(GameObject gameObject)
        {
            gameObject.Destroyed = true;
            foreach (var component in gameObject.Components)
            {
                component.Destroyed = true;
                if (component is MonoBehaviour behaviour) Behaviours.Remove(behaviour);
            }
            foreach (var child in gameObject.transform.Children) MarkTree(child.gameObject);
        }
    }
}

namespace UnityEngine.Events
{
    /// <summary>
    /// Empty in this stub; Unity's UnityEvent offers AddListener, RemoveListener and Invoke, none
    /// of which exist here.
    /// </summary>
    public class UnityEvent : Il2CppObjectBase
    {
    }
}

namespace TMPro
{
    public class TextMeshPro : UnityEngine.Component
    {
        public string text { get; set; } = string.Empty;
    }
}
