// Stand-in for Unity UI's Selectable, Navigation and Button: a clickable control; a click invokes onClick.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode { None, Horizontal, Vertical, Automatic, Explicit }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        private Navigation m_Navigation = new Navigation { mode = Navigation.Mode.Automatic };

        public Navigation navigation { get => m_Navigation; set => m_Navigation = value; }

        /// <summary>
        /// Does nothing here; in Unity it makes this control the EventSystem's selected object.
        /// </summary>
        public void Select()
        {
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
    }
}
