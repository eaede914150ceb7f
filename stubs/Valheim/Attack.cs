// Stand-in for the game's Attack: the attack settings an item's shared data carries.
public class Attack
{
    public float m_attackStamina = 10f;
    public string m_attackAnimation = "";
}
