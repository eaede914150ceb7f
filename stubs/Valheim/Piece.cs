// Stand-in for the game's Piece: a buildable object with its name, icon, build cost, placement rules and the
// player who built it (kept in its ZDO); also the registry of all placed pieces.
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    [System.Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        // Level 1 costs m_amount, every higher level m_amountPerLevel a level.
        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter,
        Furniture,
        All = 100
    }

    public static List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_enabled = true;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_repairPiece;
    public bool m_removePiece;
    public bool m_canRotate = true;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_clipGround;
    public bool m_randomTarget = true;
    public bool m_canBeRemoved = true;
    public float m_comfort;
    public EffectList m_placeEffect = new EffectList();
    public bool m_invalidPlacementHighlight;

    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    public void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public long GetCreator()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;
    }

    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsOwner() && GetCreator() == 0L)
        {
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
        }
    }

    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    public bool IsCreator()
    {
        return Player.m_localPlayer != null && GetCreator() == Player.m_localPlayer.GetPlayerID();
    }

    /// <summary>
    /// This ignores the piece's own components. The game's check also refuses a container that
    /// still holds items and a ship with someone aboard.
    /// </summary>
    public bool CanBeRemoved()
    {
        return m_canBeRemoved;
    }

    // Spawns the recoverable build cost where the piece stood.
    public void DropResources()
    {
        foreach (Requirement requirement in m_resources)
        {
            if (requirement.m_resItem == null || !requirement.m_recover || requirement.m_amount <= 0)
            {
                continue;
            }
            ItemDrop drop = Instantiate(requirement.m_resItem.gameObject, transform.position + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>();
            drop.SetStack(requirement.m_amount);
        }
    }

    public void SetInvalidPlacementHeightlight(bool enabled)
    {
        m_invalidPlacementHighlight = enabled;
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece != null && piece.gameObject.activeInHierarchy && Vector3.Distance(p, piece.transform.position) < radius)
            {
                pieces.Add(piece);
            }
        }
    }

    public static List<Piece> GetAllComfortPiecesInRadius(Vector3 p, float radius)
    {
        var pieces = new List<Piece>();
        foreach (Piece piece in s_allPieces)
        {
            if (piece != null && piece.m_comfort > 0f && piece.gameObject.activeInHierarchy
                && Vector3.Distance(p, piece.transform.position) < radius)
            {
                pieces.Add(piece);
            }
        }
        return pieces;
    }
}
