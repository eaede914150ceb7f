// Stand-in for the game's Windmill: grinds at the wind's strength, and plays its grinding loop at a volume up
// to m_maxVol that follows the power.
using UnityEngine;

public class Windmill : MonoBehaviour
{
    public float m_maxVol = 1f;
    public float m_cover;
    public float m_volume;

    public float GetPowerOutput()
    {
        float wind = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f;
        return Mathf.Clamp01(wind * (1f - m_cover));
    }

    public void UpdateAudio(float dt)
    {
        m_volume = m_maxVol * GetPowerOutput();
    }
}
