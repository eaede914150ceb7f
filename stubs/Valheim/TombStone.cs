// Stand-in for the game's TombStone: a dead player's grave, a container holding their items.
using UnityEngine;

public class TombStone : MonoBehaviour
{
    public string m_text = "";
    public Container m_container;

    private void Awake()
    {
        m_container = GetComponent<Container>();
    }
}
