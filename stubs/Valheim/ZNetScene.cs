// Stand-in for the game's ZNetScene: the list of network prefabs (by name and hash) and the registry of live
// networked objects by their ZDO; creates objects for ZDOs and destroys objects with their ZDOs.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private readonly Dictionary<ZDO, ZNetView> m_instances = new();

    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Keeps each owned object's ZDO at the object's place.
    public void Update()
    {
        // In the game, ZNetScene's update creates and removes objects as zones load; copying
        // transforms into ZDOs is done there by ZSyncTransform.
        foreach (KeyValuePair<ZDO, ZNetView> entry in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            if (entry.Value != null && entry.Value.IsOwner())
            {
                entry.Key.SetPosition(entry.Value.transform.position);
                entry.Key.SetRotation(entry.Value.transform.rotation);
            }
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null)
        {
            return prefab;
        }
        // Prefabs added to m_prefabs after Awake are found here.
        prefab = m_prefabs.Find(p => p != null && p.name.GetStableHashCode() == hash);
        if (prefab != null)
        {
            m_namedPrefabs[hash] = prefab;
        }
        return prefab;
    }

    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            return null;
        }
        ZNetView.m_initZDO = zdo;
        try
        {
            GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            return go;
        }
        finally
        {
            ZNetView.m_initZDO = null;
        }
    }

    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;

    public void RemoveInstance(ZDO zdo)
    {
        m_instances.Remove(zdo);
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView nview) ? nview : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView nview = FindInstance(zdo);
        return nview != null ? nview.gameObject : null;
    }

    public bool HaveInstance(ZDO zdo) => FindInstance(zdo) != null;

    // Everything is loaded in this process.
    public bool IsAreaReady(Vector3 point) => true;

    public void Destroy(GameObject go)
    {
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null)
        {
            ZDO zdo = nview.GetZDO();
            RemoveInstance(zdo);
            // This stub destroys the ZDO whoever owns it; the game destroys it only when this peer
            // is the owner.
            ZDOMan.instance?.DestroyZDO(zdo);
            nview.ResetZDO();
        }
        Object.Destroy(go);
    }
}
