// Stand-in for the game's PlayerProfile: the saved player's statistics and the cheat-check switch.
using System.Collections.Generic;

public class PlayerProfile
{
    public static bool s_bypassCheatChecks;

    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    public void IncrementStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerStats.TryGetValue(stat, out float value);
        m_playerStats[stat] = value + amount;
    }
}
