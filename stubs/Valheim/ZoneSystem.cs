// Stand-in for the game's ZoneSystem: here only the world's global keys (boss kills, world settings), each
// with an optional value.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>
    /// The key is stored here at once; in the game this sends a routed RPC to the server, which
    /// keeps the key.
    /// </summary>
    public void SetGlobalKey(string name) => m_globalKeysValues[name.ToLowerInvariant()] = "";

    public void SetGlobalKey(GlobalKeys key, float value) => m_globalKeysValues[key.ToString().ToLowerInvariant()] = value.ToString(CultureInfo.InvariantCulture);

    public void RemoveGlobalKey(string name) => m_globalKeysValues.Remove(name.ToLowerInvariant());

    public bool GetGlobalKey(string name) => m_globalKeysValues.ContainsKey(name.ToLowerInvariant());

    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());

    public bool GetGlobalKey(GlobalKeys key, out float value)
    {
        value = 0f;
        return m_globalKeysValues.TryGetValue(key.ToString().ToLowerInvariant(), out string text)
            && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
