// Stand-in for the game's MessageHud: shows messages on screen; keeps a record of what was shown.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    public readonly List<ShownMessage> m_shown = new List<ShownMessage>();

    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public struct ShownMessage
    {
        public MessageType Type;
        public string Text;
        public int Amount;
    }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        // Only records the message and ignores the icon; the game's MessageHud shows it on screen.
        m_shown.Add(new ShownMessage { Type = type, Text = text, Amount = amount });
    }

    public string GetLastMessage() => m_shown.Count == 0 ? null : m_shown[m_shown.Count - 1].Text;
}
