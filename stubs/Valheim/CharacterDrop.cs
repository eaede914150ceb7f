// Stand-in for the game's CharacterDrop: the loot a creature drops when its body goes.
using System.Collections.Generic;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
    }

    public List<Drop> m_drops = new List<Drop>();

    public void DropItems(Vector3 centerPos)
    {
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null)
            {
                continue;
            }
            int amount = Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            for (int i = 0; i < amount; i++)
            {
                Instantiate(drop.m_prefab, centerPos + Vector3.up * 0.5f, Quaternion.identity);
            }
        }
    }
}
