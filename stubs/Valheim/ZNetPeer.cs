// Stand-in for the game's ZNetPeer: another connected game, known by its peer id and its player's character.
public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public string m_playerName = "";
    public bool m_server;

    public ZNetPeer(long uid, bool server = false)
    {
        m_uid = uid;
        m_server = server;
    }
}
