// Stand-in for the game's Ragdoll: a dead body that lies for m_ttl seconds, then vanishes and drops the loot
// of the creature it came from.
using UnityEngine;

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;

    public CharacterDrop m_characterDrop;
    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Setup(Vector3 velocity, CharacterDrop characterDrop)
    {
        m_characterDrop = characterDrop;
        Invoke("DestroyNow", m_ttl);
    }

    public void DestroyNow()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }
        if (m_characterDrop != null)
        {
            m_characterDrop.DropItems(transform.position);
        }
        if (ZNetScene.instance != null && m_nview != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }
}
