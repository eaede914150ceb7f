// Stand-in for the game's WearNTear: a built piece's structural part; m_supports tells whether it holds up what
// is built on it.
using System.Collections.Generic;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public static List<WearNTear> s_allInstances = new List<WearNTear>();

    public bool m_supports = true;

    public void Awake()
    {
        s_allInstances.Add(this);
    }

    public void OnDestroy()
    {
        s_allInstances.Remove(this);
    }
}
