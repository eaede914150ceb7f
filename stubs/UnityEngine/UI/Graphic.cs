// Stand-in for Unity UI's Graphic, Image and Text: colored, optionally clickable UI elements.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        private Color m_Color = Color.white;
        private bool m_RaycastTarget = true;

        public Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        private Sprite m_Sprite;
        private Type m_Type;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Type type { get => m_Type; set => m_Type = value; }
    }

    public class Text : Graphic
    {
        private string m_Text = "";
        private TextAnchor m_Alignment;

        public string text { get => m_Text; set => m_Text = value; }
        public TextAnchor alignment { get => m_Alignment; set => m_Alignment = value; }
    }

    /// <summary>
    /// Holds no colours, unlike Unity's ColorBlock with its normal, highlighted, pressed and
    /// disabled colours.
    /// </summary>
    public struct ColorBlock
    {
    }
}
