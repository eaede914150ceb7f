// Stand-in for the library's prefab registry: finds the game's prefabs by name, clones them into new prefabs,
// and announces when the game's prefabs are ready.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        // Clones live under this inactive object, so they stay prefabs: never awake, never in the world.
        public GameObject PrefabContainer;
        public readonly Dictionary<string, GameObject> Prefabs = new();

        // The game side has all its prefabs (ZNetScene, ObjectDB) loaded: raises OnVanillaPrefabsAvailable.
        // Nothing in the stand-ins calls this by itself; whoever sets up the world calls it.
        public static void InvokeOnVanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable?.Invoke();
        }

        public GameObject GetPrefab(string name)
        {
            if (Prefabs.TryGetValue(name, out GameObject custom) && custom != null)
            {
                return custom;
            }
            foreach (GameObject prefab in VanillaPrefabs())
            {
                if (prefab != null && prefab.name == name)
                {
                    return prefab;
                }
            }
            return null;
        }

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (PrefabContainer == null)
            {
                PrefabContainer = new GameObject("Prefabs");
                PrefabContainer.SetActive(false);
            }
            GameObject clone = Object.Instantiate(baseObject, PrefabContainer.transform);
            clone.name = name;
            Prefabs[name] = clone;
            return clone;
        }

        internal static IEnumerable<GameObject> VanillaPrefabs()
        {
            if (ZNetScene.instance != null)
            {
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    yield return prefab;
                }
            }
            if (ObjectDB.instance != null)
            {
                foreach (GameObject item in ObjectDB.instance.m_items)
                {
                    yield return item;
                }
            }
        }

        public static class Cache
        {
            // Every component of the type (or every GameObject) on the known prefabs, by object name.
            public static Dictionary<string, Object> GetPrefabs(Type type)
            {
                var found = new Dictionary<string, Object>();
                var prefabs = new List<GameObject>(VanillaPrefabs());
                prefabs.AddRange(Instance.Prefabs.Values);
                foreach (GameObject prefab in prefabs)
                {
                    if (prefab == null)
                    {
                        continue;
                    }
                    if (type == typeof(GameObject))
                    {
                        found.TryAdd(prefab.name, prefab);
                        continue;
                    }
                    foreach (Component component in prefab.GetComponentsInChildren<Component>(true))
                    {
                        if (type.IsInstanceOfType(component))
                        {
                            found.TryAdd(component.name, component);
                        }
                    }
                }
                return found;
            }
        }
    }
}
