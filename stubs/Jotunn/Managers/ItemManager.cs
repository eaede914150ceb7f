// Stand-in for the library's item registry: custom items join the game's item database and network prefabs.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public readonly List<CustomItem> Items = new();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || customItem.ItemPrefab == null || Items.Contains(customItem))
            {
                return false;
            }
            Items.Add(customItem);
            // Items added before ObjectDB exists never join it; Jotunn adds them whenever ObjectDB
            // loads.
            if (ObjectDB.instance != null && !ObjectDB.instance.m_items.Contains(customItem.ItemPrefab))
            {
                ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            }
            PieceManager.RegisterNetworkPrefab(customItem.ItemPrefab);
            return true;
        }
    }
}
