// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour): the members the mod calls, with Unity's rules for them. A destroyed object
// compares equal to null; Destroy takes effect at the end of the frame (see Engine).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        static int s_nextId;
        readonly int m_id = ++s_nextId;
        internal bool m_destroyed;
        string m_name = "";

        public virtual string name { get { return m_name; } set { m_name = value; } }
        public int GetInstanceID() { return m_id; }
        public static void Destroy(Object obj) { if (obj != null) Engine.Doom(obj); }
        /// <summary>
        /// Empty in this stub, which has no scenes; Unity keeps such an object alive across a scene
        /// load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        static bool Gone(Object o) { return ReferenceEquals(o, null) || o.m_destroyed; }
        public static bool operator ==(Object a, Object b) { return Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && Gone(this); }
        public override int GetHashCode() { return m_id; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            Engine.Added(c);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in m_components) if (!c.m_destroyed && c is T t) return t;
            return null;
        }

        /// <summary>
        /// includeInactive is ignored, as objects here have no active state; Unity skips inactive
        /// children when it is false.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive) where T : class
        {
            var all = new List<T>();
            GetComponentsInChildren(includeInactive, all);
            return all.Count > 0 ? all[0] : null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var all = new List<T>();
            GetComponentsInChildren(includeInactive, all);
            return all.ToArray();
        }

        // Depth first, this object's own components before its children's, as Unity orders them.
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) where T : class
        {
            result.Clear();
            Collect(this, result);
        }

        static void Collect<T>(GameObject go, List<T> result) where T : class
        {
            foreach (Component c in go.m_components) if (!c.m_destroyed && c is T t) result.Add(t);
            foreach (Transform child in go.transform.m_children) if (!child.gameObject.m_destroyed) Collect(child.gameObject, result);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.transform; } }
        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }
        public T GetComponent<T>() where T : class { return m_gameObject.GetComponent<T>(); }
    }

    // Positions are kept in world space; a child does not follow its parent's moves (nothing here needs it).
    public sealed class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        Transform m_parent;

        public Vector3 position { get; set; }

        /// <summary>
        /// worldPositionStays is ignored in this stub; in Unity false keeps the local position, so
        /// the world position moves with the new parent.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = parent;
            if (parent != null) parent.m_children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;

        public Coroutine StartCoroutine(IEnumerator routine) { return Engine.Start(this, routine); }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal double m_until;
        internal int m_frame;
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float m_seconds;
        public WaitForSecondsRealtime(float time) { m_seconds = time; }
    }
}
