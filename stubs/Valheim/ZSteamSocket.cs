// Stand-in for the game's ZSteamSocket: a connection over Steam's networking, of which only the send queue
// and the registration of Steam callbacks matter here.
public class ZSteamSocket
{
    public static bool m_registered;

    public int m_sendQueueSize;

    public static void RegisterGlobalCallbacks()
    {
        m_registered = true;
    }

    // Bytes handed over but not sent yet.
    public int GetSendQueueSize() => m_sendQueueSize;
}
