// Stand-in for the game's Switch: a clickable part of a piece (a smelter's ore or fuel slot).
using UnityEngine;

public class Switch : MonoBehaviour
{
    public string m_name = "";
}
