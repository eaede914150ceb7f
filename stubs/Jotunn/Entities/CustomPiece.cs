// Stand-in for the library's custom piece: a piece prefab (a clone of a game piece, or one made by the
// plug-in) with its config applied: name, icon, category, crafting station and costs.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab;
        public Piece Piece;
        public string PieceTable;
        public bool FixReference;

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            // The flag is only stored; nothing here resolves mock references, which Jotunn does
            // for a piece with this flag set.
            FixReference = fixReference;
            Apply(pieceConfig);
        }

        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(baseName);
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefab);
            Apply(pieceConfig);
        }

        private void Apply(PieceConfig config)
        {
            Piece = PiecePrefab.GetComponent<Piece>();
            PieceTable = config.PieceTable;
            if (config.Name != null)
            {
                Piece.m_name = config.Name;
            }
            if (config.Description != null)
            {
                Piece.m_description = config.Description;
            }
            if (config.Icon != null)
            {
                Piece.m_icon = config.Icon;
            }
            // A category name that is not one of the game's leaves the base category, where Jotunn
            // adds it as a custom category.
            if (config.Category != null && Enum.TryParse(config.Category, out Piece.PieceCategory category))
            {
                Piece.m_category = category;
            }
            if (config.CraftingStation != null)
            {
                GameObject station = PrefabManager.Instance.GetPrefab(config.CraftingStation);
                Piece.m_craftingStation = station == null ? null : station.GetComponent<CraftingStation>();
            }
            if (config.Requirements != null && config.Requirements.Length > 0)
            {
                var resources = new List<Piece.Requirement>();
                foreach (RequirementConfig requirement in config.Requirements)
                {
                    GameObject item = PrefabManager.Instance.GetPrefab(requirement.Item);
                    resources.Add(new Piece.Requirement
                    {
                        m_resItem = item == null ? null : item.GetComponent<ItemDrop>(),
                        m_amount = requirement.Amount,
                        m_amountPerLevel = requirement.AmountPerLevel,
                        m_recover = requirement.Recover
                    });
                }
                Piece.m_resources = resources.ToArray();
            }
        }
    }
}
