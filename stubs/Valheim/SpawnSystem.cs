// Stand-in for the game's SpawnSystem: spawns creatures (and things like lava rocks) from spawn entries.
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name = "";
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public GameObject Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        return critter.m_prefab != null ? Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity) : null;
    }
}
