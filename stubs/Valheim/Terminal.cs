// Stand-in for the game's Terminal: a text input window (the base of Chat and Console) that can have focus.
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public bool m_focused;
    public bool m_visible;

    public bool HasFocus() => m_focused;
}
