// Stand-in for the game's StatusEffect: a named effect on a character (a Forsaken power, a food's effect).
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
}
