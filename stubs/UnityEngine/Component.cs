// Stand-in for Unity's Component, Behaviour and MonoBehaviour: parts attached to a GameObject.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Awake and OnDestroy are found by name through reflection. MonoBehaviour keeps Invoke calls
    /// in one shared list that RunDue works through against Time.time.
    /// </summary>
    public class Component : Object
    {
        // Every attached, not yet destroyed component; FindObjectsOfType searches it.
        internal static readonly List<Component> LiveComponents = new List<Component>();

        internal GameObject m_gameObject;
        internal bool m_awoken;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject?.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();

        internal void RunAwake()
        {
            m_awoken = true;
            CallByName(this, "Awake");
        }

        /// <summary>
        /// Destruction is immediate here and OnDisable is never called, unlike Unity, which defers
        /// destruction until after the current update and calls OnDisable on an enabled behaviour
        /// first.
        /// </summary>
        internal void DestroyComponent()
        {
            if (m_destroyed)
                return;
            m_destroyed = true;
            LiveComponents.Remove(this);
            if (this is MonoBehaviour mb)
                mb.CancelInvoke();
            if (m_awoken)
                CallByName(this, "OnDestroy");
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        /// <summary>
        /// Setting enabled only flips the flag here; Unity also calls OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isActiveAndEnabled => m_enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private sealed class Scheduled
        {
            public MonoBehaviour Target;
            public string Method;
            public float Time;
            public float Repeat;
        }

        // Invoke/InvokeRepeating calls wait here until Time.time reaches them.
        private static readonly List<Scheduled> s_scheduled = new List<Scheduled>();

        public void Invoke(string methodName, float time) =>
            s_scheduled.Add(new Scheduled { Target = this, Method = methodName, Time = UnityEngine.Time.time + time, Repeat = -1f });

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            s_scheduled.Add(new Scheduled { Target = this, Method = methodName, Time = UnityEngine.Time.time + time, Repeat = repeatRate });

        public void CancelInvoke() => s_scheduled.RemoveAll(s => s.Target == (object)this);

        public void CancelInvoke(string methodName) => s_scheduled.RemoveAll(s => s.Target == (object)this && s.Method == methodName);

        // Runs each scheduled call that is due at the current Time.time once, earliest first (one frame).
        internal static void RunDue()
        {
            float now = UnityEngine.Time.time;
            foreach (Scheduled s in s_scheduled.Where(s => s.Time <= now).OrderBy(s => s.Time).ToList())
            {
                if (!s_scheduled.Contains(s))
                    continue;
                if (s.Repeat > 0f)
                    s.Time = Math.Max(s.Time + s.Repeat, now + 0.0001f);
                else
                    s_scheduled.Remove(s);
                if (s.Target.m_destroyed)
                    s_scheduled.Remove(s);
                else
                    CallByName(s.Target, s.Method);
            }
        }

    }
}
