// Stand-ins for the library's piece and item configs: what a custom piece or item is named, costs and where it
// is built, plus the names of the game's piece tables, categories and crafting stations.
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel = 1;
        public bool Recover = true;
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public string[] Usage;
        public Sprite Icon;
        public string CraftingStation;
        public RequirementConfig[] Requirements = new RequirementConfig[0];

        public void AddRequirement(string item, int amount)
        {
            var list = new List<RequirementConfig>(Requirements) { new RequirementConfig { Item = item, Amount = amount } };
            Requirements = list.ToArray();
        }
    }

    public class ItemConfig
    {
        public string Name;
        public string Description;
    }

    // Names of the piece table objects the build tools carry.
    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
        public const string Cultivator = "_CultivatorPieceTable";
    }

    // Names of the game's build menu categories (Piece.PieceCategory).
    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }

    public static class PieceUsages
    {
        public const string Misc = "Misc";
    }

    // Prefab names of the game's crafting stations.
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }
}
