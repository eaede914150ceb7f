// Stand-in for the game's Game: the running session (world settings, the player profile) and its shutdown.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static bool m_noMap;
    public static float m_durabilityRate = 1f;
    public static float m_resourceRate = 1f;

    public PlayerProfile m_playerProfile = new PlayerProfile();
    public bool m_shuttingDown;
    public int m_portalConnections;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerProfile.IncrementStat(stat, amount);
    }

    // Drops scaled by the world's resource rate.
    public int ScaleDrops(ItemDrop.ItemData item, int amount)
    {
        return Mathf.Max(1, Mathf.RoundToInt(amount * m_resourceRate));
    }

    public void Shutdown()
    {
        m_shuttingDown = true;
    }

    public void ConnectPortals()
    {
        m_portalConnections++;
    }
}
