// Stand-in for the Unity engine's scene objects (UnityEngine): Object, GameObject, Component,
// Transform and MonoBehaviour with only the members that are called. A destroyed object compares
// equal to null, as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// The clone gets only a Transform with the original's name, layer and pose, and none of its
    /// other components or children, whereas Unity's Instantiate copies the whole hierarchy with
    /// its components.
    /// </summary>
    public class Object
    {
        private string m_name;
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value; }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : IsNull(this) && other == null;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>A clone named "name(Clone)" at the pose given, with the original's layer.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var clone = new GameObject(original.name + "(Clone)") { layer = original.layer };
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            return clone;
        }

        /// <summary>Destroys at once: a game object with its children, or a single component.</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.m_components) c.m_destroyed = true;
                // The flag takes effect at once, so the object equals null within the same call,
                // whereas Unity keeps a destroyed object alive until the end of the frame.
                go.m_destroyed = true;
                Engine.s_objects.Remove(go);
            }
            else if (obj is Component c)
            {
                c.gameObject.m_components.Remove(c);
                c.m_destroyed = true;
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.s_objects.Where(g => g.activeInHierarchy)
                .SelectMany(g => new Object[] { g }.Concat(g.m_components))
                .OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            m_components.Add(transform);
            Engine.s_objects.Add(this);
        }

        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (ReferenceEquals(transform.parent, null) || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes: Unity would also run OnEnable or OnDisable on the object's
        /// behaviours, which this setter does not call.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            m_components.Add(component);
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; !ReferenceEquals(t, null); t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>Depth first, this object included, on active objects only.</summary>
        public T GetComponentInChildren<T>()
        {
            if (activeInHierarchy)
            {
                T found = GetComponent<T>();
                if (found != null) return found;
            }
            foreach (Transform child in transform.m_children)
            {
                T found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>Calls the method of that name, private ones too, on every component that has one.</summary>
        public void SendMessage(string methodName, object value)
        {
            // When no component has the method, nothing happens here, unlike Unity's default,
            // which logs an error when nothing receives the message.
            foreach (Component c in m_components.ToArray())
            {
                if (c is MonoBehaviour b && !b.m_destroyed) Engine.Call(b, methodName, value);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    }

    /// <summary>A pose in its parent's space; no scale.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;

        internal Transform() { }

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Transform parent => m_parent;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            m_parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
        }

        public Vector3 position
        {
            get => ReferenceEquals(m_parent, null) ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = ReferenceEquals(m_parent, null) ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => ReferenceEquals(m_parent, null) ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = ReferenceEquals(m_parent, null) ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 localEulerAngles
        {
            get => localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public Vector3 TransformPoint(Vector3 point) => position + rotation * point;
        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    }

    public class MonoBehaviour : Component
    {
        internal bool m_awoken;
        internal bool m_started;
        internal readonly List<Routine> m_routines = new List<Routine>();

        internal sealed class Routine
        {
            public IEnumerator Body;
            public string MethodName;
            public float ResumeAt;
            public int YieldFrame;
        }

        /// <summary>Runs the routine to its first yield now; the frame loop resumes it when due.</summary>
        public void StartCoroutine(IEnumerator routine) => Begin(routine, null);

        public void StartCoroutine(string methodName) =>
            Begin((IEnumerator)Engine.Call(this, methodName, null), methodName);

        public void StopCoroutine(string methodName) => m_routines.RemoveAll(r => r.MethodName == methodName);

        private void Begin(IEnumerator body, string methodName)
        {
            var routine = new Routine { Body = body, MethodName = methodName };
            m_routines.Add(routine);
            Advance(routine);
        }

        internal void Advance(Routine routine)
        {
            if (!routine.Body.MoveNext())
            {
                m_routines.Remove(routine);
                return;
            }
            routine.YieldFrame = Time.frameCount;
            routine.ResumeAt = Time.time + (routine.Body.Current is WaitForSeconds wait ? wait.m_seconds : 0f);
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        /// <summary>
        /// The header text is dropped, while Unity's attribute keeps it in its header field.
        /// </summary>
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ContextMenu : Attribute
    {
        public ContextMenu(string itemName) { }
    }
}
