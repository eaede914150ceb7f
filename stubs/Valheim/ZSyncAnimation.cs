// Stand-in for the game's ZSyncAnimation: sets animator triggers and bools on a networked character; the ones
// set are kept so they can be read back.
using System.Collections.Generic;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    public readonly List<string> m_triggers = new List<string>();
    public readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();

    public void SetTrigger(string name)
    {
        m_triggers.Add(name);
    }

    public void SetBool(string name, bool value)
    {
        m_bools[name] = value;
    }
}
