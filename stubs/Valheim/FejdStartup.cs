// Stand-in for the game's FejdStartup: the main menu, its menu list and buttons and the version label.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public GameObject m_mainMenu;
    public GameObject m_menuList;
    public TMP_Text m_versionLabel;
    public Button[] m_menuButtons = new Button[0];
    public int m_frames;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    // Collects the menu's buttons.
    public void SetupGui()
    {
        if (m_menuList != null)
            m_menuButtons = m_menuList.GetComponentsInChildren<Button>();
    }

    public void Update()
    {
        m_frames++;
    }
}
