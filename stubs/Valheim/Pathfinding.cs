// Stand-in for the game's Pathfinding: the stand-in world has no obstacles, so a path is the straight line.
using System.Collections.Generic;
using UnityEngine;

public class Pathfinding : MonoBehaviour
{
    public enum AgentType
    {
        Humanoid,
        TrollSize,
        HugeSize,
        Fish
    }

    public static Pathfinding instance;

    public void Awake()
    {
        instance = this;
    }

    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        path.Clear();
        path.Add(from);
        path.Add(to);
        return true;
    }
}
