// Stand-in for TextMeshPro's TMP_Text and TextMeshProUGUI: UI text.
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : Graphic
    {
        private string m_text = "";

        public string text { get => m_text; set => m_text = value; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
