// Stand-in for the game's Console: the developer console window, shown or not.
public class Console : Terminal
{
    public static Console instance;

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
