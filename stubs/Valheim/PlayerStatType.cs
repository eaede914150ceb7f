// Stand-in for the game's PlayerStatType: the kinds of player statistics counted.
public enum PlayerStatType
{
    Deaths,
    CraftsOrUpgrades,
    Builds,
    ItemsPickedUp,
    ItemsStacked,
    PortalsUsed,
}
