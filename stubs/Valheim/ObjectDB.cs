// Stand-in for the game's ObjectDB: the item prefabs, recipes and status effects of the game.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB m_instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    public static ObjectDB instance => m_instance;

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
        {
            if (item != null && item.name == name)
                return item;
        }
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject item in m_items)
        {
            if (item != null && item.name.GetStableHashCode() == hash)
                return item;
        }
        return null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe recipe in m_recipes)
        {
            if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name)
                return recipe;
        }
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_StatusEffects)
        {
            if (effect != null && effect.name.GetStableHashCode() == nameHash)
                return effect;
        }
        return null;
    }

    // Every piece of every tool's piece table.
    public List<Piece> GetAllBuildPieces()
    {
        List<Piece> pieces = new List<Piece>();
        foreach (GameObject item in m_items)
        {
            ItemDrop drop = item == null ? null : item.GetComponent<ItemDrop>();
            PieceTable table = drop == null ? null : drop.m_itemData.m_shared.m_buildPieces;
            if (table == null)
                continue;
            foreach (GameObject prefab in table.m_pieces)
            {
                Piece piece = prefab == null ? null : prefab.GetComponent<Piece>();
                if (piece != null && !pieces.Contains(piece))
                    pieces.Add(piece);
            }
        }
        return pieces;
    }
}
