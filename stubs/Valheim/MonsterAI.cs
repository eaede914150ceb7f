// Stand-in for the game's MonsterAI: a creature's AI that, among other things, finds food it likes lying near
// it, walks there and eats it.
using System;
using System.Collections.Generic;
using UnityEngine;

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public Action<ItemDrop> m_onConsumedItem;

    public ItemDrop m_consumeTarget;

    public override void Awake()
    {
        base.Awake();
        if (m_tamable != null)
        {
            m_onConsumedItem = m_tamable.OnConsumedItem;
        }
    }

    public ItemDrop FindClosestConsumableItem(float maxRange)
    {
        ItemDrop closest = null;
        float best = maxRange;
        foreach (ItemDrop item in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            float distance = Vector3.Distance(item.transform.position, transform.position);
            if (distance < best && CanConsume(item.m_itemData))
            {
                closest = item;
                best = distance;
            }
        }
        return closest;
    }

    public bool CanConsume(ItemDrop.ItemData item)
    {
        return m_consumeItems.Exists(food => food != null && food.m_itemData.m_shared.m_name == item.m_shared.m_name);
    }

    // A hungry tame walks to the closest food and eats it; true while it is busy doing so.
    public bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        if (m_consumeItems.Count == 0 || m_tamable == null || !m_tamable.IsHungry())
        {
            return false;
        }
        if (m_consumeTarget == null)
        {
            m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
            if (m_consumeTarget == null)
            {
                return false;
            }
        }
        if (!MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange, false))
        {
            return true;
        }
        LookAt(m_consumeTarget.transform.position);
        ItemDrop prefab = m_consumeItems.Find(food => food.m_itemData.m_shared.m_name == m_consumeTarget.m_itemData.m_shared.m_name);
        ZNetScene.instance.Destroy(m_consumeTarget.gameObject);
        m_consumeTarget = null;
        m_onConsumedItem?.Invoke(prefab);
        humanoid.m_consumeItemEffects.Create(transform.position, Quaternion.identity);
        m_animator?.SetTrigger("consume");
        return true;
    }
}
