// Stand-in for the game's InventoryElement: one slot of an inventory grid, with its grid position
// and the "queued" image drawn over it.
using UnityEngine;
using UnityEngine.UI;

public class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
    public Image m_queued;
    public ItemDrop.ItemData m_item;
}
