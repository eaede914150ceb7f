// Stand-in for Unity's GameObject: a named, activatable node holding a Transform and other components.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Components live in a list whose first entry is the Transform, and adding a RectTransform
    /// swaps that entry in place. Awake runs once per component, as soon as its object is active in
    /// the hierarchy, on AddComponent or on SetActive(true).
    /// </summary>
    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;
        private Transform m_transform;

        public int layer;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform();
            Attach(m_transform);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components)
                AddComponent(t);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag and pending Awakes change here; Unity also calls OnEnable or OnDisable on
        /// the behaviours affected.
        /// </summary>
        public void SetActive(bool value)
        {
            m_activeSelf = value;
            if (value)
                RunPendingAwakes();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform))
                return m_transform;
            if (componentType == typeof(RectTransform) || componentType.IsSubclassOf(typeof(Transform)))
            {
                if (componentType.IsInstanceOfType(m_transform))
                    return m_transform;
                var rect = (Transform)Activator.CreateInstance(componentType);
                rect.TakeOver(m_transform);
                m_components[m_components.IndexOf(m_transform)] = rect;
                Component.LiveComponents.Remove(m_transform);
                m_transform.m_destroyed = true;
                m_transform = rect;
                rect.m_gameObject = this;
                Component.LiveComponents.Add(rect);
                return rect;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (activeInHierarchy)
                c.RunAwake();
            return c;
        }

        private void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            Component.LiveComponents.Add(c);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => !c.m_destroyed && type.IsInstanceOfType(c));

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            CollectInChildren(this, includeInactive, result);
            return result.ToArray();
        }

        private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy)
                return;
            result.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.m_children)
                CollectInChildren(child.gameObject, includeInactive, result);
        }

        /// <summary>
        /// Inactive objects are searched too here, unlike Unity, whose GetComponentInParent without
        /// includeInactive skips components on inactive objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null)
                    return c;
            }
            return default;
        }

        internal void RunPendingAwakes()
        {
            if (m_destroyed || !activeInHierarchy)
                return;
            foreach (Component c in m_components.ToArray())
                if (!c.m_destroyed && !c.m_awoken)
                    c.RunAwake();
            foreach (Transform child in m_transform.m_children.ToArray())
                child.gameObject.RunPendingAwakes();
        }

        internal void DestroyHierarchy()
        {
            if (m_destroyed)
                return;
            foreach (Transform child in m_transform.m_children.ToArray())
                child.gameObject.DestroyHierarchy();
            m_transform.parent?.m_children.Remove(m_transform);
            m_destroyed = true;
            foreach (Component c in m_components.ToArray())
                c.DestroyComponent();
        }

        // Copies this object and its children with fresh components of the same types; fields are filled in by the caller.
        internal GameObject CloneHierarchy(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { layer = layer, m_activeSelf = m_activeSelf };
            map[this] = copy;
            if (m_transform.GetType() != typeof(Transform))
                copy.AddComponent(m_transform.GetType());
            copy.m_transform.CopyLocal(m_transform);
            map[m_transform] = copy.m_transform;
            foreach (Component c in m_components)
            {
                if (c is Transform || c.m_destroyed)
                    continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (Transform child in m_transform.m_children)
            {
                GameObject childCopy = child.gameObject.CloneHierarchy(map);
                childCopy.m_transform.SetParent(copy.m_transform, false);
            }
            return copy;
        }
    }
}
