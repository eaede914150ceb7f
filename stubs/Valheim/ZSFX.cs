// Stand-in for the game's ZSFX: a sound played where its object spawns, with a volume modifier applied to its
// base volume.
using UnityEngine;

public class ZSFX : MonoBehaviour
{
    public float m_baseVolume = 1f;
    public float m_volumeModifier = 1f;
    public float m_volume;

    public void Awake()
    {
        m_volume = m_baseVolume * m_volumeModifier;
    }

    public void SetVolumeModifier(float v)
    {
        m_volumeModifier = v;
        m_volume = m_baseVolume * m_volumeModifier;
    }

    public float GetVolumeModifier() => m_volumeModifier;
}
