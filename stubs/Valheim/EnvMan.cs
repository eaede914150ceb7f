// Stand-in for the game's EnvMan: the current weather, here only the wind's strength (0 to 1).
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public float m_windIntensity = 0.5f;

    public void Awake()
    {
        instance = this;
    }

    public float GetWindIntensity() => m_windIntensity;
}
