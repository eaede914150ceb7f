// Stand-in for the game's Menu: the in-game Escape menu with its settings button.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Menu : MonoBehaviour
{
    public static Menu instance;

    public GameObject m_root;
    public Button m_settingsButton;

    private void Awake()
    {
        instance = this;
        if (m_root == null)
        {
            m_root = new GameObject("Menu", typeof(RectTransform));
            m_root.transform.SetParent(transform, false);
            m_root.SetActive(false);
        }
        if (m_settingsButton == null)
        {
            GameObject settings = new GameObject("Settings", typeof(RectTransform));
            settings.transform.SetParent(m_root.transform, false);
            m_settingsButton = settings.AddComponent<Button>();
            GameObject label = new GameObject("Text", typeof(RectTransform));
            label.transform.SetParent(settings.transform, false);
            label.AddComponent<TextMeshProUGUI>().text = "$menu_settings";
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_root != null && instance.m_root.activeSelf;

    public void Show()
    {
        m_root.SetActive(true);
    }

    public void Hide()
    {
        m_root.SetActive(false);
    }
}
