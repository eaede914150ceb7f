// Stand-in for the game's EffectList: prefabs (sounds, particles) spawned together at a point.
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// This stub ignores scale and variant, while the game scales the effects and skips those of
    /// another variant.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var spawned = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect.m_enabled && effect.m_prefab != null)
            {
                spawned.Add(baseParent != null
                    ? Object.Instantiate(effect.m_prefab, basePos, baseRot, baseParent)
                    : Object.Instantiate(effect.m_prefab, basePos, baseRot));
            }
        }
        return spawned.ToArray();
    }

    public bool HasEffects() => m_effectPrefabs.Length > 0;
}
