// Stand-in for the game's RandEventSystem: the random event running now, if any (a boss event blocks portals).
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    public RandomEvent m_activeEvent;

    public void Awake()
    {
        instance = this;
    }

    public RandomEvent GetBossEvent() => m_activeEvent != null && m_activeEvent.m_bossEvent ? m_activeEvent : null;
}

// Stand-in for the game's RandomEvent: a named world event, a boss fight or not.
public class RandomEvent
{
    public string m_name = "";
    public bool m_bossEvent;
}
