// Stand-in for the game's Procreation: a tamed animal that has an offspring when fewer than m_maxCreatures of
// its kind stand within m_totalCheckRange.
using UnityEngine;

public class Procreation : MonoBehaviour
{
    public int m_maxCreatures = 4;
    public float m_totalCheckRange = 10f;
    public GameObject m_offspring;

    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Procreate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_offspring == null)
        {
            return;
        }
        Character self = GetComponent<Character>();
        if (self == null || !self.IsTamed())
        {
            return;
        }
        string kind = Utils.GetPrefabName(gameObject.name);
        string young = Utils.GetPrefabName(m_offspring.name);
        int count = 0;
        foreach (Character character in Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
        {
            string name = Utils.GetPrefabName(character.gameObject.name);
            if ((name == kind || name == young) && Vector3.Distance(character.transform.position, transform.position) < m_totalCheckRange)
            {
                count++;
            }
        }
        if (count >= m_maxCreatures)
        {
            return;
        }
        // The offspring appears at once in this stub, unlike the game, where a tamed animal first
        // becomes pregnant and gives birth only after a delay.
        Instantiate(m_offspring, transform.position + transform.forward, transform.rotation);
    }
}
