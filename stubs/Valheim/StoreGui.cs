// Stand-in for the game's StoreGui: the trader's store window, shown or not.
using UnityEngine;

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}
