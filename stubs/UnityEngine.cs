// Stand-in for the Unity engine (UnityEngine): objects that read as null once destroyed, game
// objects with components and a transform hierarchy, the engine clock, and Engine.Step, the
// stand-in's own frame step that calls Update on live components and runs due destroys.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value; }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        public static bool operator ==(Object a, Object b) =>
            IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Unlike Unity, where Equals counts a destroyed object as equal to null, this stub
        /// compares plain references. A destroyed object therefore never Equals null here; only ==
        /// and != treat it as null.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj))
            {
                return;
            }
            if (t > 0f)
            {
                Engine.s_destroys.Add((Time.time + t, obj));
                return;
            }
            // With no delay, the stub destroys the object at once. Unity holds every destroy until
            // after the current frame's Update loop.
            obj.OnDestroyed();
        }

        /// <summary>
        /// A destroyed component is only marked here and stays in its object's component list, so
        /// GetComponent can still return it. Unity removes it from the object.
        /// </summary>
        internal virtual void OnDestroyed() => m_destroyed = true;

        public static void DontDestroyOnLoad(Object target)
        {
            // There are no scene loads here, so every object already lives on.
        }

        // A shallow copy: placeholders hold no per-instance data worth copying deeper.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Copy(original, null);
            copy.transform.SetPositionAndRotation(position, rotation);
            return copy;
        }

        private static GameObject Copy(GameObject original, Transform parent)
        {
            GameObject copy = new GameObject(parent == null ? original.name + "(Clone)" : original.name);
            copy.layer = original.layer;
            copy.m_active = original.m_active;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component component in original.m_components.Where(c => !(c is Transform)))
            {
                Component clone = (Component)component.MemberwiseClone();
                clone.m_gameObject = copy;
                copy.m_components.Add(clone);
                // Awake is sent to each clone even when the copied object is inactive, unlike
                // Unity, which waits until the object is first active.
                Engine.Send(clone, "Awake");
            }
            foreach (Transform child in original.transform.m_children.ToArray())
            {
                Copy(child.gameObject, copy.transform);
            }
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            m_components.Add(new Transform { m_gameObject = this });
            Engine.s_objects.Add(this);
        }

        public int layer { get; set; }
        public Transform transform => (Transform)m_components[0];
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Unlike Unity, changing the active state sends no OnEnable or OnDisable. Setting
        /// Behaviour.enabled likewise sends neither.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.m_gameObject = this;
            m_components.Add(component);
            if (component is ParticleSystem)
            {
                AddComponent<ParticleSystemRenderer>();
            }
            // Awake runs at once even on an inactive object. Unity delays Awake until the object
            // first becomes active.
            Engine.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> results = new List<T>();
            GetComponentsInChildren(includeInactive, results);
            return results.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(includeInactive, results);
        }

        private void Collect<T>(bool includeInactive, List<T> results)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            results.AddRange(m_components.OfType<T>());
            foreach (Transform child in transform.m_children)
            {
                child.gameObject.Collect(includeInactive, results);
            }
        }

        // The engine's message call, which animation events use: runs the named method on every
        // component of this object that has it.
        public void SendMessage(string methodName, object value)
        {
            // If no component has the method, the stub does nothing. Unity's SendMessage with
            // these two arguments logs an error for the missing receiver.
            foreach (Component component in m_components.ToArray())
            {
                Engine.Send(component, methodName, value);
            }
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (Transform child in transform.m_children.ToArray())
            {
                child.gameObject.OnDestroyed();
            }
            foreach (Component component in m_components)
            {
                Engine.Send(component, "OnDestroy");
                component.m_destroyed = true;
            }
            transform.SetParent(null, true);
            Engine.s_objects.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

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
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => m_parent;

        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.position + m_parent.rotation * Vector3.Scale(m_parent.lossyScale, localPosition);
            set
            {
                if (m_parent == null)
                {
                    localPosition = value;
                    return;
                }
                Vector3 scale = m_parent.lossyScale;
                Vector3 local = Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position);
                localPosition = new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
            }
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 at = position;
            Quaternion turn = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            m_parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                SetPositionAndRotation(at, turn);
            }
        }

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        public static int Range(int minInclusive, int maxExclusive) => s_random.Next(minInclusive, maxExclusive);

        /// <summary>
        /// NextDouble stays below 1, so maxInclusive itself is never returned, unlike Unity's float
        /// Range, which can return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)s_random.NextDouble() * (maxInclusive - minInclusive);
    }

    /// <summary>The stand-in's frame loop, which the engine itself would run.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<(float Due, Object Target)> s_destroys = new List<(float, Object)>();

        /// <summary>Advances the clock by one frame, calls FixedUpdate (one physics step a frame),
        /// Update and LateUpdate on every live, enabled behaviour, then runs the destroys that have
        /// come due.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            // Start and OnEnable are never sent here. Unity calls Start before a behaviour's first
            // Update.
            foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" })
            {
                foreach (Behaviour behaviour in s_objects.Where(o => o.activeInHierarchy).SelectMany(o => o.m_components)
                    .OfType<MonoBehaviour>().ToArray())
                {
                    if (behaviour.enabled && behaviour != null)
                    {
                        Send(behaviour, message);
                    }
                }
            }
            foreach ((float Due, Object Target) entry in s_destroys.Where(d => d.Due <= Time.time).ToArray())
            {
                s_destroys.Remove(entry);
                Object.Destroy(entry.Target);
            }
        }

        // Runs a behaviour's message method, private ones included, as the engine does.
        internal static void Send(Component component, string message, params object[] args)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, args.Select(a => a.GetType()).ToArray(), null);
                if (method != null)
                {
                    try
                    {
                        method.Invoke(component, args);
                    }
                    catch (TargetInvocationException e)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    }
                    return;
                }
            }
        }
    }
}
