// Stand-in for the game's Chat: the chat window, which takes the keys while its input has focus.
public class Chat : Terminal
{
    public static Chat instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }
}
