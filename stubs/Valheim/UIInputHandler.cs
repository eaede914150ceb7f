// Stand-in for the game's UIInputHandler: passes clicks on a UI element to its handlers.
using System;
using UnityEngine;

public class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onLeftDown;
    public Action<UIInputHandler> m_onRightDown;

    public void OnPointerDown(bool right)
    {
        if (right)
            m_onRightDown?.Invoke(this);
        else
            m_onLeftDown?.Invoke(this);
    }
}
