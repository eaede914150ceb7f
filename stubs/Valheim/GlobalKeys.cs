// Stand-in for the game's GlobalKeys: the named world settings and progress keys.
public enum GlobalKeys
{
    NoBossPortals,
    NoCraftCost,
    NoPortals,
    PlayerEvents
}
