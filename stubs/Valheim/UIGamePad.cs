// Stand-in for the game's UIGamePad: binds a gamepad key to a UI element, with an on-screen hint.
using UnityEngine;

public class UIGamePad : MonoBehaviour
{
    public string m_zinputKey = "";
    public GameObject m_hint;
}
