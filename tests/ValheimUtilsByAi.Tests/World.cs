using BepInEx;
using UnityEngine;

namespace ValheimUtilsByAi.Tests;

// Each test starts from an empty stand-in world: the plug-in is loaded (once), every object that an earlier test
// made is destroyed (the loaded plug-ins stay) and no key is held.
public static class World
{
    public static void Reset()
    {
        Loader.Load();
        ZInput.Clear();
        foreach (var t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
            if (t != null && t.parent == null && t.GetComponent<BaseUnityPlugin>() == null)
                Object.Destroy(t.gameObject);
    }
}
