// Stand-in for the library's piece registry: custom pieces join the named build tool's piece table and the
// game's network prefabs.
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        public readonly List<CustomPiece> Pieces = new();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || customPiece.PiecePrefab == null || Pieces.Contains(customPiece))
            {
                return false;
            }
            PieceTable table = GetPieceTable(customPiece.PieceTable);
            // A piece added before the game's prefabs exist finds no table and is refused; Jotunn
            // keeps it and adds it to its table once ObjectDB loads.
            if (table == null)
            {
                return false;
            }
            Pieces.Add(customPiece);
            if (!table.m_pieces.Contains(customPiece.PiecePrefab))
            {
                table.m_pieces.Add(customPiece.PiecePrefab);
            }
            RegisterNetworkPrefab(customPiece.PiecePrefab);
            return true;
        }

        // The piece table named so, or the one carried by the build tool item named so.
        public PieceTable GetPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            foreach (GameObject prefab in PrefabManager.VanillaPrefabs())
            {
                if (prefab == null)
                {
                    continue;
                }
                PieceTable own = prefab.GetComponent<PieceTable>();
                if (own != null && own.name == name)
                {
                    return own;
                }
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                PieceTable table = drop == null ? null : drop.m_itemData.m_shared.m_buildPieces;
                if (table != null && (table.name == name || prefab.name == name))
                {
                    return table;
                }
            }
            return null;
        }

        internal static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (ZNetScene.instance != null && !ZNetScene.instance.m_prefabs.Contains(prefab))
            {
                ZNetScene.instance.m_prefabs.Add(prefab);
            }
        }
    }
}
