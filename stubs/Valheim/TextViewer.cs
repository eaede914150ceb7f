// Stand-in for the game's TextViewer: the window showing a text (runestones, intro), shown or not.
using UnityEngine;

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;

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

    public bool IsVisible() => m_visible;
}
