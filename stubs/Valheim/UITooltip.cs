// Stand-in for the game's UITooltip: the tooltip of a UI element; keeps the topic and text it was given.
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";
    public RectTransform m_anchor;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 anchorOffset = default)
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
    }
}
