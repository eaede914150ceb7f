// Stand-in for Unity's Object: the base of every engine object; a destroyed one compares equal to null.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Instantiate copies the source's whole hierarchy and records each original-to-copy pair. It
    /// then fills every copied component's fields with references remapped through that record
    /// before any Awake runs. Destroy and null comparison both go through a destroyed flag.
    /// </summary>
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int s_nextId;
        private readonly int m_instanceId = ++s_nextId;
        internal bool m_destroyed;
        private string m_name = "";

        public virtual string name { get => m_name; set => m_name = value; }

        public int GetInstanceID() => m_instanceId;

        public override string ToString() => name;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b))
                return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => ReferenceEquals(this, other) || (other == null && IsNull(this));

        public override int GetHashCode() => m_instanceId;

        /// <summary>
        /// Destruction happens at once here; Unity defers it until after the current update, so
        /// until then the object still answers as alive.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj))
                return;
            if (obj is GameObject go)
                go.DestroyHierarchy();
            else if (obj is Component c)
                c.DestroyComponent();
            else
                obj.m_destroyed = true;
        }

        internal static void CallByName(object target, string method)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(target, null);
                    return;
                }
            }
        }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, null, default);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, null, default);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)CloneObject(original, null, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)CloneObject(original, parent, position, rotation);

        // The copy is placed (parent, then world position/rotation if given) before its Awake runs.
        private static Object CloneObject(Object original, Transform parent, Vector3? position, Quaternion rotation)
        {
            if (IsNull(original))
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is GameObject g ? g : original is Component c ? c.gameObject : null;
            // Unity can also clone other objects such as materials or ScriptableObjects; here they
            // throw.
            if (source == null)
                throw new ArgumentException("Only GameObjects and components can be instantiated here.");
            var map = new Dictionary<Object, Object>();
            GameObject copy = source.CloneHierarchy(map);
            copy.name = source.name + "(Clone)";
            if (parent != null)
                copy.transform.SetParent(parent, false);
            if (position.HasValue)
            {
                copy.transform.position = position.Value;
                copy.transform.rotation = rotation;
            }
            foreach (var pair in map)
                if (pair.Key is Component src)
                    CopyFields(src, (Component)pair.Value, map);
            copy.RunPendingAwakes();
            return map[original];
        }

        private static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            // Every non-readonly field is copied, private and non-serialized ones too, unlike
            // Unity, which copies only serialized fields and leaves the rest at their initial
            // values.
            for (Type t = src.GetType(); t != typeof(Component) && t != typeof(Transform) && t != null; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly)
                        continue;
                    f.SetValue(dst, Remap(f.GetValue(src), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o when map.TryGetValue(o, out Object mapped):
                    return mapped;
                case Events.UnityEventBase e:
                    return e.CloneForInstantiate(v => v is Object vo && map.TryGetValue(vo, out Object m) ? m : v);
                // Lists and arrays get their own copy (elements shallow), like serialized data.
                case Array a when a.Rank == 1:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++)
                        arr.SetValue(Remap(arr.GetValue(i), map), i);
                    return arr;
                case System.Collections.IList list when value.GetType().IsGenericType
                        && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var copy = (System.Collections.IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list)
                        copy.Add(Remap(item, map));
                    return copy;
                // Plain [Serializable] classes are serialized data too: each copy gets its own.
                case not null when value.GetType().IsClass && value.GetType().IsDefined(typeof(SerializableAttribute), false) && value.GetType().Namespace?.StartsWith("System") != true:
                    object clone = MemberwiseCloneMethod.Invoke(value, null);
                    for (Type t = value.GetType(); t != null; t = t.BaseType)
                        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            f.SetValue(clone, Remap(f.GetValue(value), map));
                    return clone;
                default:
                    return value;
            }
        }

        private static readonly MethodInfo MemberwiseCloneMethod =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        // Like the engine, only components on active objects are found.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            Component.LiveComponents.Where(c => c.gameObject.activeInHierarchy).OfType<T>().ToArray();
    }
}
