// Stand-in for the game's BaseAI: a creature's controller, which walks it to points, turns it to look at
// things and plays its idle sound.
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private const float MoveSpeed = 5f;

    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public EffectList m_idleSound = new EffectList();

    public ZNetView m_nview;
    public Character m_character;
    public Tameable m_tamable;
    public ZSyncAnimation m_animator;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_tamable = GetComponent<Tameable>();
        m_animator = GetComponent<ZSyncAnimation>();
    }

    public void DoIdleSound()
    {
        m_idleSound.Create(transform.position, Quaternion.identity);
    }

    // Walks toward the point at its speed (never past it); true once within dist of it (on the ground plane).
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        float distance = to.magnitude;
        if (distance <= dist)
        {
            return true;
        }
        float step = Mathf.Min(MoveSpeed * (run ? 2f : 1f) * dt, distance);
        transform.position += to / distance * step;
        return distance - step <= dist;
    }

    public void LookAt(Vector3 point)
    {
        Vector3 to = point - transform.position;
        if (to.x == 0f && to.z == 0f)
        {
            return;
        }
        float yaw = System.MathF.Atan2(to.x, to.z) * 180f / System.MathF.PI;
        transform.rotation = Quaternion.AngleAxis(yaw, Vector3.up);
    }

    public bool IsLookingAt(Vector3 point, float minAngle)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        Vector3 forward = transform.forward;
        forward.y = 0f;
        if (to.magnitude < 0.0001f || forward.magnitude < 0.0001f)
        {
            return true;
        }
        float cos = Mathf.Clamp(Vector3.Dot(to / to.magnitude, forward / forward.magnitude), -1f, 1f);
        return System.MathF.Acos(cos) * 180f / System.MathF.PI < minAngle;
    }
}
