// Stand-in for the game's Character: a living creature or player with health, stamina and a tamed/boss state.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public bool m_boss;
    public Transform m_eye;
    public float m_health = 100f;
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public float m_noise;
    public bool m_tamed;
    public Attack m_currentAttack;
    public ZNetView m_nview;
    public ZSyncAnimation m_zanim;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        if (m_eye == null)
            m_eye = transform;
        s_characters.Add(this);
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public bool IsPlayer() => this is Player;

    public virtual bool IsDead() => m_health <= 0f;

    public bool IsTamed() => m_tamed;

    public bool IsBoss() => m_boss;

    public bool InAttack() => m_currentAttack != null;

    public virtual bool IsTeleporting() => false;

    public string GetHoverName() => Localization.instance.Localize(m_name);

    public virtual bool HaveStamina(float amount = 0f) => m_stamina >= amount;

    public virtual void UseStamina(float stamina)
    {
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
    }

    public void AddNoise(float range)
    {
        m_noise = Mathf.Max(m_noise, range);
    }

    public void FaceLookDirection()
    {
    }

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }
}
