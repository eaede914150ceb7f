// Stand-in for the game's TextInput: the text entry dialog (signs, names), shown or not.
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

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
